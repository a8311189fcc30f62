/*
 * Assigns each fan-out arrow to the nearest pole within tolerance of one of its ends. Each pole
 * gets one record with its arrows, off-centre snaps, a count of distinct homepass endpoints and
 * whether a FAT sits at the pole. Arrows that reach no pole are merged by location into loose
 * reminders that carry a run count. HomepassCounts gets per-FAT counts from
 * FatAreaBuilder.LinkHomepasses and, when FAT areas are supplied, overwrites them with
 * DsAssembler.HomepassByFat results.
 */
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;

namespace JalteRo.Core.Poles;

/// <summary>每支電桿的扇出歸屬 + 找不到電桿的提醒項。</summary>
public sealed class FatPolePlan
{
    /// <summary>扇出桿側端點落到的電桿 — 一桿一筆。</summary>
    public List<FatPole> Poles { get; } = new();
    /// <summary>找不到電桿的扇出 — 同位置合併成一筆（含支數）。</summary>
    public List<LooseFan> Loose { get; } = new();
}

/// <summary>
/// 依扇出端點把扇出歸到電桿，並統計每桿的住戶數與纖箱有無；
/// 找不到電桿的扇出保留為提醒項。
/// </summary>
public static class FatPolePlanner
{
    /// <summary>
    /// 以扇出哪一端是住戶決定從哪一端找電桿（容差內最近的一支）；
    /// 找不到電桿的扇出依端點合併為 <see cref="FatPolePlan.Loose"/> 提醒項。
    /// </summary>
    public static FatPolePlan Plan(IReadOnlyList<PolePoint> poles, IReadOnlyList<Segment> arrows,
        IReadOnlyList<XY> homepass, IReadOnlyList<XY> fats, double tolerance = 1.0)
    {
        // Strict less-than test against every homepass point, rescanned on each call; PolePointAt
        // applies the same radius and picks the closest match.
        bool IsHomepass(XY p) => homepass.Any(h => Planar.Distance(h, p) < tolerance);
        PolePoint? PolePointAt(XY p) =>
            poles.Where(q => Planar.Distance(q.Point, p) < tolerance)
                 .OrderBy(q => Planar.Distance(q.Point, p)).FirstOrDefault();

        var plan = new FatPolePlan();
        var byPole = new Dictionary<PolePoint, FatPole>();
        var homepassAt = new Dictionary<FatPole, HashSet<XY>>();   // 每桿住戶去重
        var loose = new List<(XY P, int Runs)>();

        foreach (var a in arrows)
        {
            // 兩端都是（或都不是）住戶：先試起點再試終點；只有一端是住戶：只試另一端。
            bool sIsHp = IsHomepass(a.Start), eIsHp = IsHomepass(a.End);
            // For example, a homepass start with a plain end gives !sIsHp = false, so only End is
            // searched.
            var candidates = sIsHp == eIsHp
                ? new[] { true, false }                       // 兩端同性：先試 s
                : new[] { !sIsHp };                           // 一端住戶：只試另一端
            PolePoint? pole = null; bool poleAtStart = true;
            foreach (var tryStart in candidates)
            {
                pole = PolePointAt(tryStart ? a.Start : a.End);
                poleAtStart = tryStart;
                if (pole != null) break;
            }
            // The reminder is placed at the only end tried, or at Start when both ends were tried.
            if (pole == null) { var p = candidates.Length == 1 ? (candidates[0] ? a.Start : a.End) : a.Start;
                var ex = loose.FindIndex(l => Planar.Distance(l.P, p) < tolerance);
                // Merges into the first existing reminder within tolerance; tuples are values, so
                // the entry is replaced by index to bump the count.
                if (ex < 0) loose.Add((p, 1)); else loose[ex] = (loose[ex].P, loose[ex].Runs + 1);
                continue;
            }
            // The first arrow reaching a pole creates its record, so HasFat is computed once per
            // pole.
            if (!byPole.TryGetValue(pole, out var fp))
            {
                byPole[pole] = fp = new FatPole(pole)
                {
                    HasFat = fats.Any(f => Planar.Distance(f, pole.Point) < tolerance)
                };
                homepassAt[fp] = new HashSet<XY>();
                plan.Poles.Add(fp);
            }
            fp.Arrows.Add(a);
            // 桿側端點沒落在桿心 → 記一筆吸附
            if (Planar.Distance(poleAtStart ? a.Start : a.End, pole.Point) > 0.001)
                fp.Snaps.Add(new ArrowSnap(a, poleAtStart));
            // The far end counts as the homepass, and the set drops repeated points, so two arrows
            // to the same house count once.
            homepassAt[fp].Add(poleAtStart ? a.End : a.Start);
        }
        // Counts are assigned only after every arrow has been placed.
        foreach (var fp in plan.Poles) fp.Homepasses = homepassAt[fp].Count;
        plan.Loose.AddRange(loose.Select(l => new LooseFan(l.P, l.Runs)));
        return plan;
    }

    /// <summary>每個纖箱圖塊 → 配線指向它的住戶數（= 箱子包多少住戶）。</summary>
    public static Dictionary<FatBlock, int> HomepassCounts(
        IReadOnlyList<FatBlock> fats, IReadOnlyList<PointText> texts, IReadOnlyList<Segment> arrows,
        IReadOnlyList<PolylineData>? fatAreas = null, double tolerance = 1.0)
    {
        var byFat = new Dictionary<FatBlock, List<PointText>>();
        // The no-op callback discards per-link reports; only the filled byFat map is used.
        FatArea.FatAreaBuilder.LinkHomepasses(fats, texts, arrows, tolerance, byFat, (_, _) => { });
        var counts = byFat.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
        // 有纖箱範圍時，以範圍歸屬的住戶數覆寫
        if (fatAreas is { Count: > 0 })
        {
            var d = new DrawingData();
            d.Fats.AddRange(fats);
            d.HomepassTexts.AddRange(texts);
            d.Arrows.AddRange(arrows);
            d.FatAreas.AddRange(fatAreas);
            // Only FAT blocks returned here are overwritten; others keep their link-based count.
            foreach (var (f, ts) in DsAssembler.HomepassByFat(d))
                counts[f] = ts.Count;
        }
        return counts;
    }
}
