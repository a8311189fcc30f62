// Stand-in for the map tile servers (the URL templates of MapSettings' sources, e.g. Google or Esri imagery):
// GET /tiles/{z}/{x}/{y}.png answers a plain 256x256 PNG computed from z/x/y - a colour taken from x and y,
// a frame, and the text "z/x/y" - so a stitched map shows which tile lies where.
using SkiaSharp;

namespace JalteRo.Services;

public static class Tiles
{
    public static void Map(WebApplication app) =>
        app.MapGet("/tiles/{z:int}/{x:int}/{y:int}.png", (int z, int x, int y) => Results.File(Render(z, x, y), "image/png"));

    private static byte[] Render(int z, int x, int y)
    {
        using var bitmap = new SKBitmap(256, 256);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColor.FromHsl((x * 47 + y * 101) % 360, 60, 70));
            using var frame = new SKPaint { Color = SKColors.DimGray, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
            canvas.DrawRect(1, 1, 254, 254, frame);
            using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            using var font = new SKFont(SKTypeface.Default, 22);
            canvas.DrawText($"{z}/{x}/{y}", 128, 136, SKTextAlign.Center, font, ink);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
