/*
 * Writes export entities to CSV and reads them back. Write builds all the text in memory, one row
 * per entity under the mode's header, and saves it in one call. Read decodes the bytes, splits
 * them into rows of fields with ParseRows, and looks up each value by its header name, so column
 * order does not matter. Vertex lists are written as one quoted "x,y;x,y" field, which
 * ParseVertices splits back into points.
 */
using System.Text;

namespace JalteRo.Core.Export;

// The export CSV: the tool reads the export and writes the same header back.
//   - DS mode: ENTITY_TYPE, FDT_NUM, LINE_LETTER, FAT_ID, LAYER, TEXT_CONTENT, X, Y,
//     GEOMETRY_TYPE, VERTICES
//   - text fields are never null - empty means not applicable
// SF mode: a header MODE column whose data rows carry "SF" selects the SF schema (MODE,
// ENTITY_TYPE, CAPACITY, LAYER, TEXT_CONTENT, FDT_ID, OLT_ID, X, Y, GEOMETRY_TYPE, VERTICES).
//
// x = easting, y = northing, in the drawing's own unit - written as they are, never transformed.
public static class ExportCsv
{
    public const string DsHeader =
        "ENTITY_TYPE,FDT_NUM,LINE_LETTER,FAT_ID,LAYER,TEXT_CONTENT,X,Y,GEOMETRY_TYPE,VERTICES";
    public const string SfHeader =
        "MODE,ENTITY_TYPE,CAPACITY,LAYER,TEXT_CONTENT,FDT_ID,OLT_ID,X,Y,GEOMETRY_TYPE,VERTICES";

    // Parses the CSV back; SF mode when the header has MODE and the first data row's
    // MODE is "SF".
    public static List<ExportEntity> Read(string path)
    {
        // The first parsed row is taken as the header whatever it contains.
        List<List<string>> rows = [.. ParseRows(ReadText(path))];
        if (rows.Count == 0)
            return [];
        List<string> header = rows[0];
        // Matches the exact, case-sensitive column name. A missing column gives -1, and Get turns
        // that into an empty value.
        int Col(string name) => header.IndexOf(name);
        // Only the first data row decides the mode for the whole file.
        bool sf = header.Contains("MODE")
            && rows.Count > 1 && Get(rows[1], Col("MODE")) == "SF";

        var result = new List<ExportEntity>();
        foreach (var row in rows.Skip(1))
        {
            // A blank line parses as a single empty field and is skipped.
            if (row.Count == 1 && row[0].Length == 0)
                continue;
            string G(string name) => Get(row, Col(name));
            // double.Parse throws when X or Y is non-empty but not a number. If either is empty,
            // the point is null.
            var point = ParsePoint(G("X"), G("Y"));
            List<XY> vertices = ParseVertices(G("VERTICES"));
            if (sf)
            {
                result.Add(new ExportEntity
                {
                    Mode = ExportMode.SF,
                    Type = G("ENTITY_TYPE"),
                    Capacity = G("CAPACITY"),
                    Layer = G("LAYER"),
                    Text = G("TEXT_CONTENT"),
                    FdtId = G("FDT_ID").Trim(),
                    OltId = G("OLT_ID").Trim(),
                    Point = point,
                    GeometryType = G("GEOMETRY_TYPE"),
                    Vertices = vertices
                });
                continue;
            }
            string n = G("FDT_NUM");
            result.Add(new ExportEntity
            {
                Mode = ExportMode.DS,
                Type = G("ENTITY_TYPE"),
                FdtNum = n.Length == 0 ? null : int.Parse(n, System.Globalization.CultureInfo.InvariantCulture),
                LineLetter = G("LINE_LETTER"),
                FatId = G("FAT_ID"),
                Classification = G("FAT_ID"),
                Layer = G("LAYER"),
                Text = G("TEXT_CONTENT"),
                Point = point,
                GeometryType = G("GEOMETRY_TYPE"),
                Vertices = vertices
            });
        }
        return result;
    }

