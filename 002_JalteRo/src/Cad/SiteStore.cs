/*
 * Persists per-drawing site data. Site details live in the drawing's summary custom properties,
 * while the pre-ABD entry and the area outline are stored as JSON text through DrawingStore under
 * fixed keys. Each write method raises Changed so listeners can refresh. Suggest builds defaults
 * from the file name, the FDT blocks and the SIS cache without writing anything. IsPreAbd settles
 * the pre-ABD flag by falling back from site info to the saved entry to the file name.
 */
using System.Collections;
using System.IO;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Core.Export;
using JalteRo.Core.Ids;
using JalteRo.Core.Sisir;
using JalteRo.Core.Summary;
using JalteRo.Export;
using JalteRo.Profiles;
using JalteRo.Tools;

namespace JalteRo.Cad;

/// <summary>
/// Maklumat tapak lukisan dalam sifat tersuai fail, serta data pra-ABD dan
/// kawasan yang disimpan dalam lukisan.
/// </summary>
public static class SiteStore
{
    /// <summary>
    /// Raised after every write made through this class.
    /// </summary>
    public static event Action? Changed;

    public static void RaiseChanged() => Changed?.Invoke();

    public static SiteInfo? Read(Database db)
    {
        try
        {
            // Case-insensitive keys, so properties that differ only in case collapse and the last
            // one read wins; null keys and values become empty strings.
            Dictionary<string, string> props =
                new(StringComparer.OrdinalIgnoreCase);
            IDictionaryEnumerator e = db.SummaryInfo.CustomProperties;
            while (e.MoveNext())
            {
                props[e.Key?.ToString() ?? ""] =
                    e.Value?.ToString() ?? "";
            }

            SiteInfo? site = SiteInfo.FromProperties(props);
            // Jika KAWASAN tersimpan ialah nilai auto daripada format nama
            // lama, ia dibina semula daripada nama fail sekarang.
            if (site != null && !string.IsNullOrEmpty(db.Filename)
                && site.Area.Trim() ==
                    Kop.OldAreaName(Path.GetFileName(db.Filename)))
            {
                site.Area = Kop.AreaName(Path.GetFileName(db.Filename));
            }

            return site;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return null;
        }
    }

    public static void Write(Database db, SiteInfo site)
    {
        // The builder starts from the current summary, so custom properties not produced by
        // ToProperties are kept. The result must be assigned back to db.SummaryInfo to take
        // effect.
        DatabaseSummaryInfoBuilder b = new(db.SummaryInfo);
        IDictionary table = b.CustomPropertyTable;
        foreach ((string key, string value) in site.ToProperties())
        {
            table[key] = value;
        }

        db.SummaryInfo = b.ToDatabaseSummaryInfo();
        RaiseChanged();
    }

