using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;
using JalteRo.Core.Summary;
using JalteRo.Export;
using JalteRo.Geo;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>One drawing's Navigator data: bill of quantities, pre-ABD values, duplicate ID warnings.</summary>
public sealed class NavigatorSnapshot
{
    public string DrawingPath { get; init; } = "";
    public string DrawingName { get; init; } = "";
    public SiteInfo Site { get; init; } = null!;
    public Quantities? Quantities { get; init; }
    /// <summary>SF scope counts: what an SF file would hold, for the Before list.</summary>
    public SfQuantities? Sf { get; init; }
    public Dictionary<string, string> ExportNames { get; init; } = new();
    public PreAbdValues Pre { get; init; } = new();
    /// <summary>Duplicate IDs found in the drawing. Empty when none.</summary>
    public List<DuplicateId> Duplicates { get; init; } = [];
    /// <summary>Warning about design copies. Null when none detected.</summary>
    public string? CopiesWarning { get; init; }
    public bool AreaChosen { get; init; }
    public bool WholeDrawing { get; init; }
    public string? Error { get; init; }
    public long Milliseconds { get; init; }
}

/// <summary>Builds a Navigator snapshot for a document: reads the inside-the-area objects
/// under the active scope, warns about IDs that several objects share, and builds the
/// bill of quantities.</summary>
public static class NavigatorData
{
    /// <param name="wholeIfUnset">A drawing without a chosen area counts as the whole drawing.</param>
    public static NavigatorSnapshot Read(Document doc, bool wholeIfUnset = false)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var db = doc.Database;
        var name = Path.GetFileNameWithoutExtension(doc.Name);
        var site = SiteStore.Read(db);
        // The pre ABD values are read up front, so they show before an area has been chosen.
        var pre = SiteStore.PreAbdValuesOf(db, doc.Name);

        var area = SiteStore.ReadArea(db);
        // With no chosen area and wholeIfUnset, an empty point list stands in for the area, and
        // the whole drawing is read below.
        if (area is null && wholeIfUnset) area = new List<XY>();
        if (area is null)
            return new NavigatorSnapshot { DrawingPath = doc.Name, DrawingName = name, Site = site, Pre = pre };

        try
        {
            // Fewer than three points cannot enclose anything, so ids stay null. Such a read is
            // reported as WholeDrawing, which uses the same area.Count < 3 test.
            var ids = area.Count < 3 ? null : AreaInput.ObjectsIn(db, area);
            var profile = ProfileStore.ForDatabase(db).profile;
            // A fixed scheme on the profile wins; otherwise it is resolved from the drawing.
            var scheme = profile.FixedScheme
                ?? DwgReader.ResolveScheme(db, profile.Clone().WithAutoScheme());
            var data = DwgReader.Read(db, profile, ids, ExportMode.SF);
            // A scope without FATs but with cables, joint closures or slacks counts as cables
            // only. Mixed stays mixed.
            var mode = data.Fats.Count == 0 && data.Cables.Count + data.Jcs.Count + data.Slacks.Count > 0
                ? ExportMode.SF : ExportMode.DS;
            var model = ExportService.Assemble(mode, data, scheme, name);

            // No coordinate system: leave WGS 84 out.
            var geoId = DrawingGeo.GetGeoId(db);
            if (!geoId.IsNull)
            {
                var converted = ExportService.ConvertAll(db, data);
                KmzExporter.ConvertCoordinates(model.Entities, (x, y) => converted[new XY(x, y)]);
            }

            var preset = Presets.Load(profile.KmlPreset);

            // Design copies first: when copies are found, duplicate IDs are not looked for.
            (int Count, XY Median)? copies = mode == ExportMode.SF
                ? DesignCopies.Detect(data.Poles.Select(p => (p.Text, p.Point)))
                : DesignCopies.Detect(data.Fats);
            // When copies are found, Duplicates is an empty list, never null.
            var duplicates = copies is null ? DuplicateIds.Find(data) : [];

            // A cables-only scope gets SF counts and export names only: no Quantities and no
            // cached duct routes.
            if (mode == ExportMode.SF)
                return new NavigatorSnapshot
                {
                    DrawingPath = doc.Name, DrawingName = name, Site = site, Pre = pre,
                    AreaChosen = true, WholeDrawing = area.Count < 3,
                    Sf = SfQuantities.From(model, preset, LengthOf),
                    ExportNames = SiteStore.ReadPreAbd(db)?.ExistingNames ?? new Dictionary<string, string>(),
                    Duplicates = duplicates,
                    CopiesWarning = copies is { } cp ? DesignCopies.Message(cp, "pole labels") : null,
                    Milliseconds = sw.ElapsedMilliseconds,
                };

            var quantities = Quantities.From(model, preset, LengthOf);

            // Duct routes captured by the last Pre ABD export, stored under the FDT's
            // number, win over the calculated ones.
            foreach (var f in quantities.Fdts)
            {
                // The cache is keyed by drawing name and FDT number, but the result is stored
                // under the FDT's key. Entries not marked PreAbd, and values that are missing,
                // unparsable or not above zero, leave the calculated route in place.
                var c = SummaryCache.Get(name, f.Num);
                if (c is not null && c.PreAbd
                    && c.Values.TryGetValue("DUCT_ROUTE", out var d)
                    && DesignSummary.TryParse(d, out var v) && v > 0)
                    pre.DuctRoutes[f.Key] = v;
            }

            return new NavigatorSnapshot
            {
                DrawingPath = doc.Name,
                DrawingName = name,
                Site = site,
                Pre = pre,
                Quantities = quantities,
                AreaChosen = true,
                WholeDrawing = area.Count < 3,
                CopiesWarning = copies is { } c2 ? DesignCopies.Message(c2, "FAT IDs") : null,
                Duplicates = duplicates,
                Milliseconds = sw.ElapsedMilliseconds,
            };
        }
        catch (Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception or InvalidOperationException or KeyNotFoundException)
        {
            // Only AutoCAD, invalid-operation and missing-key failures become an Error snapshot.
            // Other exceptions reach the caller, where OnIdle reports them on the command line.
            return new NavigatorSnapshot
                { DrawingPath = doc.Name, DrawingName = name, Site = site, Pre = pre, AreaChosen = true, Error = ex.Message };
        }
    }

    /// <summary>Length of a cable in metres: the WGS 84 path when converted coordinates
    /// exist, otherwise its grid length.</summary>
    public static double LengthOf(ExportEntity e) =>
        e.VerticesWgs84.Count > 1 ? Geodesy.PathLength(e.VerticesWgs84) : Planar.Length(e.Vertices);

    /// <summary>Object ids for handles that still exist in the database — erased and unknown
    /// handles are dropped. Used to turn a Navigator selection back into objects.</summary>
    public static ObjectId[] Ids(Database db, IEnumerable<string> handles)
    {
        var ids = new List<ObjectId>();
        foreach (var h in handles)
        {
            try
            {
                // Handles arrive as hexadecimal text, so "1A3" is handle 419. Text that is not
                // hexadecimal is skipped by the FormatException catch.
                var id = db.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0);
                // Erased objects can still resolve to an id, so they are filtered here.
                if (!id.IsNull && !id.IsErased) ids.Add(id);
            }
            catch (FormatException) { }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        return ids.ToArray();
    }
}
