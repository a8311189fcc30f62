namespace JalteRo.Core.FatArea;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using NetTopologySuite;
using NetTopologySuite.Algorithm.Hull;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Prepared;
using NetTopologySuite.Index.Strtree;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Operation.Distance;
using NetTopologySuite.Operation.OverlayNG;
using NetTopologySuite.Operation.Polygonize;
using NetTopologySuite.Operation.Union;
using NetTopologySuite.Simplify;

/// <summary>
/// Builds a FAT AREA polygon for each selected FAT from the DENAH lots its
/// HOMEPASS texts sit in.
///
/// HOMEPASS texts are linked to their FAT by ARROW lines and, when
/// <see cref="FatAreaOptions.AddHomepassWithoutArrow"/> is on, texts with no
/// ARROW line go to the nearest FAT that has room. Each DENAH lot is shared
/// between the texts in it; a FAT's shares are joined into one polygon that
/// keeps out of the other FATs' lots, the shares nobody claimed and the
/// keep-out outlines.
/// </summary>
/// <remarks>
/// Pure: nothing is drawn and nothing is read from the drawing.
/// </remarks>
public static class FatAreaBuilder
{
    /// <summary>
    /// One shared factory with floating precision, SRID 0 and the NG overlay, so every geometry
    /// built here is overlaid the same way.
    /// </summary>
    private static readonly GeometryFactory Gf = new NtsGeometryServices(
        NetTopologySuite.Geometries.Implementation.CoordinateArraySequenceFactory.Instance,
        PrecisionModel.Floating.Value, 0, GeometryOverlay.NG, new CoordinateEqualityComparer())
        .CreateGeometryFactory();

    // Mitre joins keep the corners of lot outlines sharp when buffering.
    private static readonly BufferParameters Mitre = new()
    {
        JoinStyle = NetTopologySuite.Operation.Buffer.JoinStyle.Mitre,
        MitreLimit = 5.0,
        QuadrantSegments = 8,
    };

    public static FatAreaOutput Build(
        IReadOnlyList<FatBlock> fats,
        IReadOnlyCollection<FatBlock> generate,
        IReadOnlyList<PointText> texts,
        IReadOnlyList<Segment> arrows,
        IReadOnlyList<IReadOnlyList<XY>> denah,
        IReadOnlyList<IReadOnlyList<XY>> keepOut,
        FatAreaOptions o)
    {
        // A HOMEPASS added to its nearest FAT (no ARROW line) can end up
        // outside that FAT's polygon. Such a pair is banned and the whole
        // build runs again, so the text goes to the next nearest FAT. At most
        // five rounds.
        var banned = new HashSet<(PointText, FatBlock)>();
        // Each round rebuilds everything from scratch, with only the banned set carried over from
        // the rounds before.
        for (var round = 0; ; round++)
        {
            // Banned pairs are skipped only in the nearest-FAT pass; ARROW links are made the same
            // way in every round.
            var output = BuildOnce(fats, generate, texts, arrows, denah, keepOut, o, banned);
            // Every selected FAT yields at most one area per round, so each key here occurs once.
            var areas = output.Areas.ToDictionary(a => a.Fat);

            // These are only the texts added without an ARROW line whose FAT got an area but whose
            // ring does not hold them. FATs that got no area are not checked.
            var strayed = output.Added.Where(a =>
                areas.TryGetValue(a.Fat, out var area)
                && !Planar.PointInPolygon(a.Text.Point, area.Ring)).ToList();
            // Rounds are numbered 0 to 4, so the fifth round's output is returned as it is, even
            // if some texts still lie outside.
            if (strayed.Count == 0 || round == 4)
            {
                return output;
            }

            foreach (var a in strayed)
            {
                // Banning the pair makes the next round pass the text to its next nearest FAT with
                // room.
                banned.Add(a);
                // Rounds 2 and later are the third round on.
                if (round >= 2)
                {
                    // Still outside from the third round on: the text is
                    // banned from every FAT.
                    foreach (var f in fats)
                    {
                        banned.Add((a.Text, f));
                    }
                }
            }
        }
    }

