using JalteRo.Geo;
using JalteRo.Map;
using JalteRo.Settings;
using SkiaSharp;

namespace JalteRo.Tests.Map;

public sealed class MapImageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jaltero-map-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private MapSettings TempSettings(string sourceUrl) => new()
    {
        CacheFolder = Directory.CreateDirectory(Path.Combine(_dir, "tiles")).FullName,
        Sources = [new TileSource { Name = "Local tiles", UrlTemplate = sourceUrl, MaxZoom = 20 }],
        SelectedSource = "Local tiles",
    };

    [Fact]
    public void PlanTilesCoversTheWindowAndCountsOnlyFreshCacheFilesAsHits()
    {
        var s = TempSettings("http://127.0.0.1:1/tiles/{z}/{x}/{y}.png");
        // Pixels 10..609 across and 20..319 down of tile column 100, row 200: 3 x 2 tiles.
        var window = new PixelWindow(17, 256 * 100 + 10, 256 * 200 + 20, 600, 300);
        var plan = TileService.PlanTiles(window, s.ActiveSource, s);
        Assert.Equal([(100, 200), (101, 200), (102, 200), (100, 201), (101, 201), (102, 201)], plan.Select(t => (t.X, t.Y)));
        Assert.DoesNotContain(plan, t => t.Cached);

        // One tile downloaded just now, one 100 days ago: only the first is within the 90-day expiry.
        foreach (var t in plan.Take(2)) { Directory.CreateDirectory(Path.GetDirectoryName(t.Path)!); File.WriteAllText(t.Path, "tile"); }
        File.SetLastWriteTimeUtc(plan[1].Path, DateTime.UtcNow.AddDays(-100));
        var again = TileService.PlanTiles(window, s.ActiveSource, s);
        Assert.Equal([true, false, false, false, false, false], again.Select(t => t.Cached));
    }

    [Fact]
    public async Task TilesFromTheStandInAreCachedStitchedAndCroppedToTheWindow()
    {
        var s = TempSettings(LocalServices.Url + "/tiles/{z}/{x}/{y}.png");
        s.Format = OutputFormat.Png;
        // 400 x 300 px starting inside tile (104420, 67712): it touches 2 x 2 tiles.
        var window = new PixelWindow(17, 256L * 104420 + 100, 256L * 67712 + 50, 400, 300);
        var plan = TileService.PlanTiles(window, s.ActiveSource, s);
        var done = 0;
        await TileService.DownloadAsync(plan, s.ActiveSource, s, () => Interlocked.Increment(ref done), CancellationToken.None);
        Assert.Equal(4, done);
        Assert.All(plan, t => Assert.True(t.Cached, t.Error));
        Assert.All(TileService.PlanTiles(window, s.ActiveSource, s), t => Assert.True(t.Cached));   // a second run uses the cache
        Assert.True(TileService.CacheSizeBytes(s.CacheFolder) > 0);

        // The bottom-right tile missing: its part of the image is grey.
        plan[3].Cached = false;
        var path = Path.Combine(_dir, "maps", "map.png");
        ImageBuilder.BuildAndSave(window, plan, s, path);
        using var image = SKBitmap.Decode(path);
        Assert.Equal((400, 300), (image.Width, image.Height));
        Assert.Equal(new SKColor(0xC0, 0xC0, 0xC0), image.GetPixel(399, 299));
        Assert.NotEqual(new SKColor(0xC0, 0xC0, 0xC0), image.GetPixel(5, 5));

        // Clear cache empties a tile cache, and leaves a folder without the cache's marker file alone.
        Assert.True(TileService.ClearCache(s.CacheFolder));
        Assert.Empty(Directory.GetDirectories(s.CacheFolder));
        Assert.False(TileService.ClearCache(Path.GetDirectoryName(path)!));
        Assert.True(File.Exists(path));
    }
}
