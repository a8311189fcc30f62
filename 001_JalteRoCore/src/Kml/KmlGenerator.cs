/*
 * Turns already converted export entities into a KML document: it first copies the preset's style
 * templates into the document, then branches on the first entity's mode into a DS layout or an SF
 * layout. Both branches first pass poles through ClassifyAndFilterPoles, which rewrites each
 * pole's layer to a canonical pole type and logs the layers it cannot map. The DS branch nests
 * entities by FDT number, then line letter, then entity type, and builds one line folder per
 * group. The SF branch builds flat folders per joint closure capacity, pole type, cable layer and
 * slack. Style names are only referenced when the document actually holds a style of that name;
 * otherwise placemarks get a null style.
 */
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;
using JalteRo.Core.Summary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalteRo.Core.Kml;

/// <summary>
/// Given export entities, a preset that holds the style templates and folder
/// layout, and a document name, it produces a complete KML document.
/// </summary>
public static class KmlGenerator
{
    /// <summary>
    /// Margin passed to BoundaryGeometry.ComputeRing when the cluster boundary is built around
    /// every entity point and vertex.
    /// </summary>
    public const double BoundaryMarginMeters = 7.5;
    /// <summary>
    /// In DS these types count as known, so they are not reported as unrecognized, but their poles
    /// are dropped and they never get a folder. SF passes an empty exclusion set instead.
    /// </summary>
    public static readonly HashSet<string> ExcludedPoleTypes =
        new(){ "NEW POLE 7-5", "EXISTING POLE EMR 7-5", "NEW POLE 9-5" };
    // SF pole order - existing poles first, then new poles.
    public static readonly string[] PoleOrderSf = new[]
    {
        "EXISTING POLE EMR 7-2.5", "EXISTING POLE EMR 7-3", "EXISTING POLE EMR 7-4",
        "EXISTING POLE EMR 7-5", "EXISTING POLE EMR 9-5", "EXISTING POLE EMR 9-4",
        "EXISTING POLE PARTNER 7-4", "EXISTING POLE PARTNER 9-4",
        "NEW POLE 7-5", "NEW POLE 9-5", "NEW POLE 7-4", "NEW POLE 9-4",
    };
    /// <summary>
    /// Captures the first size token in a layer, such as "7-4" or "7-2.5" from "EXISTING POLE EMR
    /// 7-2.5".
    /// </summary>
    private static readonly Regex PoleSizeRx = new(@"(\d+-\d+(?:\.\d+)?)");

    private static Regex PoleSize() => PoleSizeRx;
    /// <summary>
    /// Build the full KML document. <paramref name="entities"/> are
    /// lon/lat-converted (and renamed) already.
    /// </summary>
    public static KmlDocument Generate(
        IReadOnlyList<Export.ExportEntity> entities,
        Export.Preset preset,
        string documentName,
        Action<string>? log = null,
        bool keepEmptyFolders = false)
    {
        // An empty entity list falls back to DS, which still yields the styles and, when folders
        // are kept, empty containers.
        var mode = entities.Count > 0 ? entities[0].Mode : ExportMode.DS;
        var doc = new KmlDocument { Name = documentName };

        // Styles must exist before any folder is built, because HasStyle, StyleIf and FirstStyle
        // inspect doc.Styles to decide each placemark's style.
        CreateStyles(doc, preset);

        if (mode == ExportMode.SF)
        {
            GenerateSf(doc, entities, log, keepEmptyFolders);
        }
        else
        {
            GenerateDs(doc, entities, preset, log, keepEmptyFolders);
        }

        return doc;
    }