    private static FatAreaOutput BuildOnce(
        IReadOnlyList<FatBlock> fats,
        IReadOnlyCollection<FatBlock> generate,
        IReadOnlyList<PointText> texts,
        IReadOnlyList<Segment> arrows,
        IReadOnlyList<IReadOnlyList<XY>> denah,
        IReadOnlyList<IReadOnlyList<XY>> keepOut,
        FatAreaOptions o,
        HashSet<(PointText Text, FatBlock Fat)> banned)
    {
        var output = new FatAreaOutput();
        // Warnings are collected on the output of this round only, so a rebuild starts with none.
        void Warn(string msg, XY? at) => output.Warnings.Add(new FatAreaWarning(msg, at));

        var owner = LinkHomepasses(fats, texts, arrows, o.ArrowTolerance, output.Links, Warn);
        if (o.AddHomepassWithoutArrow)
        {
            // This must run after the ARROW links, because it only takes texts with no owner and
            // counts each FAT's linked texts against the cap.
            AddToNearestFat(texts, owner, output, o, Warn, generate, banned);
        }

        // A FAT that is asked for but has no linked text at all gets no area.
        foreach (var b in generate.Where(f => !output.Links.ContainsKey(f)))
        {
            Warn($"FAT {b.Id}: no ARROW line connects it to a HOMEPASS text - no FAT AREA made.", b.Point);
        }

        // Only FATs that are asked for and have at least one linked text get an area.
        var selected = generate.Where(output.Links.ContainsKey).ToList();
        if (selected.Count == 0)
        {
            return output;
        }

        // Lots around the selected FATs only.
        var env = new Envelope();
        foreach (var t in selected.SelectMany(f => output.Links[f]))
        {
            env.ExpandToInclude(t.Point.X, t.Point.Y);
        }
        // The margin leaves room for reach circles, bridge widening and strips. For example, Reach
        // 30 and Bridge 2 give 30 + 8 + 20 = 58 on each side.
        env.ExpandBy(o.Reach + (4 * o.Bridge) + 20.0);

        // Lots are only built from DENAH lines near the selected FATs, which keeps polygonizing
        // local.
        var lots = Lots(denah, env, o.GapClose);
        var lotTree = new STRtree<(Polygon Geom, IPreparedGeometry Prep)>();
        foreach (var poly in lots)
        {
            lotTree.Insert(poly.EnvelopeInternal, (poly, PreparedGeometryFactory.Prepare(poly)));
        }

        var pieces = new Dictionary<FatBlock, List<Geometry>>();
        void AddPiece(FatBlock f, Geometry g)
        {
            if (!pieces.TryGetValue(f, out var list))
            {
                pieces[f] = list = new List<Geometry>();
            }

            list.AddRange(Polygons(g));
        }

        var owners = new Dictionary<Polygon, List<PointText>>();
        var openLand = new List<PointText>();
        foreach (var hp in texts.Where(t => env.Contains(t.Point.X, t.Point.Y)))
        {
            var pt = Point(hp.Point);
            // When several lots contain the text, the smallest one is taken. If none does, the
            // default tuple gives a null Geom and the text counts as open land.
            var lot = lotTree.Query(pt.EnvelopeInternal)
                .Where(c => c.Prep.Contains(pt))
                .OrderBy(c => c.Geom.Area)
                .FirstOrDefault().Geom;
            if (lot is null)
            {
                openLand.Add(hp);
            }
            else
            {
                if (!owners.TryGetValue(lot, out var list))
                {
                    owners[lot] = list = new List<PointText>();
                }

                list.Add(hp);
            }
        }

        var omitted = new List<Geometry>();
        // Each lot is split among every text inside it, linked or not, so an unlinked text still
        // holds its share away from the FATs.
        foreach (var (cell, hps) in owners)
        {
            foreach (var (hp, claimed) in SplitByNearest(cell, hps))
            {
                var kept = Claim(hp, claimed, o);
                // A share whose text has no owner goes into omitted, and FAT polygons keep out of
                // it.
                if (owner.TryGetValue(hp, out var owner2))
                {
                    AddPiece(owner2, kept);
                }
                else
                {
                    omitted.AddRange(Polygons(kept));
                }
            }
        }

        // The index holds only lots that contain a text. Open land is cut out of these lots alone.
        var lotIndex = new STRtree<Polygon>();
        foreach (var p in owners.Keys)
        {
            lotIndex.Insert(p.EnvelopeInternal, p);
        }

        foreach (var hp in openLand)
        {
            var land = OpenLand(hp, lotIndex, texts, o);
            if (owner.TryGetValue(hp, out var owner2))
            {
                // The warning is made only for FATs being generated. The land still counts for
                // other owners, so neighbours keep out of it.
                if (generate.Contains(owner2))
                {
                    Warn($"HOMEPASS \"{hp.Text}\" (FAT {owner2.Id}) is not inside a closed DENAH lot - the open land around the text was used. Check the DENAH lines around it.", hp.Point);
                }

                AddPiece(owner2, land);
            }
            else
            {
                omitted.AddRange(Polygons(land));
            }
        }

        // Each FAT's shares are unioned into one multipolygon. This is also the geometry that
        // overlap resolution measures distances from.
        var raw = pieces.Where(kv => kv.Value.Count > 0)
            .ToDictionary(kv => kv.Key, kv => (Geometry)Gf.CreateMultiPolygon(Polygons(UnaryUnionOp.Union(kv.Value)).ToArray()));

        // Every FAT's raw lots and the shares no FAT claimed: what each FAT's
        // polygon has to keep out of.
        var rawIndex = new STRtree<(FatBlock? Fat, Geometry Geom)>();
        // Each FAT's own entry is filtered out again by Fat when it is queried.
        foreach (var (f, g) in raw)
        {
            rawIndex.Insert(g.EnvelopeInternal, (f, g));
        }

        foreach (var g in omitted.Where(g => !g.IsEmpty))
        {
            rawIndex.Insert(g.EnvelopeInternal, ((FatBlock?)null, g));
        }

        // Keep-out outlines with at least three points, as valid polygons.
        var keepOutPolys = keepOut
            .Where(r => r.Count >= 3)
            .Select(Polygon)
            .Where(p => p.IsValid)
            .ToList();
        var finals = new List<(FatBlock Fat, Polygon Poly)>();
        // A failure in one FAT is turned into a warning, so the other FATs are still built.
        foreach (var fat in selected)
        {
            try
            {
                CapToKeepOut(fat);
            }
            catch (Exception ex)
            {
                Warn($"FAT {fat.Id}: its FAT AREA could not be made ({ex.Message}) - draw it by hand.", fat.Point);
            }
        }

        // Where two polygons overlap, the FAT farther from the overlap cuts it
        // away; if that fails, the nearer one does.
        for (var ai = 0; ai < finals.Count; ai++)
        {
            for (var bi = ai + 1; bi < finals.Count; bi++)
            {
                // The envelope test is a cheap pre-check before the intersection.
                if (!finals[ai].Poly.EnvelopeInternal.Intersects(finals[bi].Poly.EnvelopeInternal))
                {
                    continue;
                }

                Geometry inter;
                try
                {
                    // If the intersection throws, this pair is left as it is. The final overlap
                    // check below will still report it.
                    inter = finals[ai].Poly.Intersection(finals[bi].Poly);
                }
                catch (Exception)
                {
                    continue;
                }

                // Overlaps of 0.5 m2 or less are treated as noise and left alone.
                foreach (var part in Polygons(inter).Where(p => p.Area > 0.5).ToList())
                {
                    var q = part.Centroid;
                    // aGets is true when FAT ai's raw lots are at least as near to the overlap.
                    // The swap then makes a the farther FAT, which tries to cut first.
                    var aGets = raw[finals[ai].Fat].Distance(q) <= raw[finals[bi].Fat].Distance(q);
                    var (a, b) = aGets ? (bi, ai) : (ai, bi);
                    // A cut is rejected if it would split the polygon or leave out one of the
                    // FAT's texts. Then the nearer FAT tries instead.
                    if (CutBack(finals[a], part) is { } first)
                    {
                        finals[a] = (finals[a].Fat, first);
                    }
                    else if (CutBack(finals[b], part) is { } second)
                    {
                        finals[b] = (finals[b].Fat, second);
                    }
                }
            }
        }

        // Every output guarantee, checked on what is about to be written.
        foreach (var (to, poly) in finals)
        {
            var prep = PreparedGeometryFactory.Prepare(poly);
            // These are the FAT's own texts, including those added by the nearest-FAT pass.
            foreach (var h in output.Links[to].Where(h => !prep.Covers(Point(h.Point))))
            {
                Warn($"HOMEPASS \"{h.Text}\" of FAT {to.Id} is outside the new FAT AREA.", h.Point);
            }

            // The envelope test runs before the prepared Covers to keep the scan over all texts
            // cheap.
            foreach (var t in texts.Where(t => poly.EnvelopeInternal.Contains(t.Point.X, t.Point.Y)
                                               && prep.Covers(Point(t.Point))))
            {
                // Any text inside this area that belongs to another FAT, or to none, is reported.
                if (!owner.TryGetValue(t, out var x) || !Equals(x, to))
                {
                    Warn(owner.TryGetValue(t, out var got)
                        ? $"HOMEPASS \"{t.Text}\" of FAT {got.Id} is inside the FAT AREA of {to.Id} - the export would count it for {to.Id}."
                        : $"HOMEPASS \"{t.Text}\" has no ARROW line but is inside the FAT AREA of {to.Id} - the export would count it for {to.Id}.", t.Point);
                }
            }

            var ring = poly.ExteriorRing.Coordinates.Select(c => new XY(c.X, c.Y)).ToList();
            // The ring's closing point, which repeats the first one, is dropped from the output
            // ring.
            if (ring.Count > 1 && ring[0] == ring[^1])
            {
                ring.RemoveAt(ring.Count - 1);
            }

            output.Areas.Add(new FatAreaResult(to, ring, output.Links[to]));
        }

        for (var ai = 0; ai < finals.Count; ai++)
        {
            for (var bi = ai + 1; bi < finals.Count; bi++)
            {
                if (!finals[ai].Poly.EnvelopeInternal.Intersects(finals[bi].Poly.EnvelopeInternal))
                {
                    continue;
                }

                // This runs after the cut-back pass and reports any overlap over 0.5 m2 that
                // remains.
                Geometry inter;
                try
                {
                    inter = finals[ai].Poly.Intersection(finals[bi].Poly);
                }
                catch (Exception)
                {
                    Warn($"FAT AREAs of {finals[ai].Fat.Id} and {finals[bi].Fat.Id} may overlap - check them by hand.", finals[ai].Fat.Point);
                    continue;
                }

                if (inter.Area > 0.5)
                {
                    Warn($"FAT AREAs of {finals[ai].Fat.Id} and {finals[bi].Fat.Id} overlap ({F(inter.Area)} m2).", new XY(inter.Centroid.X, inter.Centroid.Y));
                }
            }
        }

        return output;

        // A FAT's final polygon: its raw lots shaped so they keep out of the
        // other FATs' lots, the unclaimed shares and the keep-out outlines
        // nearby, then freed of holes, simplified and added to finals.
        void CapToKeepOut(FatBlock fat)
        {
            // A FAT with no pieces at all makes no polygon and gives no warning here.
            if (!raw.TryGetValue(fat, out var own))
            {
                return;
            }

            var holdTexts = output.Links[fat];
            if (own.IsEmpty)
            {
                return;
            }

            var reach = new Envelope(own.EnvelopeInternal);
            // Blockers are looked for as far out as the widest bridge plus a strip could reach.
            reach.ExpandBy(Math.Max(o.Bridge, o.MaxBridge) + o.StripLength);
            var others = rawIndex.Query(reach)
                .Where(x => x.Fat is null || !Equals(x.Fat, fat))
                .ToList();

            // Every keep-out polygon near the FAT counts as a blocker.
            var keepOutNear = keepOutPolys.Where(k => k.EnvelopeInternal.Intersects(reach)).ToList();
            // The blockers are other FATs' lots, unclaimed shares and nearby keep-out outlines.
            var result = Shape(own, Union(others.Select(x => x.Geom).Concat(keepOutNear).ToList()), o);

            // Not joined into one: tried again with only the other FATs' lots
            // in the way (the unclaimed shares left free), kept when that
            // gives one piece.
            if (result.Parts.Count > 1 && !result.OnePiece)
            {
                // Unclaimed shares are dropped from the blockers here, while other FATs' lots and
                // keep-out outlines still count.
                var again = Shape(own, Union(others.Where(x => x.Fat is not null).Select(x => x.Geom).Concat(keepOutNear).ToList()), o);
                if (again.Parts.Count == 1)
                {
                    result = again;
                }
            }

            var parts = result.Parts;
            if (parts.Count > 1)
            {
                var gap = Gap(parts);
                if (result.OnePiece)
                {
                    // A join is reported only when the groups were more than two bridge widths
                    // apart.
                    if (gap > 2.0 * o.Bridge)
                    {
                        var centre = result.Joined[0].Centroid;
                        Warn($"FAT {fat.Id}: its homepasses are in {parts.Count} groups up to {F(gap)} m apart - joined into one polygon, check the shape.",
                            centre is not null ? new XY(centre.X, centre.Y) : fat.Point);
                    }

                    parts = result.Joined;
                }
                else
                {
                    Warn($"FAT {fat.Id}: its homepasses are in {parts.Count} groups ({F(gap)} m apart) that could not be joined without crossing another FAT's lots - only the largest group got the polygon. Check the arrows.", fat.Point);
                    parts = new List<Polygon>
                    {
                        parts.OrderByDescending(p => holdTexts.Count(h => p.Covers(Point(h.Point)))).ThenByDescending(p => p.Area).First(),
                    };
                }
            }

            if (parts.Count == 0)
            {
                Warn($"FAT {fat.Id}: no room left for a polygon (its lots are all taken by other FATs).", fat.Point);
                return;
            }

            // Holes holding other texts are opened first, then every own
            // HOMEPASS still left out gets a small box, then the outline is
            // simplified.
            var hp = new HashSet<PointText>(holdTexts);
            var foreign = texts.Where(t => !hp.Contains(t)).ToList();
            // Holes are handled first, because the later steps only keep exterior rings.
            Geometry poly = NoHoles(parts[0], foreign);
            // The list is made before the loop because poly changes inside it.
            foreach (var p in holdTexts.Where(h => !poly.Covers(Point(h.Point))).ToList())
            {
                // If the box does not touch the polygon, the union is a multipolygon and the text
                // stays uncovered. It is then reported by the output check.
                if (poly.Union(Box(p.Point, o.Inset + 0.1)) is Polygon covered)
                {
                    poly = covered;
                }
            }

            // Simplifying can split the polygon. The largest piece is taken next.
            poly = TopologyPreservingSimplifier.Simplify(poly, o.Simplify);
            var final = Polygons(poly).OrderByDescending(p => p.Area).First();

            // Only the exterior ring is kept, so the final polygon never has holes.
            finals.Add((fat, new Polygon((LinearRing)final.ExteriorRing.Copy(), Gf)));
        }

        // The polygon with the overlap piece (grown by the inset) cut away,
        // when that leaves one piece that still covers every HOMEPASS of the
        // FAT it covered before; null otherwise.
        Polygon? CutBack((FatBlock Fat, Polygon Poly) f, Polygon piece)
        {
            try
            {
                // The piece is grown by Inset, so a gap of about Inset is left against the other
                // polygon.
                var parts = Polygons(f.Poly.Difference(BufferOp.Buffer(piece, o.Inset, Mitre))).Where(x => x.Area > 0.5).ToList();
                if (parts.Count != 1)
                {
                    return null;
                }

                var smaller = Gf.CreatePolygon((LinearRing)parts[0].ExteriorRing.Copy());
                // Texts that the polygon did not cover before the cut do not count against it.
                return output.Links[f.Fat].All(h => !f.Poly.Covers(Point(h.Point)) || smaller.Covers(Point(h.Point))) ? smaller : null;
            }
            catch (Exception)
            {
                // Any overlay error counts as a failed cut.
                return null;
            }
        }
    }

