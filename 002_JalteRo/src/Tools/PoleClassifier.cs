/*
 * Reads model space once, when constructed, and keeps the positions of FDT and FAT blocks and the
 * vertex lists of cable and sling curves. Later changes to the drawing are not seen. LayerFor then
 * picks a pole layer from the profile by testing these lists in priority order: FDT radius, FAT
 * radius, cable vertex turn angle, sling only, then the fallback. The transaction must be open
 * while the constructor runs.
 */
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>
/// The per-pole decision table:
///   near an FDT                                   -> LayerAtFdt
///   near an FAT                                   -> LayerAtFatOrTurn
///   on a cable vertex, angle above StraightAngle  -> LayerStraight
///   on a cable vertex, angle up to StraightAngle  -> LayerAtFatOrTurn
///   on a sling only                               -> LayerStraight
///   anything else                                 -> NewPoleLayer
/// </summary>
public sealed class PoleClassifier
{
    private readonly ToolProfile _p;
    private readonly List<XY> _fdts = [], _fats = [];
    private readonly List<List<XY>> _cables = [], _slings = [];

    public PoleClassifier(Transaction tr, Database db, ToolProfile p)
    {
        _p = p;
        var slingLayers = p.SlingLayerList.ToList();

        // Sorting by descending handle fixes the order in which cables are stored, and so which
        // cable wins under CableAngle's last-wins rule.
        foreach (var id in CadUtil.ModelSpace(tr, db, OpenMode.ForRead).Cast<ObjectId>()
                                  .OrderByDescending(i => i.Handle.Value))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;

            if (ent is BlockReference br)
            {
                var name = CadUtil.EffectiveName(tr, br);
                // An FDT is matched by block name alone, while an FAT must also sit on a layer
                // that matches the FAT wildcard.
                if (name.Equals(p.FdtBlock, StringComparison.OrdinalIgnoreCase))
                    _fdts.Add(CadUtil.XY(br.Position));
                else if (name.Equals(p.FatBlock, StringComparison.OrdinalIgnoreCase)
                         && Wildcard.IsMatch(br.Layer, p.FatLayer))
                    _fats.Add(CadUtil.XY(br.Position));
                continue;
            }

            if (ent is not Curve crv) continue;
            var verts = CadUtil.Vertices(tr, crv);
            if (verts is null) continue;

            // The cable pattern is tested first, so a layer that also matches a sling name counts
            // only as a cable; sling names must match exactly, ignoring case.
            if (Wildcard.IsMatch(crv.Layer, p.CableLayerPattern)) _cables.Add(verts);
            else if (slingLayers.Any(s => s.Equals(crv.Layer, StringComparison.OrdinalIgnoreCase)))
                _slings.Add(verts);
        }
    }

    public string LayerFor(XY pos)
    {
        if (_fdts.Any(f => Planar.Distance(pos, f) <= _p.FdtRadius))
            return _p.LayerAtFdt;
        if (_fats.Any(f => Planar.Distance(pos, f) <= _p.FatRadius))
            return _p.LayerAtFatOrTurn;

        var angle = CableAngle(pos);
        if (angle is { } a)
            return a <= _p.StraightAngle ? _p.LayerAtFatOrTurn : _p.LayerStraight;

        var onSling = _slings.Any(s => NearVertex(pos, s, _p.SlingOnlyRadius));
        // Cables are also tested with SlingOnlyRadius, so a pole near a cable vertex, even one
        // outside CableVertexTolerance, does not count as sling only.
        var onCable = _cables.Any(c => NearVertex(pos, c, _p.SlingOnlyRadius));
        if (onSling && !onCable) return _p.LayerStraight;

        return _p.NewPoleLayer;
    }

    /// <summary>
    /// The angle of the cable at the vertex this pole stands on. When several
    /// cables have a vertex there, the last one read wins.
    /// </summary>
    private double? CableAngle(XY pos)
    {
        double? angle = null;
        foreach (var cable in _cables)
        {
            var idx = ClosestVertex(pos, cable, _p.CableVertexTolerance);
            // A cable with fewer than 3 vertices has no inner vertex to turn at, so it is skipped.
            if (idx is null || cable.Count < 3) continue;
            // Clamps the index to an inner vertex so TurnAngle has a neighbour on each side; with
            // 5 vertices, a pole on vertex 4 uses vertex 3.
            var i = Math.Max(1, Math.Min(idx.Value, cable.Count - 2));
            angle = Planar.TurnAngle(cable, i);
        }
        return angle;
    }

    private static int? ClosestVertex(XY pos, List<XY> v, double tol)
    {
        double best = 1e10;
        int? idx = null;
        for (int i = 0; i < v.Count; i++)
        {
            var d = Planar.Distance(pos, v[i]);
            // The strict comparison keeps the first of two equally close vertices; an empty list
            // leaves idx null.
            if (d < best) { best = d; idx = i; }
        }
        return best <= tol ? idx : null;
    }

    private static bool NearVertex(XY pos, List<XY> v, double tol)
        => ClosestVertex(pos, v, tol) is not null;

    public int FdtCount => _fdts.Count;
    public int FatCount => _fats.Count;
    public int CableCount => _cables.Count;
    public int SlingCount => _slings.Count;
}