    private static void GenerateDs(KmlDocument doc, IReadOnlyList<Export.ExportEntity> input, Export.Preset preset, Action<string>? log, bool keepEmpty)
    {
        // Predefined pole types come from the preset itself.
        var predefined = PredefinedPoleTypes(preset);
        // Non-pole entities pass through unchanged, while each kept pole is a copy whose Layer is
        // its mapped pole type.
        var mappedEnts = ClassifyAndFilterPoles(input, predefined, log, ExcludedPoleTypes);

        // If any FAT has an MTI id, the whole document switches to MTI naming for the cluster,
        // boundaries, HP cover folders and slack names.
        var isMti = mappedEnts.Any(e => e.Type == "FAT" && FatNames.IsMtiFat(e.FatId));
        var boundaryName = isMti ? Kop.ClusterName(doc.Name) : "BOUNDARY CLUSTER";
        // The cluster folder is added to the root before the FDT and line folders, so it comes
        // first in the output.
        CreateBoundaryGeneratorFolder(doc, mappedEnts, boundaryName);

        var fdtFolder = doc.Root.AddFolder("FDT");
        foreach (var fdt in mappedEnts.Where(e => e.Type == "FDT"))
        {
            fdtFolder.AddPlacemark(fdt.Text.Length > 0 ? fdt.Text : "FDT", KmlGeometryType.Point, Pt(fdt), StyleIf(doc, "FDT"));
        }

        // TryAdd keeps the first FDT seen for each number; later FDTs with the same number are
        // still placed in the FDT folder but never anchor a slack.
        var fdtById = new Dictionary<int, Export.ExportEntity>();
        foreach (var fdt in mappedEnts.Where(e => e.Type == "FDT" && e.FdtNum != null))
        {
            fdtById.TryAdd(fdt.FdtNum!.Value, fdt);
        }

        // Nested as FDT number, then "LINE x" (ordinal order), then entity type. Sorted
        // dictionaries make the folder order deterministic, for example FDT 1 LINE A, FDT 1 LINE
        // B, then FDT 2 LINE A.
        var fdtGroups = new SortedDictionary<int, SortedDictionary<string, Dictionary<string, List<Export.ExportEntity>>>>();
        foreach (var e in mappedEnts)
        {
            // Entities lacking either key, such as the FDT points themselves, are left out of the
            // line folders.
            if (e.FdtNum == null || string.IsNullOrEmpty(e.LineLetter))
            {
                continue;
            }
            if (!fdtGroups.TryGetValue(e.FdtNum.Value, out var lines))
            {
                fdtGroups[e.FdtNum.Value] = lines = new SortedDictionary<string, Dictionary<string, List<Export.ExportEntity>>>(StringComparer.Ordinal);
            }
            var name = "LINE " + e.LineLetter;
            if (!lines.TryGetValue(name, out var lineData))
            {
                lines[name] = lineData = new Dictionary<string, List<Export.ExportEntity>>();
            }
            if (!lineData.TryGetValue(e.Type, out var list))
            {
                lineData[e.Type] = list = new List<Export.ExportEntity>();
            }
            list.Add(e);
        }

        // With exactly one FDT the folders are named just "LINE A"; with several they read "LINE A
        // - FDT 2", and LineFdtNum is left unset.
        var singleFdt = fdtGroups.Count == 1;
        if (singleFdt)
        {
            doc.LineFdtNum = fdtGroups.Keys.First();
        }
        foreach (var (fdtNum, lines) in fdtGroups)
        {
            fdtById.TryGetValue(fdtNum, out var fdtEntity);
            foreach (var (lineName, data) in lines)
            {
                // Only the LINE A folder receives the FDT entity, so the FDT slack placemark
                // appears once per FDT number.
                var isLineA = lineName.Trim().Equals("LINE A", StringComparison.OrdinalIgnoreCase);
                var folderName = singleFdt ? lineName : $"{lineName} - FDT {fdtNum}";
                CreateLineFolder(doc, folderName, data, predefined, isLineA ? fdtEntity : null, isMti, keepEmpty);
            }
        }
    }