    /// <summary>
    /// Links HOMEPASSes to FATs as <see cref="Build"/> does - the ARROW lines,
    /// then the nearest-FAT pass when it is on - without building any FAT
    /// AREA, and returns each FAT's HOMEPASSes. No warnings are made.
    /// </summary>
    public static Dictionary<FatBlock, List<PointText>> Assign(
        IReadOnlyList<FatBlock> fats,
        IReadOnlyCollection<FatBlock> generate,
        IReadOnlyList<PointText> texts,
        IReadOnlyList<Segment> arrows,
        FatAreaOptions o)
    {
        var links = new FatAreaOutput();
        // The warnings are thrown away, because this only reports the links.
        var owner = LinkHomepasses(fats, texts, arrows, o.ArrowTolerance, links.Links, (_, _) => { });
        if (o.AddHomepassWithoutArrow)
        {
            // An empty ban set is used, so this matches the first round of Build.
            AddToNearestFat(texts, owner, links, o, (_, _) => { }, generate, new());
        }

        return links.Links;
    }

    /// <summary>
    /// Links HOMEPASS texts to their FAT by following ARROW lines - an arrow
    /// with a FAT point within <paramref name="tol"/> of one end links the
    /// HOMEPASS text within <paramref name="tol"/> of its other end. Arrows
    /// with no FAT at either end are skipped. Warns when the text end sits on
    /// no text, or when a text has ARROW lines from two FATs.
    /// </summary>
    public static Dictionary<PointText, FatBlock> LinkHomepasses(
        IReadOnlyList<FatBlock> fats,
        IReadOnlyList<PointText> texts,
        IReadOnlyList<Segment> arrows,
        double tol,
        Dictionary<FatBlock, List<PointText>> links,
        Action<string, XY?> warn)
    {
        var owner = new Dictionary<PointText, FatBlock>();
        foreach (var a in arrows)
        {
            FatBlock? f = null;
            var fromStart = false;
            foreach (var x in fats)
            {
                // When several FATs lie within tol, the last one in the list wins. A match at the
                // end overrides a match at the start.
                if (Planar.Distance(a.Start, x.Point) < tol)
                {
                    f = x;
                    fromStart = true;
                }

                if (Planar.Distance(a.End, x.Point) < tol)
                {
                    f = x;
                    fromStart = false;
                }
            }

            if (f == null)
            {
                continue;
            }

            var textEnd = fromStart ? a.End : a.Start;
            // When several texts lie within tol, the last one in the list is taken.
            var h = texts.LastOrDefault(t => Planar.Distance(textEnd, t.Point) < tol);
            if (h == null)
            {
                warn($"ARROW line from FAT {f.Id} doesn't end on a HOMEPASS text (tolerance {F(tol)}) - ignored.", textEnd);
                continue;
            }

            // The first ARROW line to reach a text keeps it. Later ones are ignored, with a
            // warning only if they come from a different FAT.
            if (owner.TryGetValue(h, out var prev))
            {
                if (!Equals(prev, f))
                {
                    warn($"HOMEPASS \"{h.Text}\" has ARROW lines from two FATs ({prev.Id} and {f.Id}) - kept in {prev.Id}.", h.Point);
                }

                continue;
            }

            owner[h] = f;
            if (!links.TryGetValue(f, out var list))
            {
                links[f] = list = new List<PointText>();
            }

            list.Add(h);
        }

        return owner;
    }

