/*
 * Inspects a drawing and returns a list of findings, each with a severity, a category, a
 * two-language message and an optional location, ordered by severity and then category. Run first
 * gathers drawing data through DwgReader and turns the export warnings from DsAssembler into
 * findings. It then checks IDs, block definitions, entity layers and visibility, distances between
 * poles, cables, slings and FATs, homepass placement and drop lengths. Every finding goes through
 * the local Add helper into one shared list, and Category assigns a category to each export
 * warning from its message text.
 */
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;
using JalteRo.Core.Text;
using JalteRo.Geo;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>Pemeriksaan drawing - Periksa (READ-ONLY).</summary>
public static class CheckEngine
{
    /// <summary>Jalankan semua pemeriksaan.</summary>
    public static List<CheckItem> Run(Database db, ToolProfile p, ICollection<ObjectId>? selection = null)
    {
        // Findings pile up here in the order the checks run; the final sort at the end of Run
        // reorders them.
        var items = new List<CheckItem>();
        // The location is optional, so summary findings such as the counts line carry none.
        void Add(Severity s, string cat, string msg, XY? at = null) => items.Add(new CheckItem(s, cat, msg, at));

        // A null geo id means the drawing has no coordinate system, which is reported as an Error.
        if (JalteRo.Geo.DrawingGeo.GetGeoId(db).IsNull)
            Add(Severity.Error, "Setup", L.T("No coordinate system - KMZ export needs one (ribbon: Coord System).", "Tidak ada sistem koordinat - export KMZ memerlukannya (ribbon: Sistem Koordinat)."));

        var data = DwgReader.Read(db, p, selection);
        var scheme = DwgReader.ResolveScheme(db, p);
        // Both halves go through L.T, which returns either the English or the Indonesian text, and
        // are then joined into one message.
        Add(Severity.Info, "Setup", L.T($"Profile {p.Name}, {scheme} IDs, {data.Fdts.Count} FDT, {data.Fats.Count} FAT, {data.Poles.Count} pole labels, ", $"Profil {p.Name}, ID {scheme}, {data.Fdts.Count} FDT, {data.Fats.Count} FAT, {data.Poles.Count} label tiang, ") +
            L.T($"{data.Cables.Count} cables, {data.Slings.Count} slings, {data.HomepassTexts.Count} homepass.", $"{data.Cables.Count} kabel, {data.Slings.Count} sling, {data.HomepassTexts.Count} homepass."));

        // --- Peringatan ekspor ----------------------------------------------
        var asm = DsAssembler.Assemble(data, scheme, "check");
        // The assembly is built only so its summary warnings can be collected; each warning keeps
        // its own location, and Category picks a category from the message text.
        foreach (var w in asm.Summary.Warnings)
            Add(Severity.Warning, Category(w.Message), w.Message, w.Location);

        // --- ID -------------------------------------------------------------
        foreach (var f in data.Fdts.Where(f => IdParser.IsMtiFdtId(ExtFdt.HostId(f.ShownId)) != (scheme == IdScheme.Mti)))
            Add(Severity.Warning, "IDs", L.T($"FDT ID \"{f.ShownId}\" doesn't look like a {scheme} FDT ID.", $"ID FDT \"{f.ShownId}\" tidak tampak seperti ID FDT {scheme}."), f.Point);

        // The stored EXT FDT table is keyed by the written EXT FDT id and is checked with
        // ContainsKey in the loop below.
        var extFdts = ExtFdtStore.Read(db);
        foreach (var f in data.Fdts.Where(f => f.Written is not null))
        {
            // The host id is derived from the written EXT FDT id and is compared with the plain
            // FDT ids further down.
            var host = ExtFdt.HostId(f.Written!);
            // When no number is stored, the message reports the FDT number parsed from the shown
            // Id.
            if (!extFdts.ContainsKey(f.Written!))
                Add(Severity.Warning, "IDs", L.T($"EXT FDT \"{f.Written}\" has no FDT number of its own yet - taken as FDT {IdParser.ParseFdtNumber(f.Id, scheme)} ({f.Id}); the export asks for it, or type it in the ZALMEREL NAVIGATOR.", $"EXT FDT \"{f.Written}\" belum punya nomor FDT sendiri - dianggap FDT {IdParser.ParseFdtNumber(f.Id, scheme)} ({f.Id}); ekspor menanyakannya, atau ketik di ZALMEREL NAVIGATOR."), f.Point);
            // A plain FDT is one whose Written is null; a match needs the same id, ignoring case,
            // and a position less than 1 drawing unit away.
            if (!data.Fdts.Any(o => o.Written is null && o.Id.Equals(host, StringComparison.OrdinalIgnoreCase) && Planar.Distance(o.Point, f.Point) < 1))
                Add(Severity.Info, "IDs", L.T($"EXT FDT \"{f.Written}\": no FDT {host} on the same spot.", $"EXT FDT \"{f.Written}\": tidak ada FDT {host} di titik yang sama."), f.Point);
        }
        // A FAT whose parsed Line comes back as an empty string is an Error, and the hint shows
        // the expected pattern for the current scheme.
        foreach (var f in data.Fats.Where(f => IdParser.ParseFatId(f.Id, scheme).Line.Length == 0))
            Add(Severity.Error, "IDs", L.T($"FAT ID \"{f.Id}\" has no LINE ({(scheme == IdScheme.Mti ? "expected ...-Snn-Ann" : "expected <FDT>.<LINE><nn>")}).", $"ID FAT \"{f.Id}\" tidak punya LINE ({(scheme == IdScheme.Mti ? "seharusnya ...-Snn-Ann" : "seharusnya <FDT>.<LINE><nn>")})."), f.Point);
        // LORRIRIA: pole tags follow the LORRIRIA pole ID pattern
        if (scheme == IdScheme.Mti)
            foreach (var x in data.Poles.Where(x => !x.Layer.ToUpperInvariant().Contains("EXISTING") && IdParser.GetMtiPoleKind(x.Text) == MtiPoleKind.None))
                Add(Severity.Warning, "IDs", L.T("Pole \"" + x.Text + "\" is not an LORRIRIA pole ID (LORRIRIA <city>-<kec>-Dnn-Snn-nnn).", "Tiang \"" + x.Text + "\" bukan ID tiang LORRIRIA (LORRIRIA <kota>-<kec>-Dnn-Snn-nnn)."), x.Point);

        // The using declaration keeps this transaction open until Run returns, so every entity
        // read below shares it.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();

        // definisi blok yang belum ada di DWG
        var missing = new[] { p.PoleBlock, p.FatBlock, p.FdtBlock, p.FatInfoBlock, p.FdtInfoBlock }
            .Where(n => !ZalmerelBlockLibrary.Has(tr, db, n)).ToList();
        // This is only Info, because missing definitions are imported from the library when a tool
        // needs them.
        if (missing.Count > 0)
            Add(Severity.Info, "Blocks", L.T("Block definitions not in this drawing yet (imported from the library when a tool needs them): " + string.Join(", ", missing) + ".", "Definisi blok yang belum ada di drawing ini (diambil dari library saat tool memerlukannya): " + string.Join(", ", missing) + "."));

        // These counters are filled by the entity scan and reported once after it.
        int newPoles = 0, newLayerLabels = 0, hidden = 0;
        var visiblePoles = new List<XY>();           // blok tiang yang terlihat
        // Positions of visible blocks with any of these names, compared ignoring case, become the
        // preferred pole points for the homepass checks.
        var poleBlocks = new[] { p.NewPoleBlock, p.PoleBlock }.Concat(p.ExistingPoleBlockList).ToList();
        // The export layer patterns are split into one array here and joined back into a single
        // comma-separated pattern for each Wildcard match in the scan.
        var expLayers = (p.FdtLayer + "," + p.FatLayer + "," + p.PoleLayerPattern + "," + p.CableLayerPattern + "," + p.FatAreaLayer + "," + p.HomepassLayer + "," + p.ArrowLayer + "," + p.SlingLayers)
            .Split(',').ToArray();
        // A given selection limits the scan to those ids; otherwise every entity in model space is
        // read.
        var toScan = selection ?? CadUtil.ModelSpace(tr, db, OpenMode.ForRead).Cast<ObjectId>().ToList();
        foreach (var id in toScan) // Fix/preview: seleksi ruang kerja; Periksa: seluruh model space
        {
            var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
            // An entity counts as hidden only when its layer matches an export layer pattern and
            // CadUtil.IsVisible reports it as not visible.
            if (Wildcard.IsMatch(e.Layer, string.Join(",", expLayers)) && !CadUtil.IsVisible(tr, e)) hidden++;
            switch (e)
            {
                case BlockReference br:
                    var n = CadUtil.EffectiveName(tr, br);
                    if (n.Equals(p.NewPoleBlock, StringComparison.OrdinalIgnoreCase)) newPoles++;
                    // Only visible pole blocks are recorded, so a pole on a frozen layer does not
                    // count as a nearby pole for homepasses.
                    if (CadUtil.IsVisible(tr, br) && poleBlocks.Any(name => name.Equals(n, StringComparison.OrdinalIgnoreCase))) visiblePoles.Add(CadUtil.XY(br.Position));
                    // The FDT test uses the layer alone, while the FAT test also requires the FAT
                    // block name; because of the else-if, a block matching both layer patterns is
                    // reported only as an FDT.
                    if (Wildcard.IsMatch(br.Layer, p.FdtLayer) && CadUtil.Attribute(tr, br, p.FdtIdTag) == null)
                        Add(Severity.Error, "Blocks", L.T($"Block on layer {br.Layer} has no {p.FdtIdTag} attribute - not exported.", $"Blok di layer {br.Layer} tidak punya atribut {p.FdtIdTag} - tidak di-export."), CadUtil.XY(br.Position));
                    else if (Wildcard.IsMatch(br.Layer, p.FatLayer) && n.Equals(p.FatBlock, StringComparison.OrdinalIgnoreCase) && CadUtil.Attribute(tr, br, p.FatIdTag) == null)
                        Add(Severity.Error, "Blocks", L.T("FAT block has no " + p.FatIdTag + " attribute - not exported.", "Blok FAT tidak punya atribut " + p.FatIdTag + " - tidak di-export."), CadUtil.XY(br.Position));
                    break;
                // Text on the new-pole layer is counted, not reported one by one.
                case DBText t when t.Layer.Equals(p.NewPoleLayer, StringComparison.OrdinalIgnoreCase): newLayerLabels++; break;
                // An open curve on the FAT AREA layer is reported at its start point.
                case Curve c when Wildcard.IsMatch(c.Layer, p.FatAreaLayer) && !CadUtil.IsClosed(c):
                    Add(Severity.Error, "Geometry", L.T("FAT AREA polyline is not closed - its homepasses are not counted.", "Polyline FAT AREA tidak tertutup - homepass-nya tidak dihitung."), CadUtil.XY(c.StartPoint)); break;
            }
        }

        // New-pole blocks are only Info, because the message notes they are acceptable in the
        // MASTER drawing.
        if (newPoles > 0)
            Add(Severity.Info, "Blocks", L.T($"{newPoles} {p.NewPoleBlock} block(s) not replaced by {p.PoleBlock} - fine in the MASTER; the annotation copies (Annotation Copy / Keymap) get {p.PoleBlock} blocks.", $"{newPoles} blok {p.NewPoleBlock} belum diganti dengan {p.PoleBlock} - wajar di MASTER; salinan anotasi (Salinan Anotasi / Keymap) mendapat blok {p.PoleBlock}."));
        if (newLayerLabels > 0)
            Add(Severity.Warning, "Layers", L.T($"{newLayerLabels} pole label(s) still on layer {p.NewPoleLayer} - move them to their size layer ({p.LayerAtFdt} / {p.LayerAtFatOrTurn} / {p.LayerStraight}); KJTAUTOPOLE does it for the labels it writes.", $"{newLayerLabels} label tiang masih di layer {p.NewPoleLayer} - pindahkan ke layer ukurannya ({p.LayerAtFdt} / {p.LayerAtFatOrTurn} / {p.LayerStraight}); KJTAUTOPOLE melakukannya untuk label yang ditulisnya."));
        if (hidden > 0)
            Add(Severity.Warning, "Layers", L.T($"{hidden} object(s) on export layers are hidden (frozen/off layer or invisible) and will not be exported.", $"{hidden} objek di layer export tersembunyi (layer frozen/off atau tidak terlihat) dan tidak akan di-export."));

        // --- Geometry --------------------------------------------------------
        var segs = data.Cables.Concat(data.Slings).SelectMany(l => Enumerable.Range(0, l.Vertices.Count - 1)
            .Select(i => (l.Vertices[i], l.Vertices[i + 1]))).ToList();
        // Each cable or sling with n vertices gives n-1 segments; a pole is flagged only when
        // every segment is more than 3 units away, and the check is skipped when there are no
        // segments at all.
        if (segs.Count > 0)
            foreach (var pt in data.Poles.Where(x => segs.All(s => Planar.DistanceToSegment(x.Point, s.Item1, s.Item2) > 3)))
                Add(Severity.Warning, "Geometry", L.T("Pole " + pt.Text + " is not on any cable or sling (more than 3 away).", "Tiang " + pt.Text + " tidak berada di kabel atau sling mana pun (lebih dari 3 jauhnya)."), pt.Point);

        // The test uses cable vertices, not segments, so a FAT sitting halfway along a long
        // straight cable segment can still be flagged.
        var cableVerts = data.Cables.SelectMany(c => c.Vertices).ToList();
        if (cableVerts.Count > 0)
            foreach (var f in data.Fats.Where(f => cableVerts.All(v => Planar.Distance(v, f.Point) >= 5)))
                Add(Severity.Warning, "Geometry", L.T("FAT " + f.Id + " has no cable vertex within 5 - its cable may not be assigned to its LINE.", "FAT " + f.Id + " tidak punya titik kabel dalam jarak 5 - kabelnya mungkin tidak masuk ke LINE-nya."), f.Point);

        // ujung sling yang tidak tersambung ke kabel, tiang atau sling lain
        var topo = cableVerts.Concat(data.Poles.Select(x => x.Point)).ToList();
        // Each sling end is checked against cable vertices, pole points and the vertices of every
        // other sling; ReferenceEquals keeps a sling from matching its own vertices.
        foreach (var s in data.Slings)
            foreach (var end in new[] { s.Vertices[0], s.Vertices[^1] })
                if (topo.All(a => Planar.Distance(a, end) >= 5) &&
                    data.Slings.Where(o => !ReferenceEquals(o, s)).All(o => o.Vertices.All(v => Planar.Distance(v, end) >= 5)))
                    Add(Severity.Info, "Geometry", L.T("Sling end is not connected to a cable, pole or another sling.", "Ujung sling tidak tersambung ke kabel, tiang atau sling lain."), end);

        // --- Homepass ----------------------------------------------------
        if (data.FatAreas.Count > 0)
            foreach (var h in data.HomepassTexts.Where(h => data.FatAreas.All(a => !Planar.PointInPolygon(h.Point, a.Vertices))))
                Add(Severity.Warning, "Homepass", L.T("Homepass \"" + h.Text + "\" is outside every FAT AREA.", "Homepass \"" + h.Text + "\" di luar semua FAT AREA."), h.Point);
        // Visible pole block positions are preferred, and pole label points are used only when the
        // scan found no visible pole blocks.
        var polePts = visiblePoles.Count > 0 ? visiblePoles : data.Poles.Select(x => x.Point).ToList();
        if (polePts.Count > 0)
            foreach (var h in data.HomepassTexts)
            {
                // The guard above keeps polePts non-empty, so Min always has a value.
                var d = polePts.Min(v => Planar.Distance(v, h.Point));
                // For example, with MaxPoleToHomepass at 35 and a nearest pole 40.23 away, the
                // warning reads 40.2 m.
                if (d > p.MaxPoleToHomepass)
                    Add(Severity.Warning, "Pole distance", L.T($"Homepass \"{h.Text}\" is {d:0.#} m from the nearest pole (max {p.MaxPoleToHomepass:0.#} m).", $"Homepass \"{h.Text}\" berjarak {d:0.#} m dari tiang terdekat (maks {p.MaxPoleToHomepass:0.#} m)."), h.Point);
            }

        // panjang drop: homepass lurus ke kabel/sling, lalu ikuti kabel ke FAT-nya.
        var drops = DropLength.Compute(polePts, data.Cables.Concat(data.Slings).Select(l => l.Vertices).ToList(),
            DsAssembler.HomepassByFat(data), p.DropJoinTolerance, p.FatRadius, p.MaxPoleToHomepass, p.BlockOnPathTolerance);
        // Drops with an unknown Length compare as false and are skipped; the rest are reported
        // from the longest down.
        foreach (var d in drops.Where(d => d.Length > p.MaxDropLength).OrderByDescending(d => d.Length))
        {
            var direct = Planar.Distance(d.Fat.Point, d.Homepass.Point);
            // ViaPole means the first leg went to the nearest pole because no cable or sling of
            // this FAT was close enough.
            var firstLeg = d.ViaPole
                ? L.T($"{d.Straight:0} m to the nearest pole (no cable/sling of this FAT within {p.MaxPoleToHomepass:0} m)", $"{d.Straight:0} m ke tiang terdekat (tidak ada kabel/sling FAT ini dalam {p.MaxPoleToHomepass:0} m)")
                : L.T($"{d.Straight:0} m to the cable/sling", $"{d.Straight:0} m ke kabel/sling");
            // For example, a 310 m drop to a FAT that is 100 m away in a straight line exceeds 3 ×
            // 100 and gets the detour note.
            var detourNote = d.Length > 3 * direct ? L.T(" - the cables that reach this FAT run far around", " - kabel yang mencapai FAT ini memutar jauh") : "";
            Add(Severity.Warning, "Drop length", L.T($"Homepass \"{d.Homepass.Text}\" is {d.Length:0} m from FAT {d.Fat.Id}: {firstLeg}, then along the cables ", $"Homepass \"{d.Homepass.Text}\" berjarak {d.Length:0} m dari FAT {d.Fat.Id}: {firstLeg}, lalu mengikuti kabel ") +
                L.T($"(max {p.MaxDropLength:0} m; {direct:0} m in a straight line{detourNote}).", $"(maks {p.MaxDropLength:0} m; {direct:0} m garis lurus{detourNote})."),
                d.Homepass.Point);
        }
        // Grouping by FAT gives one finding per FAT with the number of homepasses affected,
        // instead of one finding per homepass.
        foreach (var g in drops.Where(d => d.Problem == DropProblem.FatOffCable).GroupBy(d => d.Fat))
            Add(Severity.Info, "Drop length", L.T($"FAT {g.Key.Id}: no cable/sling within {p.FatRadius:0.#} m of the FAT (FAT search radius) - ", $"FAT {g.Key.Id}: tidak ada kabel/sling dalam {p.FatRadius:0.#} m dari FAT (radius pencarian FAT) - ") +
                L.T($"drop length of {g.Count()} homepass(es) unknown.", $"panjang drop {g.Count()} homepass tidak diketahui."), g.Key.Point);
        foreach (var d in drops.Where(d => d.Problem == DropProblem.Unreachable))
            Add(Severity.Info, "Drop length", L.T($"Homepass \"{d.Homepass.Text}\": no cable/sling or pole connected to FAT {d.Fat.Id} - drop length unknown.", $"Homepass \"{d.Homepass.Text}\": tidak ada kabel/sling atau tiang yang tersambung ke FAT {d.Fat.Id} - panjang drop tidak diketahui."), d.Homepass.Point);
        // Only drops with a measured length go into the summary, which gives their count and the
        // longest one.
        var known = drops.Where(d => d.Length.HasValue).ToList();
        if (known.Count > 0)
        {
            // Because known is not empty, MaxBy returns a drop, and its Length has a value.
            var worst = known.MaxBy(d => d.Length!.Value)!;
            Add(Severity.Info, "Drop length",
                L.T($"{known.Count} homepass drops measured (house -> straight onto a cable/sling -> along the cables to the FAT); ", $"{known.Count} drop homepass diukur (rumah -> lurus ke kabel/sling -> mengikuti kabel ke FAT); ") +
                L.T($"longest {worst.Length:0} m (\"{worst.Homepass.Text}\" to FAT {worst.Fat.Id}).", $"terpanjang {worst.Length:0} m (\"{worst.Homepass.Text}\" ke FAT {worst.Fat.Id})."), worst.Homepass.Point);
        }

        // The sort uses the Severity enum values and then the category strings with the default
        // string comparer.
        return items.OrderBy(i => i.Severity).ThenBy(i => i.Category).ToList();
    }

    /// <summary>
    /// The rules are tried in order and the first match wins, so "Duplicate" beats everything else,
    /// and a message containing both "HP" and "FDT" lands in Homepass; only the "Duplicate" test
    /// ignores case, and all the others are case-sensitive.
    /// </summary>
    private static string Category(string message)
    {
        if (message.Contains("Duplicate", StringComparison.OrdinalIgnoreCase)) return "IDs";
        if (message.Contains("Missing P") || message.Contains("Unknown pole ID") ||
            message.Contains("ID says") || message.Contains("ID points")) return "Poles";
        if (message.Contains("HP") || message.Contains("BOUNDARY") || message.Contains("HOMEPASS") ||
            message.Contains("FAT AREA")) return "Homepass";
        // Any remaining message that mentions FDT is filed under IDs, and anything unmatched falls
        // through to Export.
        if (message.Contains("FDT")) return "IDs";
        return "Export";
    }
}