    public static void Write(string path, ExportMode mode, IEnumerable<ExportEntity> entities)
    {
        var sb = new StringBuilder();
        sb.Append(mode == ExportMode.SF ? SfHeader : DsHeader).Append('\n');
        foreach (ExportEntity e in entities)
        {
            // An entity without a point is placed at its first vertex. With neither, the row gets
            // two empty coordinate fields.
            XY? p = e.Point ?? (e.Vertices.Count > 0 ? e.Vertices[0] : (XY?)null);
            string xy = p is { } xy2 ? Num(xy2.X) + "," + Num(xy2.Y) : ",";
            // The vertex list is quoted because its pairs contain commas. POINT geometry writes no
            // vertices.
            string verts = e.Vertices.Count > 0 && e.GeometryType != "POINT"
                ? $"\"{string.Join(";", e.Vertices.Select(v => Num(v.X) + "," + Num(v.Y)))}\""
                : "";
            if (mode == ExportMode.SF)
                sb.Append(
                    $"SF,{e.Type},{e.Capacity},{Esc(e.Layer)},{Esc(e.Text)},{Esc(e.FdtId)},{Esc(e.OltId)}," +
                    $"{xy},{e.GeometryType},{verts}\n");
            else
            {
                string classification = e.Type == "POLE" ? e.Classification : e.FatId;
                sb.Append(
                    $"{e.Type},{(e.FdtNum is { } n ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : null)}" +
                    $",{e.LineLetter},{Esc(classification)},{Esc(e.Layer)},{Esc(e.Text)},{xy}," +
                    $"{e.GeometryType},{verts}\n");
            }
        }
        // UTF-8 without a byte order mark, with rows ending in a bare "\n".
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    public static string Num(double v)
    {
        // Fixed six decimals, then trailing zeros and any bare dot are removed: 12.5 gives
        // "12.500000" and then "12.5", and 3 gives "3".
        string s = v.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
        return s.Contains('.') ? s.TrimEnd('0').TrimEnd('.') : s;
    }

    static string Esc(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        // Quotes a field only if it holds a comma, quote or newline, doubling inner quotes: a"b
        // becomes "a""b".
        return text.IndexOfAny([',', '"', '\n']) >= 0
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;
    }

    // Strict UTF-8 first; a file that isn't valid UTF-8 is read as Latin-1, which
    // maps every byte.
    static string ReadText(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        try
        {
            // The second argument makes invalid bytes throw instead of being replaced, which is
            // what triggers the Latin-1 fallback.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    static string Get(List<string> row, int i) => i >= 0 && i < row.Count ? row[i] : "";

    static XY? ParsePoint(string x, string y) =>
        x.Length > 0 && y.Length > 0
            ? new XY(double.Parse(x, System.Globalization.CultureInfo.InvariantCulture),
                double.Parse(y, System.Globalization.CultureInfo.InvariantCulture))
            : null;

    // Semicolon-separated x,y pairs; malformed entries are dropped.
    static List<XY> ParseVertices(string s)
    {
        var result = new List<XY>();
        foreach (string entry in s.Split(';'))
        {
            string e = entry.Trim();
            if (e.Length == 0)
                continue;
            string[] parts = e.Split(',');
            // A pair must split into exactly two numbers: "1.5,2" gives (1.5, 2), while "1,2,3" or
            // "a,2" is dropped.
            if (parts.Length == 2
                && double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double px)
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double py))
                result.Add(new XY(px, py));
        }
        return result;
    }

    // RFC 4180: "" inside quotes is a literal quote.
    static IEnumerable<List<string>> ParseRows(string text)
    {
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Inside quotes, commas, newlines and carriage returns are kept as text, and only a
            // quote not followed by another quote ends the quoted part.
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                        quoted = false;
                }
                else
                    field.Append(c);
            }
            else if (c == '"')
                quoted = true;
            else if (c == ',')
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (c == '\r')
                continue;
            else if (c == '\n')
            {
                row.Add(field.ToString());
                field.Clear();
                yield return row;
                row = [];
            }
            else
                field.Append(c);
        }
        // A final line with no trailing newline is still returned, while text that ends in a
        // newline adds no empty extra row.
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            yield return row;
        }
    }
}