    /// <summary>
    /// Sedia ada, atau auto dari nama fail + atribut (BACA sahaja, tak tulis
    /// apa-apa).
    /// </summary>
    public static SiteInfo Suggest(Database db, string drawingPath)
    {
        SiteInfo? existing = Read(db);
        // Site info that is already set wins outright and no auto values are computed.
        if (existing is { IsSet: true }) { return existing; }

        // The file name without extension is the key for SIS cache lookups.
        string name = Path.GetFileNameWithoutExtension(drawingPath);
        SiteInfo site = new()
        {
            Area = Kop.AreaName(Path.GetFileName(drawingPath)),
            PreAbd = SiteInfo.PreAbdFromFileName(drawingPath),
        };
        try
        {
            List<FdtBlock> blocks = DwgReader.Read(db, ProfileStore.ForCommand(db),
                null, ExportMode.DS).Fdts;
            // If the blocks share no common OLT id, the feeder's OLT code is used below instead.
            site.OltId = SiteInfo.CommonOltId(blocks.Select(f => f.OltId));
            // Nama OLT, POP, bandar dan kluster diambil daripada maklumat
            // feeder SIS pertama yang dijumpai untuk bina dalam lukisan.
            FeederInfo? sisir = blocks.Select(f =>
                SisirCache.Feeder(name, f.Id)).FirstOrDefault(f => f != null);
            if (sisir != null)
            {
                site.OltName = sisir.OltName;
                site.PopCode = sisir.PopCode;
                site.City = sisir.City;
                site.Cluster = sisir.Cluster;
                if (site.OltId.Length == 0)
                {
                    site.OltId = sisir.OltCode;
                }
            }

            // A cached area for this drawing overrides the area taken from the file name.
            string? area = SisirCache.Area(name);
            if (!string.IsNullOrEmpty(area))
            {
                site.Area = area;
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { /* tiada nilai auto */ }
        return site;
    }

    /// <summary>
    /// KAWASAN tapak sedia ada yang tidak kosong; jika tidak, daripada nama
    /// fail.
    /// </summary>
    public static string AreaOr(Database db, string fileName)
    {
        SiteInfo? site = Read(db);
        // An empty stored area counts as missing and falls back to the file name.
        return site is { Area: { Length: > 0 } area }
            ? area
            : Kop.AreaName(Path.GetFileName(fileName));
    }

    private const string PreAbdKey = "PREABD_DS";
    private const string AreaKey = "NAV_AREA";

    public static PreAbdEntry? ReadPreAbd(Database db)
    {
        string? json = DrawingStore.Read(db, PreAbdKey);
        // Blank or missing JSON and malformed JSON both mean no saved entry.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<PreAbdEntry>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static void WritePreAbd(Database db, PreAbdEntry entry)
    {
        // Stamps the caller's entry in place with local time to the minute before saving it.
        entry.SavedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        DrawingStore.Write(db, PreAbdKey, JsonSerializer.Serialize(entry));
        RaiseChanged();
    }

    /// <summary>
    /// Nilai pra-ABD daripada entri yang tersimpan dalam lukisan (kosong jika
    /// tiada), dengan tanda pra-ABD daripada IsPreAbd.
    /// </summary>
    public static PreAbdValues PreAbdValuesOf(Database db, string drawingPath)
    {
        PreAbdEntry? saved = ReadPreAbd(db);
        // With no saved entry, empty values are used but the flag is still resolved. The saved
        // entry is passed on so IsPreAbd does not read it again.
        PreAbdEntry e = saved ?? new PreAbdEntry();
        return PreAbdValues.From(IsPreAbd(db, drawingPath, saved),
            e.CableLengths, e.CableTypes, e.SlingTotals, e.FdtTypes);
    }

    /// <summary>
    /// Tanda pra-ABD bagi lukisan ini: maklumat tapak, kemudian entri
    /// tersimpan, kemudian nama fail.
    /// </summary>
    public static bool IsPreAbd(Database db, string drawingPath,
        PreAbdEntry? saved = null)
    {
        SiteInfo? site = Read(db);
        if (site is { IsSet: true })
        {
            return site.PreAbd;
        }

        saved ??= ReadPreAbd(db);
        // The saved entry's checkbox applies only when site info is not set; the file name is the
        // last resort.
        return saved?.PreAbdChecked
            ?? SiteInfo.PreAbdFromFileName(drawingPath);
    }

    public static List<XY>? ReadArea(Database db)
    {
        string? json = DrawingStore.Read(db, AreaKey);
        // Only a missing key returns null here; empty text fails to parse and also yields null.
        if (json == null)
        {
            return null;
        }

        try
        {
            List<double[]>? pairs = JsonSerializer.Deserialize<List<double[]>>(json);
            // Items that are not exactly two numbers are dropped, and stored JSON null yields
            // null.
            return pairs?.Where(p => p.Length == 2)
                .Select(p => new XY(p[0], p[1])).ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static void WriteArea(Database db, IReadOnlyList<XY> area)
    {
        // Each point is stored as a two-number array [x, y], matching what ReadArea expects.
        List<double[]> pairs = area.Select(p => new[] { p.X, p.Y }).ToList();
        DrawingStore.Write(db, AreaKey, JsonSerializer.Serialize(pairs));
        RaiseChanged();
    }
}
