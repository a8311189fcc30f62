/*
 * Computes sheet-layout geometry from in-memory data, without file I/O. RoutePoints samples cable
 * polylines into evenly spaced points and orders them by the FDT number, network and distance that
 * SfRoute.Order assigns. Tiles walks those points in that order and grows one fixed-size tile
 * until the next point no longer fits, then starts another, so each tile covers a consecutive run
 * of points. CopyOffset separately finds the most common shift at which polylines recur as
 * translated copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;

namespace JalteRo.Core.Summary;

/// <summary>sf.Windows.dwg 대조표 산출을 재현한 <b>순수 기하 함수</b> — DXF/DWG I/O 없음, 결정적.
/// 경로, 배치, 사본 이동량 계산에 필요한 값은 데이터 인자로 받는다.</summary>
public static class SfSheets
{
    /// <summary>
    /// Axis-aligned rectangle whose X, Y are its lower-left corner; Right and Top are the opposite
    /// edges.
    /// </summary>
    public readonly record struct Tile(double X, double Y, double Width, double Height)
    {
        public XY Center => new(X + Width / 2.0, Y + Height / 2.0);
        public double Right => X + Width;
        public double Top => Y + Height;
    }

    /// <summary>케이블 폴리라인의 각 선분을 step 간격으로 표본화하고, <c>SfRoute.Order</c>가 매긴
    /// FDT 번호·망·거리 순으로 표본을 정렬한다.</summary>
    /// <param name="cables">원본 케이블의 폴리라인 정점열.</param>
    /// <param name="fdts">FDT 원점 좌표와 번호 목록.</param>
    public static List<XY> RoutePoints(
        IReadOnlyList<PolylineData> cables,
        IReadOnlyList<(XY Origin, int FdtNumber)> fdts,
        IReadOnlyList<(XY Origin, int JcNumber)>? jcs = null,
        double step = 5.0)
    {
        var sampled = new List<XY>();
        foreach (var c in cables.Where(c => c.Vertices.Count > 1))
        {
            for (var si = 0; si + 1 < c.Vertices.Count; si++)
            {
                var p = c.Vertices[si];
                var q = c.Vertices[si + 1];
                // Every segment gets at least one sample; a 12-unit segment with step 5 gives
                // ceil(2.4)=3 samples at fractions 0, 1/3 and 2/3.
                var steps = Math.Max(1, (int)Math.Ceiling(Planar.Distance(p, q) / step));
                for (var k = 0; k < steps; k++)
                    sampled.Add(new XY(p.X + (q.X - p.X) * k / steps, p.Y + (q.Y - p.Y) * k / steps));
                // Each segment leaves out its end point, because that point is the next segment's
                // start; only the polyline's final vertex is added here, so no point appears
                // twice.
                if (si + 2 == c.Vertices.Count)
                    sampled.Add(q);
            }
        }
        // spots is read by the same index as sampled, so it must hold one entry per sample.
        var spots = SfRoute.Order(cables, fdts, sampled, jcs);
        // LINQ ordering is stable, so samples with equal keys keep their sampling order.
        return sampled.Select((p, i) => (p, s: spots[i]))
            .OrderBy(x => x.s is null) // FDT 밖 표본은 경로 뒤에 원순서로 남긴다.
            .ThenBy(x => x.s?.FdtNumber)
            .ThenBy(x => x.s?.Network)
            .ThenBy(x => x.s?.Distance)
            .Select(x => x.p)
            .ToList();
    }

    /// <summary>경로 정점을 순서대로 덮는 고정 크기 타일을 배치한다. 각 타일은 여백 안에 정점을 담고,
    /// 타일 좌하단의 cornerWidth×cornerHeight 영역(도면제목부)에는 정점이 들지 않도록 격자 탐색으로 위치를 정한다.</summary>
    public static List<Tile> Tiles(
        IReadOnlyList<XY> points,
        double width,
        double height,
        double margin,
        double cornerWidth = 0,
        double cornerHeight = 0)
    {
        var tiles = new List<Tile>();
        // If there is no room inside the margins, no point could ever be placed, so the list stays
        // empty.
        if (width <= 2 * margin || height <= 2 * margin) return tiles;

        var current = new List<XY>();
        Tile? best = null;
        foreach (var p in points)
        {
            if (tiles.Any(t => Contains(t, p))) continue;
            current.Add(p);
            if (Place(current) is { } candidate)
            {
                best = candidate;
                continue;
            }

            // The new point broke the group, so the last feasible tile is committed and a new
            // group starts with this point; if even that single point cannot be placed, a tile
            // centred on it is used.
            current.RemoveAt(current.Count - 1);
            if (best is { } keep) tiles.Add(keep);
            current = [p];
            best = Place(current) ?? new Tile(p.X - width / 2.0, p.Y - height / 2.0, width, height);
        }

        if (current.Count > 0 && best is { } last) tiles.Add(last);
        return tiles;

        // The title block reaches margin beyond cornerWidth×cornerHeight and is ignored unless
        // both sizes are positive.
        bool InTitle(XY p, double x0, double y0)
            => cornerWidth > 0 && cornerHeight > 0
                && p.X < x0 + cornerWidth + margin
                && p.Y < y0 + cornerHeight + margin;

        bool Contains(Tile t, XY p)
            => p.X >= t.X + margin
                && p.X <= t.Right - margin
                && p.Y >= t.Y + margin
                && p.Y <= t.Top - margin
                && !InTitle(p, t.X, t.Y);

        Tile? Place(List<XY> s)
        {
            var minX = s.Min(p => p.X);
            var maxX = s.Max(p => p.X);
            var minY = s.Min(p => p.Y);
            var maxY = s.Max(p => p.Y);
            // Any x0 in [lx, hx] keeps every point at least margin from both sides; for example,
            // width 100, margin 5 and points spanning x 10..30 give lx=-65 and hx=5.
            var lx = maxX - width + margin;
            var hx = minX - margin;
            var ly = maxY - height + margin;
            var hy = minY - margin;
            if (lx > hx + 1e-9 || ly > hy + 1e-9) return null;
            var tx = (lx + hx) / 2.0;
            var ty = (ly + hy) / 2.0;
            Tile? result = null;
            var distance = double.MaxValue;
            // Tries a 9×9 grid of corners and keeps the one nearest the range centre (Manhattan
            // distance) that also keeps every point out of the title block; ties keep the first
            // corner found, and the result is null if every corner hits the title block.
            for (var ix = 0; ix <= 8; ix++)
                for (var iy = 0; iy <= 8; iy++)
                {
                    var x0 = lx + (hx - lx) * ix / 8.0;
                    var y0 = ly + (hy - ly) * iy / 8.0;
                    var score = Math.Abs(x0 - tx) + Math.Abs(y0 - ty);
                    if (score >= distance || s.Any(p => InTitle(p, x0, y0))) continue;
                    result = new Tile(x0, y0, width, height);
                    distance = score;
                }

            return result;
        }
    }

    /// <summary>master 폴리라인과 정점 수가 같고 모든 정점이 같은 이동량(tolerance 이내)만큼 옮겨진 사본을 찾아,
    /// 가장 많이 나온 이동량을 돌려준다. 이동량이 1 미만인 사본은 무시한다.</summary>
    public static XY? CopyOffset(
        IReadOnlyList<PolylineData> master,
        IReadOnlyList<PolylineData> all,
        double tolerance = 0.05)
    {
        var votes = new Dictionary<(long X, long Y), (XY Offset, int Votes)>();
        foreach (var m in master.Where(c => c.Vertices.Count > 1))
            foreach (var c in all.Where(c => c.Vertices.Count == m.Vertices.Count && c.Handle != m.Handle))
            {
                // The offset is taken from the first vertex, and every other vertex must match it
                // within tolerance.
                var offset = new XY(c.Vertices[0].X - m.Vertices[0].X, c.Vertices[0].Y - m.Vertices[0].Y);
                if (Math.Abs(offset.X) + Math.Abs(offset.Y) < 1.0) continue;
                var same = true;
                for (var i = 1; same && i < m.Vertices.Count; i++)
                    same = Math.Abs(c.Vertices[i].X - m.Vertices[i].X - offset.X) < tolerance
                        && Math.Abs(c.Vertices[i].Y - m.Vertices[i].Y - offset.Y) < tolerance;
                if (!same) continue;
                // Offsets are grouped at 0.1-unit resolution, so (12.34, -5.06) becomes key (123,
                // -51); each key keeps the first exact offset seen and counts its matches.
                var key = ((long)Math.Round(offset.X * 10.0), (long)Math.Round(offset.Y * 10.0));
                votes[key] = (votes.TryGetValue(key, out var v) ? v.Offset : offset, (votes.TryGetValue(key, out v) ? v.Votes : 0) + 1);
            }
        return votes.Count == 0 ? null : votes.Values.OrderByDescending(v => v.Votes).First().Offset;
    }
}