    /// <summary>
    /// Gives every HOMEPASS with no ARROW line to the nearest FAT with ARROW
    /// links that has room (fewer than <c>MaxHomepassPerFat</c> linked) and
    /// lies within <c>MaxAddDistance</c>, skipping banned pairs - nearest
    /// first, one each. A HOMEPASS left over is reported when a selected FAT
    /// lies within <c>MaxAddDistance</c> of it.
    /// </summary>
    private static void AddToNearestFat(
        IReadOnlyList<PointText> texts,
        Dictionary<PointText, FatBlock> owner,
        FatAreaOutput output,
        FatAreaOptions o,
        Action<string, XY?> warn,
        IReadOnlyCollection<FatBlock> generate,
        HashSet<(PointText Text, FatBlock Fat)> banned)
    {
        // Only FATs that already have ARROW links are candidates. Each starts at its linked count.
        var count = output.Links.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
        var free = texts.Where(t => !owner.ContainsKey(t)).ToList();
        // All text-FAT pairs are sorted by distance together, so the closest pairs are settled
        // first across all texts.
        foreach (var (h, f, d) in free
            .SelectMany(t => count.Keys.Select(f => (t, f, d: Planar.Distance(t.Point, f.Point))))
            .Where(x => x.d <= o.MaxAddDistance && !banned.Contains((x.t, x.f)))
            .OrderBy(x => x.d))
        {
            // A text appears once for every FAT in range. Only its first pair that still has room
            // takes it.
            if (!owner.ContainsKey(h) && count[f] < o.MaxHomepassPerFat)
            {
                owner[h] = f;
                count[f]++;
                output.Links[f].Add(h);
                output.Added.Add((h, f));
                // The warning is made only for FATs being generated, but a text added to any FAT
                // is kept out of the others.
                if (generate.Contains(f))
                {
                    warn($"HOMEPASS \"{h.Text}\" has no ARROW line - added to FAT {f.Id} (nearest FAT with room{(banned.Any(b => b.Text == h) ? " whose FAT AREA can reach it" : "")}, {F(d)} m).", h.Point);
                }
            }
        }

        // Only texts with a generated FAT within MaxAddDistance are reported. Texts far from all
        // of them are left out silently.
        foreach (var t in free.Where(t => !owner.ContainsKey(t) && generate.Any(f => Planar.Distance(f.Point, t.Point) <= o.MaxAddDistance)))
        {
            warn($"HOMEPASS \"{t.Text}\" has no ARROW line and no FAT within {F(o.MaxAddDistance)} m has room (max {o.MaxHomepassPerFat}) " +
                 $"with a FAT AREA that can reach it - left out of every FAT AREA.", t.Point);
        }
    }