    private static void GenerateSf(KmlDocument doc, IReadOnlyList<Export.ExportEntity> input, Action<string>? log, bool keepEmpty)
    {
        // The SF order list doubles as the known type set, and nothing is excluded, so every type
        // in it can get a folder.
        var filtered = ClassifyAndFilterPoles(input, PoleOrderSf.ToHashSet(), log, new HashSet<string>());
        var jcMap = new Dictionary<string, List<Export.ExportEntity>>();
        var polePool = new List<Export.ExportEntity>();
        var cableMap = new Dictionary<string, List<Export.ExportEntity>>();
        var slackPool = new List<Export.ExportEntity>();
        foreach (var e in filtered)
        {
            switch (e.Type)
            {
                case "JC":
                    // JCs with an empty capacity are collected under "OTHER".
                    string key = e.Capacity.Length > 0 ? e.Capacity : "OTHER";
                    if (!jcMap.TryGetValue(key, out var jcGroup))
                    {
                        jcMap[key] = jcGroup = new List<Export.ExportEntity>();
                    }
                    jcGroup.Add(e);
                    break;
                case "POLE":
                    polePool.Add(e);
                    break;
                case "CABLE":
                    // Cables are grouped by their layer name, which also becomes each placemark's
                    // name below.
                    if (!cableMap.TryGetValue(e.Layer, out var cableGroup))
                    {
                        cableMap[e.Layer] = cableGroup = new List<Export.ExportEntity>();
                    }
                    cableGroup.Add(e);
                    break;
                case "SLACK":
                    slackPool.Add(e);
                    break;
                default:
                    break; // unknown entity types are skipped
            }
        }

        var jointFolder = new KmlFolder { Name = "JOINT CLOSURE" };
        if (jcMap.Count > 0 || keepEmpty)
        {
            doc.Root.Children.Add(jointFolder);
        }

        // Capacity groups are written in this fixed order; within a group the input order is kept.
        foreach (var cap in new[] { "24C", "36C", "48C", "72C", "96C", "144C", "288C", "OTHER" })
        {
            if (!jcMap.TryGetValue(cap, out var items))
            {
                continue;
            }
            foreach (var jc in items)
            {
                // An existing-layer JC uses the existing style only when the preset defines it,
                // otherwise the first defined of the capacity-specific, generic and short JC
                // styles.
                var style = jc.Layer.ToUpperInvariant().Contains("EXISTING") && HasStyle(doc, "JOINT CLOSURE EXISTING")
                    ? "JOINT CLOSURE EXISTING"
                    : FirstStyle(doc, "JC_" + cap, "JOINT CLOSURE", "JC");
                jointFolder.AddPlacemark(jc.Text.Length > 0 ? jc.Text : "JC", KmlGeometryType.Point, Pt(jc), style);
            }
        }

        // --- POLE ---
        var grouped = new Dictionary<string, List<Export.ExportEntity>>();
        foreach (var grp in polePool.GroupBy(p => p.Layer))
        {
            foreach (var p in grp)
            {
                // Pole layers already hold a mapped type here, so the SF mapping returns that same
                // type, e.g. "EXISTING POLE PARTNER 9-4" stays unchanged.
                var type = MapPoleToTypeSf(p);
                if (!grouped.TryGetValue(type, out var list))
                {
                    grouped[type] = list = new List<Export.ExportEntity>();
                }
                list.Add(p);
            }
        }
        // Folders follow PoleOrderSf; a type with no poles is skipped unless empty folders are
        // kept.
        foreach (var orderedType in PoleOrderSf)
        {
            if (!grouped.TryGetValue(orderedType, out var poles0))
            {
                poles0 = new List<Export.ExportEntity>();
            }
            if (poles0.Count == 0 && !keepEmpty)
            {
                continue;
            }
            var folder = doc.Root.AddFolder(orderedType);
            var poleStyle = ResolvePoleStyle(doc, orderedType);
            // Sorted by the last digit run in the label, so "P2" comes before "P10"; labels
            // without digits sort as 0.
            foreach (var pole in poles0.OrderBy(p => PoleNumber(p.Text)))
            {
                folder.AddPlacemark(pole.Text, KmlGeometryType.Point, Pt(pole), poleStyle);
            }
        }

        // --- CABLE ---
        var cableFolder = doc.Root.AddFolder("CABLE");
        // The layer names in this list come first in this order, and any other cable layer follows
        // in ordinal order.
        string[] order =
        {
            "FO 12 CORE", "FO 12C", "FO 24 CORE", "FO 24C", "FO 36 CORE", "FO 36C", "FO 48 CORE", "FO 48C",
            "FO 72 CORE", "FO 72C", "FO 96 CORE", "FO 96C", "FO 144 CORE", "FO 144C", "FO 288 CORE", "FO 288C",
        };
        var cableDone = new HashSet<string>();
        foreach (var key in order.Concat(cableMap.Keys.Where(k => !order.Contains(k)).OrderBy(k => k, StringComparer.Ordinal)))
        {
            if (!cableMap.TryGetValue(key, out var items) || cableDone.Contains(key))
            {
                continue;
            }
            cableDone.Add(key);
            foreach (var cable in items)
            {
                // Cables without converted vertices would give an empty LineString, so they are
                // not written.
                if (cable.VerticesWgs84.Count == 0)
                {
                    continue;
                }
                var pm = cableFolder.AddPlacemark(
                    key,
                    KmlGeometryType.LineString,
                    cable.VerticesWgs84,
                    FirstStyle(doc, "CABLE_" + cable.Capacity, "CABLE"));
                // The description is built from ## delimited fields, e.g. FdtId "F1", empty OltId
                // and CableId "C9" give "##FDT_ID=F1##OLT_ID=##CABLE_ID=C9##"; a cable with only
                // CableId "C9" gets "##CABLE_ID=C9##".
                if (cable.FdtId.Length > 0 || cable.OltId.Length > 0)
                {
                    pm.Description = "##FDT_ID=" + cable.FdtId + "##OLT_ID=" + cable.OltId + "##";
                }
                if (cable.CableId.Length > 0)
                {
                    pm.Description = (pm.Description ?? "##") + "CABLE_ID=" + cable.CableId + "##";
                }
            }
        }

        // --- SLACK ---
        var slackFolder = new KmlFolder { Name = "SLACK HANGER" };
        if (slackPool.Count > 0 || keepEmpty)
        {
            doc.Root.Children.Add(slackFolder);
        }
        foreach (var slack in slackPool)
        {
            // An entity is treated as existing when its Existing flag is set or its layer mentions
            // EXISTING, and then uses the existing style if the preset defines it.
            var style = (slack.Existing || slack.Layer.ToUpperInvariant().Contains("EXISTING")) && HasStyle(doc, "SLACK HANGER EXISTING")
                ? "SLACK HANGER EXISTING"
                : FirstStyle(doc, "SLACK HANGER SF", "SLACK HANGER");
            slackFolder.AddPlacemark(slack.Text.Length > 0 ? slack.Text : "SLACK", KmlGeometryType.Point, Pt(slack), style);
        }
    }

