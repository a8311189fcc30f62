using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteRo.Core.Summary;

/// <summary>
/// Turns a KOP into its A3 sheet picture: polylines and solid boxes that lie on the sheet or within
/// its margin.
/// </summary>
public sealed class KopPreview
{
    public const double SheetWidth = 420;
    public const double SheetHeight = 297;
    private const double Margin = 15;

    /// <summary>
    /// A point counts as on the sheet when it lies within the 15-unit margin around 0..420 by
    /// 0..297, so slightly overhanging geometry is kept.
    /// </summary>
    private static bool OnSheet(double x, double y) =>
        x >= -Margin && x <= SheetWidth + Margin && y >= -Margin && y <= SheetHeight + Margin;

    public void AddLine(IReadOnlyList<(double X, double Y)> points)
    {
        // A polyline is dropped whole, never clipped, if any point falls off the sheet; fewer than
        // two points draw nothing.
        if (points.Count < 2 || points.Any(p => !OnSheet(p.X, p.Y) || double.IsNaN(p.X) || double.IsNaN(p.Y)))
        {
            return;
        }

        // Flattened as x0, y0, x1, y1, ..., so a three-point line becomes six numbers.
        var flat = new double[points.Count * 2];
        for (var i = 0; i < points.Count; i++) { flat[2 * i] = points[i].X; flat[2 * i + 1] = points[i].Y; }

        Lines.Add(flat);
    }

    public void AddBox(double minX, double minY, double maxX, double maxY)
    {
        if (!OnSheet(minX, minY) || !OnSheet(maxX, maxY) || maxX < minX || maxY < minY)
        {
            return;
        }

        // A box larger than half the sheet, 420 * 297 / 2 = 62370, is skipped.
        var area = (maxX - minX) * (maxY - minY);
        if (area > SheetArea)
        {
            return;
        }

        // Flat boxes are raised to 0.8 high so a zero-height bar still shows; only maxY moves.
        if (maxY - minY < MinHeight)
        {
            maxY = minY + MinHeight;
        }

        Boxes.Add(new[] { minX, minY, maxX, maxY });
    }

    private const double MinHeight = 0.8;
    private const double SheetArea = SheetWidth * SheetHeight / 2;

    public bool IsEmpty => Lines.Count == 0 && Boxes.Count == 0;

    /// <summary>An arc as a polyline, with the segment count scaled to its length.</summary>
    public static List<(double X, double Y)> Arc(double cx, double cy, double r, double start, double end, int maxSegments = 24)
    {
        // Brings end to at least start, so an arc from 350 degrees to 10 degrees runs through
        // zero.
        while (end < start)
        {
            end += Math.PI * 2;
        }

        // Segments scale with the swept share of a full turn: a half turn at 24 gives 12; never
        // fewer than 2.
        var segments = Math.Max(2, (int)Math.Ceiling(maxSegments * (end - start) / (Math.PI * 2)));
        var pts = new List<(double X, double Y)>(segments + 1);
        for (var i = 0; i <= segments; i++)
        {
            var a = start + (end - start) * i / segments;
            pts.Add((cx + r * Math.Cos(a), cy + r * Math.Sin(a)));
        }

        return pts;
    }

    /// <summary>Polylines as flat [x y ...] arrays.</summary>
    public List<double[]> Lines { get; } = [];

    /// <summary>Solid areas as [minX, minY, maxX, maxY] quads.</summary>
    public List<double[]> Boxes { get; } = [];
}
