using Autodesk.AutoCAD.Geometry;

namespace JalteRo.Geo;

/// <summary>
/// Slippy-map tile math, EPSG:3857. World is 20037508.342789 m either side of the origin;
/// zoom z has 2^z × 2^z tiles of 256 px. Origin is top-left, y down.
/// </summary>
public static class TileMath
{
    public const int TileSize = 256;
    /// <summary>
    /// π × 6378137, half the spherical equator.
    /// </summary>
    private const double HalfWorld = 20037508.342789244;

    /// <summary>
    /// z=0 gives 256 px, z=3 gives 2048 px.
    /// </summary>
    public static double WorldPixels(int z) => TileSize * Math.Pow(2, z);

    /// <summary>Mercator metres → global pixel coordinate at zoom z (y down).</summary>
    public static Point2d MercatorToPixel(Point2d merc, int z)
    {
        // x −HalfWorld→0 and +HalfWorld→world. y is flipped so the north edge is pixel 0. At z=1
        // the Mercator origin is (256, 256).
        var world = WorldPixels(z);
        return new Point2d(
            (merc.X + HalfWorld) / (2 * HalfWorld) * world,
            (HalfWorld - merc.Y) / (2 * HalfWorld) * world);
    }

    public static Point2d PixelToMercator(Point2d px, int z)
    {
        var world = WorldPixels(z);
        return new Point2d(
            px.X / world * 2 * HalfWorld - HalfWorld,
            HalfWorld - px.Y / world * 2 * HalfWorld);
    }

    /// <summary>
    /// Ground resolution in metres per pixel at latitude.
    /// </summary>
    public static double MetersPerPixel(double latitude, int z) =>
        2 * HalfWorld / WorldPixels(z) * Math.Cos(latitude * Math.PI / 180);

    /// <summary>
    /// Pixel window covering a Mercator bbox, expanded by <paramref name="margin"/> px on every
    /// side and clamped to the world. Width/Height are in pixels at the given zoom.
    /// </summary>
    public static PixelWindow Window(Point2d mercMin, Point2d mercMax, int z, int margin)
    {
        // mercMin is south-west: lower y. Top-left pixel is mercMax.
        var tl = MercatorToPixel(new Point2d(mercMin.X, mercMax.Y), z);
        var br = MercatorToPixel(new Point2d(mercMax.X, mercMin.Y), z);
        var world = (long)WorldPixels(z);
        // Floor and Ceiling widen to whole pixels, and the clamps keep the window inside [0,
        // world].
        var left = Math.Max(0, (long)Math.Floor(tl.X) - margin);
        var top = Math.Max(0, (long)Math.Floor(tl.Y) - margin);
        var right = Math.Min(world, (long)Math.Ceiling(br.X) + margin);
        var bottom = Math.Min(world, (long)Math.Ceiling(br.Y) + margin);
        return new PixelWindow(z, left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Smallest zoom whose ground resolution reaches <paramref name="targetMpp"/> (meters per
    /// pixel), clamped to [1, maxZoom], then lowered until the window fits the tile budget.
    /// </summary>
    public static int ChooseAutoZoom(Point2d mercMin, Point2d mercMax, double latitude,
        int maxZoom, double targetMpp, int tileBudget)
    {
        // Starts at 1, so zoom 0 is never chosen.
        var z = 1;
        while (z < maxZoom && MetersPerPixel(latitude, z) > targetMpp) z++;
        while (z > 1 && Window(mercMin, mercMax, z, 16).TileCount > tileBudget) z--;
        return z;
    }
}

/// <summary>A rectangle of pixels at one zoom, in global pixel space.</summary>
public readonly record struct PixelWindow(int Zoom, long Left, long Top, long Width, long Height)
{
    /// <summary>
    /// Tile ranges are inclusive and X1/Y1 use the last pixel. Left 0, Width 512 gives tiles 0..1,
    /// count 2, not 3.
    /// </summary>
    public int TileX0 => (int)(Left / TileMath.TileSize);
    public int TileY0 => (int)(Top / TileMath.TileSize);
    public int TileX1 => (int)((Left + Width - 1) / TileMath.TileSize);
    public int TileY1 => (int)((Top + Height - 1) / TileMath.TileSize);
    public int TileCount => (TileX1 - TileX0 + 1) * (TileY1 - TileY0 + 1);
}