    // ------------------------------------------------------------------
    // DS folder creation per line+FDT group
    // ------------------------------------------------------------------
    private static void CreateLineFolder(
        KmlDocument doc,
        string name,
        Dictionary<string, List<Export.ExportEntity>> data,
        List<string> poleTypes,
        Export.ExportEntity? fdtEntity,
        bool mti,
        bool keepEmpty)
    {
        // The line folder is always added. Sub-folders are appended in the order they are
        // finished, so the output order is boundary, FAT, HP cover, HP uncover, poles,
        // distribution cable, slack, sling.
        var line = doc.Root.AddFolder(name);
        // A missing type yields a fresh empty list, so the loops below need no null checks.
        List<Export.ExportEntity> Get(string t) => data.TryGetValue(t, out var l) ? l : new List<Export.ExportEntity>();

        void AddIfFilled(KmlFolder f)
        {
            if (f.Children.Count > 0 || keepEmpty)
            {
                line.Children.Add(f);
            }
        }

        // BOUNDARY FAT
        var boundaryFolder = new KmlFolder { Name = "BOUNDARY FAT" };
        var boundaryNames = new HashSet<string>();
        // Polygons are ordered by the FAT short name, so when two polygons resolve to the same
        // name only the first in that order is written.
        foreach (var p in Get("HOMEPASS_POLYGON").OrderBy(p => SequenceKey(p.FatId), StringComparer.Ordinal))
        {
            if (p.VerticesWgs84.Count == 0)
            {
                continue;
            }
            // MTI keeps the full FAT id; otherwise the short name is used, and "Boundary" when
            // none can be derived.
            var boundaryName = mti && p.FatId.Length > 0 ? p.FatId : FatNames.ShortName(p.FatId) ?? "Boundary";
            if (boundaryNames.Add(boundaryName))
            {
                // KML polygons need a closed ring, so the first vertex is repeated when the ring
                // is open.
                boundaryFolder.AddPlacemark(boundaryName, KmlGeometryType.Polygon, CloseRing(p.VerticesWgs84), StyleIf(doc, "BOUNDARY"));
            }
        }
        AddIfFilled(boundaryFolder);

        // Materialized once because the same order drives both the FAT placemarks and the per-FAT
        // slack placemarks.
        var fats = Get("FAT").OrderBy(f => SequenceKey(f.FatId), StringComparer.Ordinal).ToList();
        // The FAT folder is added even when the line has no FATs.
        var fatFolder = line.AddFolder("FAT");
        foreach (var fat in fats)
        {
            fatFolder.AddPlacemark(fat.FatId, KmlGeometryType.Point, Pt(fat), StyleIf(doc, "FAT"));
        }

        // HP COVER / HP UNCOVER (sub-folders per FAT)
        var coverFolder = new KmlFolder { Name = "HP COVER" };
        // Cover texts without a FAT id are dropped; each remaining FAT gets its own sub-folder,
        // ordered ordinally by FAT id.
        foreach (var grp in Get("HOMEPASS_TEXT").Where(t => t.FatId.Length > 0).GroupBy(t => t.FatId).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var folder = coverFolder.AddFolder(mti ? grp.Key : FatNames.ShortName(grp.Key) ?? grp.Key);
            foreach (var t in grp)
            {
                folder.AddPlacemark(t.Text, KmlGeometryType.Point, Pt(t), StyleIf(doc, "HP COVER"));
            }
        }
        AddIfFilled(coverFolder);

        if (keepEmpty)
        {
            line.AddFolder("HP UNCOVER");
        }

        // Poles per predefined type
        foreach (var poleType in poleTypes)
        {
            // Predefined types already exclude these, so this check only matters for lists passed
            // in from elsewhere.
            if (ExcludedPoleTypes.Contains(poleType))
            {
                continue;
            }
            var folder = new KmlFolder { Name = poleType };
            var style = ResolvePoleStyle(doc, poleType);
            // Re-mapping a pole whose layer is already a mapped type returns that type again, so
            // this selects exactly the poles of this folder.
            foreach (var pole in Get("POLE").Where(p => MapPoleToType(p) == poleType).OrderBy(p => PoleNumber(p.Text)))
            {
                folder.AddPlacemark(pole.Text, KmlGeometryType.Point, Pt(pole), style);
            }
            AddIfFilled(folder);
        }

        // DISTRIBUTION CABLE
        var distFolder = line.AddFolder("DISTRIBUTION CABLE");
        foreach (var cable in Get("CABLE").Where(c => c.VerticesWgs84.Count > 0))
        {
            distFolder.AddPlacemark(cable.Layer.Length > 0 ? cable.Layer : "Cable", KmlGeometryType.LineString, cable.VerticesWgs84, StyleIf(doc, "DISTRIBUTION CABLE"));
        }

        // SLACK HANGER
        var slackFatFolder = new KmlFolder { Name = "SLACK HANGER" };
        var slackStyle = FirstStyle(doc, "SLACK HANGER DS", "SLACK HANGER");
        // The FDT slack comes before the FAT slacks. Its name is "SLACK.FDT" without FDT text,
        // "Slack.FDT.<text>" in MTI mode, and otherwise built by SlackNames.DsFdt, with FDT number
        // 1 as the default.
        if (fdtEntity != null)
        {
            slackFatFolder.AddPlacemark(
                fdtEntity.Text.Length == 0 ? "SLACK.FDT" : (mti ? "Slack.FDT." + fdtEntity.Text : SlackNames.DsFdt(fdtEntity.Text, fdtEntity.FdtNum ?? 1)),
                KmlGeometryType.Point,
                Pt(fdtEntity),
                slackStyle);
        }
        // Every FAT also gets a slack hanger at its own position, with MTI or DS naming like the
        // FDT slack.
        foreach (var f in fats)
        {
            slackFatFolder.AddPlacemark(
                f.FatId.Length == 0 ? "SLACK" : (mti ? "Slack.FAT." + f.FatId : SlackNames.DsFat(f.FatId)),
                KmlGeometryType.Point,
                Pt(f),
                slackStyle);
        }
        AddIfFilled(slackFatFolder);

        // SLING WIRE
        var slingFolder = new KmlFolder { Name = "SLING WIRE" };
        foreach (var sling in Get("SLING").Where(s => s.VerticesWgs84.Count > 0))
        {
            slingFolder.AddPlacemark("Sling Wire", KmlGeometryType.LineString, sling.VerticesWgs84, StyleIf(doc, "SLING WIRE"));
        }
        AddIfFilled(slingFolder);
    }

