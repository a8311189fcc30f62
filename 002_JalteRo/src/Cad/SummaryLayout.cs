/*
 * Reads, fills in, restyles and draws a design-summary table inside one AutoCAD layout's block
 * table record. Read scans the space once and sorts TEXT on the profile's summary layer from TEXT
 * on other layers. It also picks a title (MTEXT or TEXT that Kop.EndsWithFdt accepts) and an
 * address line below that title; HasTable, ReadTitle, Write and Standardize all start from this
 * scan. Write matches row labels by normalized text and puts values in the cell right of each
 * colon, then renames copies of the old title. Standardize and DrawTemplate share the template
 * geometry constants and the text style from StyleId. All work runs in the caller's transaction,
 * which the caller must commit.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Core.Summary;
using JalteRo.Profiles;
using System.Text.RegularExpressions;

namespace JalteRo.Cad;

/// <summary>
/// Every member is static and holds no state between calls; entities opened here are valid only
/// inside the Transaction passed in.
/// </summary>
public static class SummaryLayout
{
    /// <summary>Geometri frame (koordinat relatif frame).</summary>
    const double HeadingH = 2.84051,
                 TitleH = 2.13365,
                 AddressH = 1.5,
                 TitleWidth = 0.6435,
                 TitleY = 8.1139,
                 AddressY = 10.7288,
                 W = 73.9761,
                 Half = 36.9884,
                 RowTop = 53.1152,
                 RowStep = 3.541,
                 TextH = 1.10657,
                 WidthFactor = 0.7;

    /// <summary>
    /// Name of the text style that StyleId reuses or creates; an existing style with this name has
    /// its font settings forced back to simplex.shx.
    /// </summary>
    public const string DefaultTextStyle = "ZALMEREL SUMMARY";

    public static string LayoutName(ToolProfile p, int fdtNum, bool mti) =>
        Kop.SheetName(p.SummaryLayout, fdtNum, mti);

    public static ObjectId? Space(Transaction tr, Database db, string layoutName)
    {
        // Layout names are compared case-insensitively by walking every entry, and the first match
        // in dictionary order wins; the result is that layout's block table record id, or null
        // when none matches.
        var map = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        foreach (DBDictionaryEntry e in map)
            if (e.Key.Equals(layoutName, StringComparison.OrdinalIgnoreCase))
                return ((Layout)tr.GetObject(e.Value, OpenMode.ForRead)).BlockTableRecordId;
        return null;
    }

    /// <summary>
    /// Holds the result of one Read pass; its entities stay open in the mode Read was given, so
    /// Write and Standardize can edit them directly.
    /// </summary>
    sealed class Table
    {
        /// <summary>MTEXT judul pada layer frame.</summary>
        public MText? Title { get; set; }
        /// <summary>
        /// First TEXT accepted by Kop.EndsWithFdt, taken from another layer only when the frame
        /// layer has none.
        /// </summary>
        public DBText? TextTitle { get; set; }
        /// <summary>
        /// Set only when TextTitle is on the frame layer: the highest frame TEXT between the title
        /// and the first table row.
        /// </summary>
        public DBText? Address { get; set; }
        /// <summary>Semua TEXT pada layer frame.</summary>
        public List<DBText> Texts { get; } = new();
        /// <summary>Semua TEXT di luar layer frame.</summary>
        public List<DBText> Other { get; } = new();
    }

    static Table Read(Transaction tr, ObjectId space, ToolProfile p, OpenMode mode)
    {
        var table = new Table();
        // Fallback title candidates from other layers; they are used only when the frame layer
        // yields nothing.
        MText? otherTitle = null;
        DBText? otherText = null;
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(space, OpenMode.ForRead))
        {
            // Objects that are not entities are skipped; mode is passed through so write callers
            // get writable objects.
            if (tr.GetObject(id, mode) is not Entity e) continue;
            if (!Wildcard.IsMatch(e.Layer, p.SummaryLayer))
            {
                if (e is DBText other)
                {
                    table.Other.Add(other);
                    // Only the first qualifying TEXT is kept as the fallback.
                    if (otherText == null && Kop.EndsWithFdt(other.TextString))
                        otherText = other;
                }
                else if (e is MText otherMtext && otherTitle == null)
                {
                    var lines = MtextLines.Read(otherMtext.Contents);
                    if (lines != null && lines.Count > 0 && Kop.EndsWithFdt(lines[0]))
                        otherTitle = otherMtext;
                }
            }
            else if (e is DBText text)
            {
                table.Texts.Add(text);
                if (table.TextTitle == null && Kop.EndsWithFdt(text.TextString))
                    table.TextTitle = text;
            }
            else if (e is MText mtext
                     && !Norm(mtext.Text).StartsWith("DESIGN SUMMARY", StringComparison.Ordinal)
                     && table.Title == null)
                table.Title = mtext;
        }
        // Fallbacks apply only when the frame layer supplied no title of that kind.
        table.Title ??= otherTitle;
        table.TextTitle ??= otherText;

        var title = table.TextTitle;
        // The address is searched only when the title itself lies on the frame layer.
        if (title != null && table.Texts.Contains(title))
        {
            var labels = table.Texts.Where(x => AllLabels.Contains(Norm(x.TextString))).ToList();
            // Lower bound is half a text height above the highest row label, e.g. labels at Y 50
            // and 46.5 with height 1.1 give 50.55; with no labels any Y below the title qualifies.
            double rowTop = labels.Count > 0
                ? labels.Max(x => x.Position.Y) + labels[0].Height * 0.5
                : double.MinValue;
            // Candidates must be below the title, above the rows and within 60 units of it
            // horizontally; the highest one wins.
            table.Address = table.Texts
                .Where(x => !ReferenceEquals(x, title) && !IsHeading(x)
                            && x.Position.Y < title.Position.Y
                            && x.Position.Y > rowTop
                            && Math.Abs(x.Position.X - title.Position.X) < 60)
                .OrderByDescending(x => x.Position.Y)
                .FirstOrDefault();
        }
        return table;
    }

    /// <summary>
    /// Upper-cases invariantly and collapses each whitespace run to one space with ends trimmed,
    /// e.g. "  Fo  core\t" becomes "FO CORE"; all label and title comparisons go through it.
    /// </summary>
    static string Norm(string s) =>
        string.Join(" ", s.ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    public static bool HasTable(Transaction tr, ObjectId space, ToolProfile p,
                                IReadOnlyList<SummaryRow>? rows = null)
    {
        // Labels default to DesignSummary.Rows; any frame-layer TEXT equal to one of them after
        // normalizing counts as a table.
        var labels = (rows ?? DesignSummary.Rows).Select(r => Norm(r.Label)).ToHashSet();
        return Read(tr, space, p, OpenMode.ForRead).Texts.Any(t => labels.Contains(Norm(t.TextString)));
    }

    public static (string? Text, string? Address) ReadTitle(Transaction tr, ObjectId space, ToolProfile p)
    {
        var t = Read(tr, space, p, OpenMode.ForRead);
        var mtext = t.Title;
        // A title MTEXT takes precedence: its first two lines give title and address, and the TEXT
        // Address is then ignored.
        if (mtext == null)
            return (t.TextTitle?.TextString.Trim(), t.Address?.TextString.Trim());
        var lines = MtextLines.Read(mtext.Contents);
        return (lines.Count > 0 ? lines[0].Trim() : null, lines.Count > 1 ? lines[1].Trim() : null);
    }

    /// <summary>
    /// Returns the labels it could not fill: a bare label when no matching TEXT exists, or the
    /// label plus " (value)" when neither a value cell nor a colon was found. Rows without a key in
    /// values are skipped silently.
    /// </summary>
    public static List<string> Write(Transaction tr, ObjectId space, ToolProfile p,
                                     IReadOnlyDictionary<string, string> values, string? title, string? address = null,
                                     IReadOnlyList<SummaryRow>? rows = null)
    {
        var t = Read(tr, space, p, OpenMode.ForWrite);
        // Every known label from both row sets is excluded as a cell, so a neighbouring label on
        // the same line is never overwritten.
        var labels = AllLabels;
        var missing = new List<string>();
        var btr = (BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite);

        foreach (var row in rows ?? DesignSummary.Rows)
        {
            if (!values.TryGetValue(row.Key, out var value)) continue;
            var label = t.Texts.FirstOrDefault(x => Norm(x.TextString) == Norm(row.Label));
            if (label == null)
            {
                missing.Add(row.Label.Trim());
                continue;
            }
            // Same-row tolerance is 0.8 of the label height, minimum height 0.1; e.g. height
            // 1.10657 gives about 0.885, which also sets the gap a candidate must clear to the
            // right.
            double tol = Math.Max(label.Height, 0.1) * 0.8;
            var right = t.Texts
                .Where(x => !ReferenceEquals(x, label)
                            && Math.Abs(x.Position.Y - label.Position.Y) < tol
                            && x.Position.X > label.Position.X + tol)
                .OrderBy(x => x.Position.X)
                .ToList();
            // The cell is the nearest text to the right that is not a colon, a unit or a label;
            // DrawTemplate's "--" placeholder qualifies.
            var cell = right.FirstOrDefault(x => x.TextString.Trim() != ":"
                                                 && !Units.Contains(Norm(x.TextString))
                                                 && !labels.Contains(Norm(x.TextString)));
            var unit = right.FirstOrDefault(x => Units.Contains(Norm(x.TextString)));
            // A candidate lying past the unit text is not this row's value, so the row falls back
            // to placing a new text after the colon.
            if (cell != null && unit != null && cell.Position.X > unit.Position.X)
                cell = null;

            if (cell != null)
                cell.TextString = value;
            else
            {
                var colon = right.FirstOrDefault(x => x.TextString.Trim() == ":");
                if (colon == null)
                    missing.Add(row.Label.Trim() + " (value)");
                else
                {
                    // The clone keeps the label's style, height and layer and sits 1.35 text
                    // heights right of the colon, e.g. about 1.49 units for height 1.10657.
                    var clone = (DBText)label.Clone();
                    clone.TextString = value;
                    clone.Position = new Point3d(colon.Position.X + 1.35 * label.Height,
                                                 label.Position.Y, label.Position.Z);
                    btr.AppendEntity(clone);
                    tr.AddNewlyCreatedDBObject(clone, true);
                }
            }
        }

        if (t.Title != null && (title != null || address != null))
        {
            var lines = MtextLines.Read(t.Title.Contents);
            // The old first line is captured before replacement so Rename can find other texts
            // still showing it.
            string old = lines.Count > 0 ? Norm(lines[0]) : "";
            t.Title.Contents = MtextLines.Replace(t.Title.Contents, new[] { title, address });
            // Renaming and refitting run only for a new title when the old first line was not
            // empty.
            if (title != null && old.Length > 0)
            {
                Rename(old, title, null);
                FitTitle(tr, space, p, t.Title);
            }
        }
        else if (t.Title == null && t.TextTitle != null)
        {
            if (title != null)
            {
                string old = Norm(t.TextTitle.TextString);
                t.TextTitle.TextString = title;
                // The title TEXT itself is skipped because it already holds the new title.
                Rename(old, title, t.TextTitle);
            }
            if (address != null && t.Address != null)
                t.Address.TextString = address;
            else if (address != null && t.Texts.Contains(t.TextTitle))
            {
                var clone = (DBText)t.TextTitle.Clone();
                clone.TextString = address;
                clone.Position = t.TextTitle.Position + new Vector3d(0, TitleY - AddressY, 0);
                btr.AppendEntity(clone);
                tr.AddNewlyCreatedDBObject(clone, true);
            }
        }
        return missing;

        // Replaces every TEXT on any layer whose normalized text equals the old title or its
        // Kop.AreaOf part, then lets KopLayout.FitName size it.
        void Rename(string oldTitle, string newTitle, DBText? skip)
        {
            if (oldTitle.Length == 0) return;
            string area = Norm(Kop.AreaOf(oldTitle));
            foreach (var x in t.Texts.Concat(t.Other))
            {
                string n = Norm(x.TextString);
                if (!ReferenceEquals(x, skip) && (n == oldTitle || n == area))
                {
                    x.TextString = newTitle;
                    KopLayout.FitName(tr, space, p, x);
                }
            }
        }
    }

    /// <summary>
    /// Shrinks the width value MtextLines keeps for the title's first line until that line fits in
    /// 96% of the span of the summary-layer lines, in at most three passes with a floor of 0.3.
    /// </summary>
    static void FitTitle(Transaction tr, ObjectId space, ToolProfile p, MText title)
    {
        double minX = double.MaxValue;
        double maxX = double.MinValue;
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(space, OpenMode.ForRead))
        {
            // The DXF name check avoids opening objects that cannot be lines.
            if (id.ObjectClass.DxfName != "LINE") continue;
            if (tr.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Line l
                && Wildcard.IsMatch(l.Layer, p.SummaryLayer))
            {
                minX = Math.Min(minX, Math.Min(l.StartPoint.X, l.EndPoint.X));
                maxX = Math.Max(maxX, Math.Max(l.StartPoint.X, l.EndPoint.X));
            }
        }
        // With no matching lines minX stays above maxX, so nothing is changed.
        if (maxX <= minX) return;

        double room = (maxX - minX) * 0.96;
        bool twoLines = MtextLines.Read(title.Contents).Count > 1;
        for (int i = 0; i < 3; i++)
        {
            // The probe is a clone with no wrap width, so ActualWidth gives the unwrapped length;
            // it is never added to the database and is disposed each pass.
            using var probe = (MText)title.Clone();
            probe.Width = 0;
            // For two-line titles only the first line is measured; FirstLine closes braces left
            // open by the cut.
            probe.Contents = twoLines ? FirstLine(title.Contents) : title.Contents;
            double actual = probe.ActualWidth;
            if (actual <= room || actual <= 0) break;
            double oldWidth = MtextLines.WidthOf(title.Contents, 0);
            // Width scales by room over actual length, e.g. 0.6435 × 71 / 80 ≈ 0.571.
            double width = Math.Max(oldWidth * room / actual, 0.3);
            string contents = MtextLines.SetWidth(title.Contents, 0, width);
            // When the second line has no width of its own, it is pinned to the previous width.
            if (twoLines && !MtextLines.HasWidth(contents, 1))
                contents = MtextLines.SetWidth(contents, 1, oldWidth);
            title.Contents = contents;
            if (width <= 0.3) break;
        }
    }

    static bool IsHeading(DBText t) => Norm(t.TextString) == "DESIGN SUMMARY";

    /// <summary>
    /// Bounds of the summary-layer lines; with a heading, only lines whose lower end is within 80
    /// units of it vertically and that overlap X from 40 left to 60 right of it count.
    /// </summary>
    static Extents3d? Frame(Transaction tr, ObjectId space, ToolProfile p, DBText? heading)
    {
        var lines = new List<Autodesk.AutoCAD.DatabaseServices.Line>();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(space, OpenMode.ForRead))
        {
            if (id.ObjectClass.DxfName != "LINE") continue;
            if (tr.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Line l
                && Wildcard.IsMatch(l.Layer, p.SummaryLayer))
                lines.Add(l);
        }
        if (heading != null)
        {
            var h = heading.Position;
            lines = lines.Where(l => Math.Abs(Math.Min(l.StartPoint.Y, l.EndPoint.Y) - h.Y) < 80
                                     && Math.Min(l.StartPoint.X, l.EndPoint.X) < h.X + 60
                                     && Math.Max(l.StartPoint.X, l.EndPoint.X) > h.X - 40)
                         .ToList();
        }
        if (lines.Count == 0) return null;

        var ext = new Extents3d(lines[0].StartPoint, lines[0].StartPoint);
        foreach (var l in lines)
        {
            ext.AddPoint(l.StartPoint);
            ext.AddPoint(l.EndPoint);
        }
        // A frame 10 units wide or less is rejected; the negated test also rejects NaN.
        if (!(ext.MaxPoint.X - ext.MinPoint.X > 10)) return null;
        return ext;
    }

    /// <summary>
    /// Uses a margin of 1 unit on every side so text touching the border still counts as inside.
    /// </summary>
    static bool Inside(Extents3d f, Point3d at) =>
        at.X > f.MinPoint.X - 1 && at.X < f.MaxPoint.X + 1
        && at.Y > f.MinPoint.Y - 1 && at.Y < f.MaxPoint.Y + 1;

    /// <summary>
    /// Returns true when anything was erased, added or restyled, and false when no frame is found.
    /// </summary>
    public static bool Standardize(Transaction tr, ObjectId space, ToolProfile p)
    {
        var db = space.Database;
        var t = Read(tr, space, p, OpenMode.ForWrite);
        var heading = t.Texts.FirstOrDefault(IsHeading);
        if (Frame(tr, space, p, heading) is not Extents3d frame) return false;

        var style = StyleId(tr, db);
        var btr = (BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite);
        double cx = (frame.MinPoint.X + frame.MaxPoint.X) / 2;
        double top = frame.MaxPoint.Y;
        // Long titles may use up to 96% of the frame width.
        double room = (frame.MaxPoint.X - frame.MinPoint.X) * 0.96;
        if (heading != null)
        {
            try
            {
                // GeometricExtents can throw for text it cannot measure; the frame top is then
                // kept.
                top = Math.Max(top, heading.GeometricExtents.MaxPoint.Y + 0.03);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        // New texts go on the heading's layer, otherwise on the first entry of the comma-separated
        // layer pattern.
        var layer = heading?.Layer ?? p.SummaryLayer.Split(',')[0].Trim();
        bool changed = false;

        var titleText = t.TextTitle != null && Inside(frame, t.TextTitle.Position) ? t.TextTitle : null;
        var addressText = titleText != null ? t.Address : null;
        var mtext = t.Title;
        // A title MTEXT inside the frame is replaced by TEXT lines and erased; an existing TEXT
        // title or address takes precedence over its lines.
        if (mtext != null && Inside(frame, mtext.Location))
        {
            var lines = MtextLines.Read(mtext.Contents);
            if (titleText == null && lines.Count > 0)
                titleText = NewText(lines[0].Trim());
            if (addressText == null && lines.Count > 1)
                addressText = NewText(lines[1].Trim());
            mtext.Erase();
            changed = true;
        }

        // ACI 7 is applied to every restyled text.
        var white = Color.FromColorIndex(ColorMethod.ByAci, 7);
        foreach (var x in t.Texts)
        {
            if (ReferenceEquals(x, titleText) || ReferenceEquals(x, addressText) || !Inside(frame, x.Position))
                continue;
            if (IsHeading(x))
                Restyle(x, HeadingH, 1, null);
            else
                Restyle(x, TextH, WidthFactor, null);
        }
        // Title and address baselines are fixed offsets below the frame top: 8.1139 and 10.7288.
        if (titleText != null)
            Restyle(titleText, TitleH, TitleWidth, top - TitleY);
        if (addressText != null)
            Restyle(addressText, AddressH, TitleWidth, top - AddressY);
        return changed;

        // SetDatabaseDefaults runs before the layer is set, so the layer chosen here is not
        // overwritten.
        DBText NewText(string s)
        {
            var text = new DBText { TextString = s };
            text.SetDatabaseDefaults(db);
            btr.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
            text.Layer = layer;
            return text;
        }

        /// <summary>Teks frame dirapikan: seragam dengan template (font simplex.shx,
        /// tinggi & width factor per role).</summary>
        void Restyle(DBText x, double h, double w, double? y = null)
        {
            // Snapshot used at the end to report whether this text actually changed.
            var before = (x.TextStyleId, x.Height, x.WidthFactor, x.Color.ColorIndex, x.Justify, x.Position);
            x.TextStyleId = style;
            x.Height = h;
            x.WidthFactor = w;
            x.Color = white;
            if (y != null)
            {   // Title: rata tengah kolom seperti template.
                x.Justify = AttachmentPoint.BaseCenter;
                x.AlignmentPoint = new Point3d(cx, y.Value, 0);
            }
            // Non-left-aligned text must have its position recomputed from the alignment point.
            if (!x.IsDefaultAlignment)
                x.AdjustAlignment(db);
            // Nilai bisa lebih panjang dari template: lebar huruf diperkecil sampai pas ruangnya.
            for (int i = 0; y != null && i < 3; i++)
            {
                double width;
                try
                {
                    var ex = x.GeometricExtents;
                    width = ex.MaxPoint.X - ex.MinPoint.X;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { break; }   // span yang tak bisa dihitung: biarkan
                // Only centred title lines are narrowed; the loop stops once the text fits, cannot
                // be measured, or reaches the 0.3 floor.
                if (width <= room || width <= 0 || x.WidthFactor <= 0.3) break;
                // e.g. factor 0.6435, width 80 and room 71 give about 0.571.
                x.WidthFactor = Math.Max(x.WidthFactor * room / width, 0.3);
                x.AdjustAlignment(db);
            }
            // Small tolerances keep floating-point noise from counting as a change.
            if (before.TextStyleId != x.TextStyleId
                || Math.Abs(before.Height - x.Height) > 1e-6
                || Math.Abs(before.WidthFactor - x.WidthFactor) > 1e-4
                || before.ColorIndex != x.Color.ColorIndex
                || before.Justify != x.Justify
                || before.Position.DistanceTo(x.Position) > 0.001)
                changed = true;
        }
    }

    /// <summary>Baris pertama isi MTEXT; kurung kurawal yang masih terbuka ditutup.</summary>
    static string FirstLine(string contents)
    {
        // Cuts at the first \P code or newline, e.g. "{\fA;AB\Pcd}" gives "{\fA;AB}".
        var bi = Regex.Match(contents, @"\\P|\r?\n");
        if (!bi.Success) return contents;
        var line = contents[..bi.Index];
        int open = line.Count(ch => ch == '{') - line.Count(ch => ch == '}');
        return line + new string('}', Math.Max(open, 0));
    }

    /// <summary>Ukuran tabel (lebar, tinggi); origin di sudut kiri bawah tabel.</summary>
    public static (double W, double H) TableSize => (W, 64.6);

    /// <summary>Gambar tabel dari awal dengan huruf simplex.shx.</summary>
    public static void DrawTemplate(Transaction tr, Database db, ObjectId space,
                                    Point3d origin, ToolProfile p, string? title, string? address,
                                    IReadOnlyList<SummaryRow>? rows = null)
    {
        // Geometry is relative to origin, the table's lower-left corner.
        var btr = (BlockTableRecord)tr.GetObject(space, OpenMode.ForWrite);
        var layer = p.SummaryLayer.Split(',')[0].Trim();
        CadUtil.EnsureLayer(tr, db, layer);
        var style = StyleId(tr, db);
        // Outer border of W by 64.6, then a double rule under the heading.
        DrawLine(0, 0, W, 0);
        DrawLine(0, 64.6, W, 64.6);
        DrawLine(0, 0, 0, 64.6);
        DrawLine(W, 0, W, 64.6);
        DrawLine(0, 60.7759, W, 60.7759);
        DrawLine(0, 60.0376, W, 60.0376);
        // Fifteen row rules, 3.541 apart, from RowTop down to about 3.54.
        for (int i = 0; i < 15; i++)
            DrawLine(0, RowTop - i * RowStep, W, RowTop - i * RowStep);
        // The centre divider splits the rows into a left and a right column.
        DrawLine(Half, 0, Half, RowTop);

        DrawText(22.15, 64.57, "DESIGN SUMMARY", HeadingH, AttachmentPoint.TopLeft, 1);
        DrawText(Half, 56.48609999999999, title, TitleH, AttachmentPoint.BaseCenter, TitleWidth);
        DrawText(Half, 53.871199999999995, address, AddressH, AttachmentPoint.BaseCenter, TitleWidth);

        foreach (var r in rows ?? DesignSummary.Rows)
        {
            // Baseline sits 1.17 above the lower rule of its row slot, e.g. Index 0 gives 50.7442;
            // RightHalf picks the right column.
            double y = RowTop - (r.Index + 1) * RowStep + 1.17;
            double x = r.RightHalf ? 37.8484 : 0.96;
            // Keys "FO_" plus digits get a short 0.30 mm sample line on layer "FO n CORE", and
            // their label shifts right to clear it.
            if (r.Key.StartsWith("FO_", StringComparison.Ordinal)
                && r.Key[3..] is var core && core.All(char.IsDigit))
            {
                const double CoreEnd = 7.85;
                var coreLayer = $"FO {core} CORE";
                CadUtil.EnsureLayer(tr, db, coreLayer);
                DrawLine(x + 1.4, y + 0.49, x + CoreEnd, y + 0.49, coreLayer, LineWeight.LineWeight030);
                DrawText(x + 8.3, y, r.Label.Trim(), TextH, AttachmentPoint.BaseLeft);
            }
            else
                DrawText(x, y, r.Label, TextH, AttachmentPoint.BaseLeft);
            // Colon, the "--" placeholder and unit are laid out as Write expects: the placeholder
            // is found as the value cell, and the unit bounds it.
            DrawText(x + 25.7, y, ":", TextH, AttachmentPoint.BaseLeft);
            DrawText(x + 27.2, y, "--", TextH, AttachmentPoint.BaseLeft);
            DrawText(x + 30.92, y, r.Unit, TextH, AttachmentPoint.BaseLeft);
        }

        Point3d Offset(double x, double y) =>
            new(origin.X + x, origin.Y + y, origin.Z);

        // SetDatabaseDefaults runs before the caller sets layer and other properties, so those are
        // not reset.
        void Append(Entity e)
        {
            e.SetDatabaseDefaults(db);
            btr.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }

        void DrawLine(double x1, double y1, double x2, double y2, string? onLayer = null,
                      LineWeight weight = LineWeight.ByLayer)
        {
            Entity line = new Autodesk.AutoCAD.DatabaseServices.Line(Offset(x1, y1), Offset(x2, y2));
            Append(line);
            line.Layer = onLayer ?? layer;
            line.LineWeight = weight;
        }

        void DrawText(double x, double y, string? s, double h = TextH,
                      AttachmentPoint justify = AttachmentPoint.BaseLeft, double width = WidthFactor)
        {
            var t = new DBText
            {
                TextString = s,
                Height = h,
                WidthFactor = width,
                TextStyleId = style,
            };
            Append(t);
            t.Layer = layer;
            t.ColorIndex = 7;
            t.Position = Offset(x, y);
            // Non-default justification needs an alignment point and AdjustAlignment to place the
            // text.
            if (justify != AttachmentPoint.BaseLeft)
            {
                t.Justify = justify;
                t.AlignmentPoint = Offset(x, y);
                t.AdjustAlignment(db);
            }
        }
    }

    /// <summary>Style huruf tabel summary: <c>simplex.shx</c> dengan WIDTH 0.7.</summary>
    static ObjectId StyleId(Transaction tr, Database db)
    {
        // An existing style is reused and its font, big font, fixed height and oblique angle are
        // reset when they differ; its XScale is left as is.
        var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        if (styles.Has(DefaultTextStyle))
        {
            var old = styles[DefaultTextStyle];
            var record = (TextStyleTableRecord)tr.GetObject(old, OpenMode.ForRead);
            if (!record.FileName.Equals("simplex.shx", StringComparison.OrdinalIgnoreCase)
                || record.BigFontFileName.Length != 0 || record.TextSize != 0
                || record.ObliquingAngle != 0)
            {
                record.UpgradeOpen();
                record.FileName = "simplex.shx";
                record.BigFontFileName = "";
                record.TextSize = 0;
                record.ObliquingAngle = 0;
            }
            return old;
        }
        // A new style gets the 0.7 width factor as its XScale.
        styles.UpgradeOpen();
        var st = new TextStyleTableRecord
        {
            Name = DefaultTextStyle,
            FileName = "simplex.shx",
            TextSize = 0,
            XScale = WidthFactor,
        };
        var id = styles.Add(st);
        tr.AddNewlyCreatedDBObject(st, true);
        return id;
    }

    /// <summary>
    /// Matched against whole normalized texts, so "M" matches only a text that is exactly M.
    /// </summary>
    static readonly string[] Units = { "PCS", "METER", "HP", "M", "UNIT" };

    /// <summary>
    /// Built once from both row sets when the type is first used.
    /// </summary>
    static readonly HashSet<string> AllLabels = new(
        DesignSummary.Rows.Concat(SfSummary.Rows).Select(r => Norm(r.Label)));
}
