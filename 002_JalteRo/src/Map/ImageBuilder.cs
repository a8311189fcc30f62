using System.IO;
using JalteRo.Geo;
using JalteRo.Settings;
using SkiaSharp;

namespace JalteRo.Map;

/// <summary>
/// Stitches the cached tiles of a plan into one image of exactly the pixel window (the tiles'
/// overhang cropped off) and writes it as JPEG or PNG.
/// </summary>
public static class ImageBuilder
{
    /// <summary>Tiles that are missing or can't be read are left this grey.</summary>
    private static readonly SKColor MissingGrey = new(0xC0, 0xC0, 0xC0);

    /// <summary>
    /// Rough size of the written file: about 3 bytes a pixel as PNG for photo-like maps, a quarter of
    /// that as JPEG.
    /// </summary>
    public static long EstimateBytes(PixelWindow window, MapSettings s) =>
        window.Width * window.Height * 3 / (s.Format == OutputFormat.Png ? 1 : 4);

    /// <summary>Stitches, crops and saves; the folder of <paramref name="path"/> is created when missing.</summary>
    public static void BuildAndSave(PixelWindow window, List<Tile> tiles, MapSettings s, string path)
    {
        using var bitmap = new SKBitmap((int)window.Width, (int)window.Height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(MissingGrey);
            foreach (var tile in tiles.Where(t => t.Cached))
            {
                using var image = SKImage.FromEncodedData(tile.Path);
                if (image is null) continue;
                // A tile's place in the window; the canvas clips what lies outside it. A tile served
                // larger (512 px) is scaled to the tile size.
                var left = tile.X * (long)TileMath.TileSize - window.Left;
                var top = tile.Y * (long)TileMath.TileSize - window.Top;
                canvas.DrawImage(image, SKRect.Create(left, top, TileMath.TileSize, TileMath.TileSize), new SKSamplingOptions(SKFilterMode.Linear));
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var data = bitmap.Encode(s.Format == OutputFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, s.JpegQuality);
        using var file = File.Create(path);
        data.SaveTo(file);
    }

    /// <summary>Deletes a file, quietly doing nothing when it can't.</summary>
    public static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