    private static void CreateBoundaryGeneratorFolder(KmlDocument doc, IEnumerable<Export.ExportEntity> entities, string placemarkName)
    {
        var points = new List<LonLat>();
        foreach (var e in entities)
        {
            // Point entities add their position and line or polygon entities add their vertices,
            // so the ring encloses all exported geometry.
            if (e.LonLat is { } p)
            {
                points.Add(p);
            }
            points.AddRange(e.VerticesWgs84);
        }
        var ring = BoundaryGeometry.ComputeRing(points, BoundaryMarginMeters);
        // When no ring can be computed the cluster folder is omitted entirely.
        if (ring.Count == 0)
        {
            return;
        }
        // The folder is always named "BOUNDARY CLUSTER" even when the placemark carries the MTI
        // cluster name.
        var folder = doc.Root.AddFolder("BOUNDARY CLUSTER");
        folder.AddPlacemark(placemarkName.Length > 0 ? placemarkName : "BOUNDARY CLUSTER", KmlGeometryType.Polygon, ring, StyleIf(doc, "BOUNDARY GENERATOR"));
    }

    private static void CreateStyles(KmlDocument doc, Export.Preset preset)
    {
        foreach (var (name, tmpl) in preset.StyleTemplates)
        {
            // A template without its own icon color borrows the label color; the merged value also
            // becomes the label color.
            var iconColor = tmpl.IconColor ?? tmpl.LabelColor;
            doc.Styles.Add(new KmlStyle
            {
                Name = name,
                IconHref = tmpl.IconHref,
                IconScale = tmpl.IconScale,
                IconColor = tmpl.IconHref != null && iconColor != null ? KmlColor.FromHex(iconColor) : null,
                LabelScale = tmpl.LabelScale,
                LabelColor = iconColor != null ? KmlColor.FromHex(iconColor) : null,
                LineColor = tmpl.LineColor != null ? KmlColor.FromHex(tmpl.LineColor) : null,
                LineWidth = tmpl.LineWidth,
                PolyColor = tmpl.PolyColor != null ? KmlColor.FromHex(tmpl.PolyColor, tmpl.PolyOpacity) : null,
            });
        }
    }