    /// <summary>
    /// The closed cells the DENAH lines crossing <paramref name="env"/> make.
    /// </summary>
    /// <remarks>
    /// The lines are noded on a 0.1 mm grid.
    /// </remarks>
    internal static List<Polygon> Lots(IReadOnlyList<IReadOnlyList<XY>> denah, Envelope env, double gap)
    {
        var lines = new List<LineString>();
        foreach (var chain in denah)
        {
            // Dedup removes repeated points, so the direction vector below never divides by zero.
            var coords = Dedup(chain.Select(p => new Coordinate(p.X, p.Y)));
            if (coords.Length < 2)
            {
                continue;
            }

            var line = Gf.CreateLineString(coords);
            if (line.EnvelopeInternal.Intersects(env))
            {
                lines.Add(line);
            }
        }

        var tree = new STRtree<int>();
        for (var i = 0; i < lines.Count; i++)
        {
            tree.Insert(lines[i].EnvelopeInternal, i);
        }

        // Dead-ends which nearly meet another line get a bridge, at most
        // gap long.
        var all = new List<Geometry>(lines);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Closed chains have no dead-ends.
            if (line.IsClosed)
            {
                continue;
            }

            var c = line.Coordinates;
            // Each end is paired with its neighbouring vertex, which gives the direction the line
            // is heading at that end.
            foreach (var (end, inner) in new[] { (c[0], c[1]), (c[^1], c[^2]) })
            {
                var pt = Gf.CreatePoint(end);
                var query = new Envelope(end);
                query.ExpandBy(gap);
                var near = tree.Query(query).Where(j => j != i).Select(j => lines[j]).ToList();
                // An end that already lies on another line needs no bridge.
                if (near.Count == 0 || near.Min(n => n.Distance(pt)) < 1e-9)
                {
                    continue;
                }

                // The end is extended straight on by gap along its last segment. For example, end
                // (10,0), inner (0,0) and gap 0.5 give (10.5,0).
                var toward = new Coordinate(
                    end.X + ((end.X - inner.X) / end.Distance(inner) * gap),
                    end.Y + ((end.Y - inner.Y) / end.Distance(inner) * gap));
                var extended = Gf.CreateLineString(new[] { end, toward });
                Coordinate? best = null;
                var bestDist = double.MaxValue;
                foreach (var g in near)
                {
                    foreach (var p in extended.Intersection(g).Coordinates)
                    {
                        var d = p.Distance(end);
                        // The end's own point is skipped, so a crossing only counts if it lies
                        // ahead.
                        if (d > 1e-9 && d < bestDist)
                        {
                            bestDist = d;
                            best = p;
                        }
                    }
                }

                if (best == null)
                {
                    // If the straight extension hits nothing, the end is joined to the nearest
                    // point of the closest line, but only within gap.
                    var nearest = near.OrderBy(n => n.Distance(pt)).First();
                    if (nearest.Distance(pt) > gap)
                    {
                        continue;
                    }

                    best = DistanceOp.NearestPoints(nearest, pt)[0];
                }

                all.Add(Gf.CreateLineString(new[] { end, best }));
            }
        }