    /// <summary>Pole types from the preset's folder config keys, sorted ordinally, without excluded types.</summary>
    public static List<string> PredefinedPoleTypes(Export.Preset preset) =>
        preset.FolderConfigKeys.Where(k => k.Contains("POLE") && !ExcludedPoleTypes.Contains(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();

    // Poles get their mapped type as layer; poles whose layer does not contain
    // the size suffix or whose mapped type is unknown are reported as missing layers.
    public static List<Export.ExportEntity> ClassifyAndFilterPoles(
        IEnumerable<Export.ExportEntity> entities,
        ICollection<string> predefined,
        Action<string>? log,
        ICollection<string> excluded)
    {
        // Excluded types count as known so their poles are dropped silently rather than reported.
        var known = new HashSet<string>(predefined);
        known.UnionWith(excluded);
        var filtered = new List<Export.ExportEntity>();
        var missing = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var e in entities)
        {
            if (e.Type != "POLE")
            {
                filtered.Add(e);
                continue;
            }
            // A pole whose layer lacks the XX-Y size suffix is not mapped.
            string? mapped = PoleSize().IsMatch(e.Layer.ToUpperInvariant()) ? MapPoleToType(e) : null;
            // Unmapped poles are grouped by their original layer for the report below and do not
            // reach the output.
            if (mapped == null || !known.Contains(mapped))
            {
                if (!missing.TryGetValue(e.Layer, out var list))
                {
                    missing[e.Layer] = list = new List<string>();
                }
                list.Add(e.Text);
                continue;
            }
            if (excluded.Contains(mapped))
            {
                continue;
            }
            // The copy carries the mapped type as Layer, leaving the input entity untouched.
            filtered.Add(new Export.ExportEntity
            {
                Mode = e.Mode, Type = e.Type, FdtNum = e.FdtNum, LineLetter = e.LineLetter, FatId = e.FatId,
                Layer = mapped, Text = e.Text, Point = e.Point, GeometryType = e.GeometryType, Vertices = e.Vertices,
                Classification = e.Classification, Capacity = e.Capacity, FdtId = e.FdtId, OltId = e.OltId,
                LonLat = e.LonLat, VerticesWgs84 = e.VerticesWgs84,
            });
        }
        if (missing.Count > 0 && log != null)
        {
            log("UNRECOGNIZED POLE LAYER(S) - THESE POLES WERE NOT EXPORTED:");
            foreach (var (layer, names) in missing)
            {
                // At most three labels are listed per layer, e.g. 5 poles print "P1, P2, P3..."
                // after the count.
                log($"  Layer '{layer}': {names.Count} pole(s) - e.g. {string.Join(", ", names.Take(3))}{(names.Count > 3 ? "..." : "")}");
            }
            // The suggested names come from the predefined list only, not from the excluded types.
            log("Rename the layer(s) to one of: " + string.Join(", ", predefined.OrderBy(p => p, StringComparer.Ordinal)));
        }
        return filtered;
    }

    // DS pole type mapping.
    public static string MapPoleToType(Export.ExportEntity pole)
    {
        var layer = pole.Layer.ToUpperInvariant();
        var match = PoleSize().Match(layer);
        // For layer "existing pole partner 9-4" the upper-cased layer gives size "9-4"; without a
        // size the defaults 7-3 for EMR and new poles and 7-4 for partner apply.
        var size = match.Success ? match.Groups[1].Value : null;

        // a known classification takes precedence over the layer name
        if (pole.Classification == "EMR")
        {
            // For instance an EMR-classified pole on layer "NEW POLE 7-4" maps to "EXISTING POLE
            // EMR 7-4".
            return size == null ? "EXISTING POLE EMR 7-3" : "EXISTING POLE EMR " + size;
        }
        if (pole.Classification == "PARTNER")
        {
            return size == null ? "EXISTING POLE PARTNER 7-4" : "EXISTING POLE PARTNER " + size;
        }
        if (layer.Contains("EXISTING"))
        {
            if (layer.Contains("PARTNER"))
            {
                return size == null ? "EXISTING POLE PARTNER 7-4" : "EXISTING POLE PARTNER " + size;
            }
            return size == null ? "EXISTING POLE EMR 7-3" : "EXISTING POLE EMR " + size;
        }
        return size == null ? "NEW POLE 7-3" : "NEW POLE " + size;
    }

    // SF pole type mapping.
    private static string MapPoleToTypeSf(Export.ExportEntity pole)
    {
        // Same as MapPoleToType except that the Classification field is not consulted.
        var layer = pole.Layer.ToUpperInvariant();
        var match = PoleSize().Match(layer);
        var size = match.Success ? match.Groups[1].Value : null;

        if (layer.Contains("EXISTING"))
        {
            if (layer.Contains("PARTNER"))
            {
                return size == null ? "EXISTING POLE PARTNER 7-4" : "EXISTING POLE PARTNER " + size;
            }
            return size == null ? "EXISTING POLE EMR 7-3" : "EXISTING POLE EMR " + size;
        }
        return size == null ? "NEW POLE 7-3" : "NEW POLE " + size;
    }

    private static string? ResolvePoleStyle(KmlDocument doc, string poleType)
    {
        // An exact style wins; otherwise, for example, "EXISTING POLE EMR 9-4" falls back to
        // "EXISTING POLE EMR 7-3" if that style exists, or to null.
        if (HasStyle(doc, poleType))
        {
            return poleType;
        }
        // size variants missing from the preset fall back to the generic pole
        // style so their placemarks are not written without a styleUrl
        string? fallback = poleType.StartsWith("EXISTING POLE PARTNER", StringComparison.Ordinal)
            ? "EXISTING POLE PARTNER 7-4"
            : poleType.StartsWith("EXISTING POLE EMR", StringComparison.Ordinal)
                ? "EXISTING POLE EMR 7-3"
                : poleType.StartsWith("NEW POLE", StringComparison.Ordinal)
                    ? "NEW POLE 7-3"
                    : null;
        return fallback != null && HasStyle(doc, fallback) ? fallback : null;
    }

    public static long PoleNumber(string text)
    {
        var m = Digits().Matches(text);
        // Uses the last digit run, so "P-12A3" gives 3. Text without digits, or a run too large
        // for a long, gives 0.
        return m.Count > 0 && long.TryParse(m[^1].Value, out var n) ? n : 0L;
    }

    private static Regex Digits() => DigitsRx;
    private static readonly Regex DigitsRx = new(@"\d+");

    /// <summary>
    /// FAT ids without a derivable short name sort by the full id.
    /// </summary>
    private static string SequenceKey(string fatId) => FatNames.ShortName(fatId) ?? fatId;

    private static List<LonLat> CloseRing(List<LonLat> v) =>
        v.Count > 0 && v[0] != v[^1] ? v.Append(v[0]).ToList() : v;

    private static IEnumerable<LonLat> Pt(Export.ExportEntity e) =>
        e.LonLat is { } p ? new[] { p } : Array.Empty<LonLat>();

    private static bool HasStyle(KmlDocument doc, string name) =>
        doc.Styles.Any(s => s.Name == name);

    /// <summary>
    /// Returns null when the preset lacks the style, so the placemark is written without a style
    /// reference.
    /// </summary>
    private static string? StyleIf(KmlDocument doc, string name) =>
        HasStyle(doc, name) ? name : null;

    /// <summary>
    /// Tries names in the given order and returns null when none is defined.
    /// </summary>
    private static string? FirstStyle(KmlDocument doc, params string[] names) =>
        names.FirstOrDefault(n => HasStyle(doc, n));
}