        // Unioning nodes every crossing on a 0.0001-unit grid. The polygonizer needs noded lines
        // to find closed cells.
        var noded = UnaryUnionNG.Union(Gf.BuildGeometry(all), new PrecisionModel(1e4));
        var pol = new Polygonizer();
        pol.Add(noded);
        // Faces of 1e-6 or less are noding slivers and are dropped.
        return pol.GetPolygons().OfType<Polygon>().Where(p => p.Area > 1e-6).ToList();
    }

    /// <summary>
    /// A HOMEPASS's share of its lot: kept whole when no corner lies farther
    /// than <c>Reach</c> from the text, or up to three times <c>Reach</c> when
    /// the share is not a long strip; otherwise cut to a circle of
    /// <c>Reach</c> around the text.
    /// </summary>
    private static Geometry Claim(PointText site, Geometry share, FatAreaOptions o)
    {
        // An empty share gives 0, so it is returned whole.
        var farthest = share.Coordinates
            .Select(c => Planar.Distance(site.Point, new XY(c.X, c.Y)))
            .DefaultIfEmpty(0.0)
            .Max();
        if (farthest <= o.Reach)
        {
            return share;
        }

        if (farthest <= 3.0 * o.Reach && !IsStrip(share))
        {
            return share;
        }

        // This is a circle of 16 segments per quadrant around the text. The result can be empty or
        // made of several parts.
        return share.Intersection(Point(site.Point).Buffer(o.Reach, 16));
    }

    /// <summary>
    /// True when the smallest rectangle around the geometry is more than three
    /// times as long as it is wide (or there is no such rectangle).
    /// </summary>
    private static bool IsStrip(Geometry g)
    {
        if (!(NetTopologySuite.Algorithm.MinimumDiameter.GetMinimumRectangle(g) is Polygon rect))
        {
            // A geometry with no rectangle counts as a strip, so it is cut to the circle.
            return true;
        }

        var c = rect.ExteriorRing.Coordinates;
        var first = c[0].Distance(c[1]);
        var second = c[1].Distance(c[2]);
        // For example, sides of 10 and 31 count as a strip, while 10 and 30 do not.
        return Math.Max(first, second) > 3.0 * Math.Min(first, second);
    }

    /// <summary>
    /// A lot shared between the HOMEPASS texts in it: each text gets the part
    /// of the lot nearer to it than to any other text. Texts at the same spot
    /// get the same part; a single spot gets the whole lot.
    /// </summary>
    private static IEnumerable<(PointText Hp, Geometry Share)> SplitByNearest(Polygon cell, List<PointText> hps)
    {
        var sites = new List<PointText>();
        foreach (var h in hps)
        {
            // Texts within 1e-6 of an existing site share that site, since Voronoi needs distinct
            // sites.
            if (!sites.Any(d => Planar.Distance(d.Point, h.Point) < 1e-6))
            {
                sites.Add(h);
            }
        }

        if (sites.Count == 1)
        {
            foreach (var h in hps)
            {
                yield return (h, cell);
            }
        }
        else
        {
            var builder = new NetTopologySuite.Triangulate.VoronoiDiagramBuilder();
            builder.SetSites(sites.Select(d => new Coordinate(d.Point.X, d.Point.Y)).ToList());
            var frame = new Envelope(cell.EnvelopeInternal);
            // The frame is widened by 10 so the Voronoi cells cover the whole lot before clipping.
            frame.ExpandBy(10.0);
            builder.ClipEnvelope = frame;
            foreach (var region in builder.GetDiagram(Gf).Geometries)
            {
                // The builder tags each cell with its site coordinate, which is matched back to
                // the texts here.
                if (!(region.UserData is Coordinate site))
                {
                    continue;
                }

                var share = region.Intersection(cell);
                // Every text at this site gets the same share.
                foreach (var h in hps.Where(h => Math.Abs(h.Point.X - site.X) < 1e-6 && Math.Abs(h.Point.Y - site.Y) < 1e-6))
                {
                    yield return (h, share);
                }
            }
        }
    }

    // ---- shape ---------------------------------------------------------

    /// <summary>
    /// A FAT's polygon: its lots closed over gaps of the bridge width (tried
    /// at <c>Bridge</c>, then in steps of <c>Bridge</c> up to
    /// <c>MaxBridge</c>), the blockers cut away and the result shrunk by
    /// <c>Inset</c>. When that still leaves more than one piece, the pieces
    /// are joined (<see cref="Join"/>). OnePiece tells whether the result is
    /// one polygon.
    /// </summary>
    private static (List<Polygon> Parts, bool OnePiece, List<Polygon> Joined) Shape(Geometry own, Geometry blockers, FatAreaOptions o)
    {
        var bridge = o.Bridge;
        List<Polygon> parts;
        while (true)
        {
            // Buffering out and then in by bridge closes gaps up to about twice the bridge width.
            // The union with own keeps the original lots intact.
            var merged = Gf.CreateMultiPolygon(Polygons(BufferOp.Buffer(BufferOp.Buffer(own, bridge, Mitre), -bridge, Mitre).Union(own)).ToArray());
            // Blockers are cut away before the inward Inset buffer, so each piece ends up at least
            // Inset from them. Pieces of 0.5 m2 or less are dropped.
            parts = Polygons(BufferOp.Buffer(blockers.IsEmpty ? merged : merged.Difference(blockers), -o.Inset, Mitre)).Where(p => p.Area > 0.5).ToList();
            if (parts.Count <= 1)
            {
                // Zero pieces also count as one piece. The caller reports that there is no room.
                return (parts, true, parts);
            }

            // The 1e-9 absorbs rounding from repeated adding. For example, Bridge 2 and MaxBridge
            // 6 try 2, 4 and 6.
            if (bridge + 1e-9 >= o.MaxBridge)
            {
                break;
            }

            bridge += o.Bridge;
        }

        var joined = Join(parts, blockers, o);
        return (parts, joined.Count == 1, joined);
    }

    /// <summary>
    /// The pieces joined by a concave hull whose edges reach 1.5, 3 and 6
    /// times the largest gap between them (at least twice <c>Bridge</c>), the
    /// blockers grown by <c>Inset</c> cut away; the first try that leaves one
    /// piece (bar crumbs under 2 m2) wins. Otherwise strips join them when
    /// <c>StripLength</c> is set, else the pieces come back as they are.
    /// </summary>
    private static List<Polygon> Join(List<Polygon> parts, Geometry blockers, FatAreaOptions o)
    {
        // Blockers are grown by Inset, so joins keep the same distance from them as the pieces do.
        var clear = blockers.IsEmpty ? blockers : BufferOp.Buffer(blockers, o.Inset, Mitre);
        var all = Gf.CreateMultiPolygon(parts.ToArray());
        var gap = Gap(parts);
        foreach (var reach in new[] { 1.5, 3.0, 6.0 })
        {
            // For example, a gap of 10 tries edge lengths 15, 30 and 60. Each is at least twice
            // Bridge.
            var chain = ConcaveHull(all, Math.Max(gap * reach, 2.0 * o.Bridge));
            var one = Polygons(clear.IsEmpty ? chain : chain.Difference(clear)).Where(p => p.Area > 0.5).OrderByDescending(p => p.Area).ToList();
            // Pieces of 0.5 m2 or less are already dropped. Extra pieces under 2 m2 count as
            // crumbs and are discarded.
            if (one.Count == 1 || (one.Count > 1 && one.Skip(1).All(r => r.Area < 2.0)))
            {
                return new List<Polygon> { one[0] };
            }
        }

        if (o.StripLength > 0)
        {
            var strips = Strips(parts, clear, o);
            if (strips is not null)
            {
                return new List<Polygon> { strips };
            }
        }

        return parts;
    }

    /// <summary>
    /// The pieces joined nearest-first by straight strips <c>StripWidth</c>
    /// wide, the cutter taken away. Null when a gap is longer than
    /// <c>StripLength</c> or the cut leaves more than one piece (bar crumbs
    /// under 2 m2).
    /// </summary>
    private static Polygon? Strips(List<Polygon> parts, Geometry cutter, FatAreaOptions o)
    {
        var done = new List<Geometry>(parts);
        // Pieces are joined starting from piece 0, each time by the shortest link from any piece
        // already reached.
        var reached = new HashSet<int> { 0 };
        while (reached.Count < parts.Count)
        {
            var best = double.MaxValue;
            int from = -1, to = -1;
            foreach (var about in reached)
            {
                for (var i = 0; i < parts.Count; i++)
                {
                    if (reached.Contains(i))
                    {
                        continue;
                    }

                    var d = parts[about].Distance(parts[i]);
                    if (d < best)
                    {
                        best = d;
                        from = about;
                        to = i;
                    }
                }
            }

            // A single link longer than StripLength fails the whole join.
            if (best > o.StripLength)
            {
                return null;
            }

            var nearest = DistanceOp.NearestPoints(parts[from], parts[to]);
            var line = Gf.CreateLineString(nearest);
            done.Add(line.Length < 1e-6
                // The pieces touch: a round patch of the strip width there
                // instead of a zero-length strip.
                ? Gf.CreatePoint(nearest[0]).Buffer(o.StripWidth / 2.0, 4)
                : BufferOp.Buffer(line, o.StripWidth / 2.0, new BufferParameters
                {
                    // Square ends, so the strip reaches into both pieces.
                    EndCapStyle = NetTopologySuite.Operation.Buffer.EndCapStyle.Square,
                    JoinStyle = NetTopologySuite.Operation.Buffer.JoinStyle.Mitre,
                }));
            // Every piece gets reached, because the next loop always finds the nearest unreached
            // piece.
            reached.Add(to);
        }

        var shape = UnaryUnionOp.Union(done);
        if (!cutter.IsEmpty)
        {
            shape = shape.Difference(cutter);
        }

        var ranked = Polygons(shape).Where(p => p.Area > 0.5).OrderByDescending(p => p.Area).ToList();
        // The largest piece is returned if the others are all crumbs under 2 m2. Otherwise the
        // result is null.
        return ranked.Count == 1 || (ranked.Count > 1 && ranked.Skip(1).All(r => r.Area < 2.0)) ? ranked[0] : null;
    }

    /// <summary>
    /// The longest link of the nearest-first chain through the pieces, each
    /// piece joined to the nearest one already reached.
    /// </summary>
    private static double Gap(List<Polygon> parts)
    {
        // This is the same nearest-first chain as Strips. It gives 0 for zero or one piece.
        var reached = new HashSet<int> { 0 };
        var longest = 0.0;
        while (reached.Count < parts.Count)
        {
            var best = double.MaxValue;
            var to = -1;
            foreach (var about in reached)
            {
                for (var i = 0; i < parts.Count; i++)
                {
                    if (reached.Contains(i))
                    {
                        continue;
                    }

                    var d = parts[about].Distance(parts[i]);
                    if (d < best)
                    {
                        best = d;
                        to = i;
                    }
                }
            }

            reached.Add(to);
            // The gap is the longest single link, not the total of the links. For example, links
            // of 3, 8 and 5 give 8.
            longest = Math.Max(longest, best);
        }

        return longest;
    }

    private static Geometry OpenLand(PointText t, STRtree<Polygon> lots, IReadOnlyList<PointText> texts, FatAreaOptions o)
    {
        // A small box around the text is always kept, so the text is covered.
        var own = Box(t.Point, Math.Min(o.FallbackBox, o.Inset + 1.0));
        var land = (Geometry)Box(t.Point, o.FallbackBox);
        try
        {
            var lotsNear = lots.Query(land.EnvelopeInternal).Cast<Geometry>().Where(c => c.Intersects(land)).ToList();
            if (lotsNear.Count > 0)
            {
                // Closed lots are removed, so open land never takes ground from a lot.
                land = land.Difference(UnaryUnionOp.Union(lotsNear));
            }

            // Other texts nearby share the land: only this text's Voronoi
            // cell is kept.
            var neighbours = texts.Where(x => !ReferenceEquals(x, t) && Planar.Distance(x.Point, t.Point) < 2.0 * o.FallbackBox * 1.5 && Planar.Distance(x.Point, t.Point) > 1e-6).ToList();
            if (neighbours.Count > 0)
            {
                var builder = new NetTopologySuite.Triangulate.VoronoiDiagramBuilder();
                builder.SetSites(neighbours.Select(x => new Coordinate(x.Point.X, x.Point.Y)).Append(new Coordinate(t.Point.X, t.Point.Y)).ToList());
                var frame = new Envelope(land.EnvelopeInternal);
                frame.ExpandBy(o.FallbackBox);
                builder.ClipEnvelope = frame;
                var cell = builder.GetDiagram(Gf).Geometries.FirstOrDefault(g => g.UserData is Coordinate c && Math.Abs(c.X - t.Point.X) < 1e-6 && Math.Abs(c.Y - t.Point.Y) < 1e-6);
                if (cell is not null)
                {
                    land = land.Intersection(cell);
                }
            }

            // Only the piece holding the text is kept. If none does, the small box alone is
            // returned.
            var piece = Polygons(land).FirstOrDefault(p => p.Covers(Point(t.Point)));
            return piece is null ? own : piece.Union(own);
        }
        catch (Exception)
        {
            // Any overlay or Voronoi error falls back to the small box.
            return own;
        }
    }

    /// <summary>
    /// The polygon without holes: a hole holding another FAT's text is opened
    /// to the outside through a narrow slit, every other hole is filled.
    /// </summary>
    private static Polygon NoHoles(Polygon p, List<PointText> foreign)
    {
        if (p.NumInteriorRings == 0)
        {
            return p;
        }

        Geometry rings = Gf.CreatePolygon((LinearRing)p.ExteriorRing.Copy());
        foreach (var r in p.InteriorRings)
        {
            var hole = Gf.CreatePolygon((LinearRing)r.Copy());
            var prep = PreparedGeometryFactory.Prepare(hole);
            // Only texts that do not belong to this FAT are checked. A hole holding just this
            // FAT's texts is filled.
            if (!foreign.Any(t => hole.EnvelopeInternal.Contains(t.Point.X, t.Point.Y) && prep.Covers(Point(t.Point))))
            {
                // No other text in it: the hole is filled.
                continue;
            }

            // A 0.3 m slit from the hole to the outer ring turns the hole
            // into a notch.
            var nearest = DistanceOp.NearestPoints(r, p.ExteriorRing);
            // A half-width of 0.15 gives the slit its 0.3 m width. Square caps carry it fully
            // through both rings.
            var bridge = BufferOp.Buffer(Gf.CreateLineString(nearest), 0.15, new BufferParameters { EndCapStyle = NetTopologySuite.Operation.Buffer.EndCapStyle.Square });
            rings = rings.Difference(hole).Difference(bridge);
        }

        // The slit can split off slivers: the largest piece is kept.
        return Polygons(rings)
            .OrderByDescending(x => x.Area).First();
    }

    private static Geometry ConcaveHull(Geometry parts, double maxLength)
    {
        try
        {
            // Holes are allowed in the hull, and it is not tight to the polygons.
            return ConcaveHullOfPolygons.ConcaveHullByLength(parts, maxLength, true, false);
        }
        catch (Exception)
        {
            // Retried on a reduced and simplified copy, then the convex hull.
            try
            {
                // Reducing to a grid of 0.001 units and simplifying by 0.05 removes the
                // near-coincident points that can make the hull fail.
                return ConcaveHullOfPolygons.ConcaveHullByLength(TopologyPreservingSimplifier.Simplify(NetTopologySuite.Precision.GeometryPrecisionReducer.Reduce(parts, new PrecisionModel(1000)), 0.05), maxLength, true, false);
            }
            catch (Exception)
            {
                return parts.ConvexHull();
            }
        }
    }

    // ---- small geometry helpers ---------------------------------------

    private static Geometry Union(IList<Geometry> list)
        => list.Count == 0 ? Gf.CreateGeometryCollection() : UnaryUnionOp.Union(list);

    /// <summary>
    /// Every non-empty polygon in a geometry, collections searched recursively.
    /// </summary>
    private static IEnumerable<Polygon> Polygons(Geometry g)
    {
        if (g is Polygon p)
        {
            if (!p.IsEmpty)
            {
                yield return p;
            }

            yield break;
        }

        for (var i = 0; i < g.NumGeometries; i++)
        {
            var part = g.GetGeometryN(i);
            // For a non-collection, GetGeometryN(0) returns the geometry itself, which ends the
            // recursion.
            if (ReferenceEquals(part, g))
            {
                yield break; // not a collection: single geometry type
            }

            foreach (var q in Polygons(part))
            {
                yield return q;
            }
        }
    }

    private static Coordinate[] Dedup(IEnumerable<Coordinate> coords)
    {
        var list = new List<Coordinate>();
        foreach (var c in coords)
        {
            // Points within 1e-9 of the one before are dropped, which keeps segments from having
            // zero length.
            if (list.Count == 0 || list[^1].Distance(c) > 1e-9)
            {
                list.Add(c);
            }
        }

        return list.ToArray();
    }

    private static NetTopologySuite.Geometries.Point Point(XY p) => Gf.CreatePoint(new Coordinate(p.X, p.Y));

    private static Polygon Box(XY p, double half) => Gf.CreatePolygon(new[]
    {
        new Coordinate(p.X - half, p.Y - half), new Coordinate(p.X + half, p.Y - half),
        new Coordinate(p.X + half, p.Y + half), new Coordinate(p.X - half, p.Y + half),
        new Coordinate(p.X - half, p.Y - half),
    });

    private static Polygon Polygon(IReadOnlyList<XY> ring)
    {
        var coords = Dedup(ring.Select(p => new Coordinate(p.X, p.Y))).ToList();
        // An unclosed outline is closed by repeating its first point.
        if (!coords[0].Equals2D(coords[^1]))
        {
            coords.Add(coords[0].Copy());
        }

        // An outline with fewer than three distinct points becomes an empty polygon.
        return coords.Count >= 4 ? Gf.CreatePolygon(coords.ToArray()) : Gf.CreatePolygon();
    }

    /// <summary>
    /// Numbers in warnings get at most one decimal and always use a dot, whatever the culture.
    /// </summary>
    private static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}
