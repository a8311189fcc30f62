using System.IO;
using System.Net.Http;
using System.Text;
using JalteRo.Geo;
using JalteRo.Settings;

namespace JalteRo.Map;

/// <summary>
/// Map tiles for a pixel window: which tiles, where they lie in the cache, and downloading the
/// missing ones from a source's URL template. The cache is a folder per source, then z/x/y.
/// </summary>
public static class TileService
{
    /// <summary>
    /// Written into a cache folder on its first download. ClearCache deletes only a folder that has it,
    /// so a mistyped cache folder is never emptied.
    /// </summary>
    private const string MarkerFile = "jaltero-tilecache.txt";

    /// <summary>Every tile the window touches, row by row, with its cache path and whether that file can be used.</summary>
    public static List<Tile> PlanTiles(PixelWindow window, TileSource source, MapSettings s)
    {
        var folder = Path.Combine(s.CacheFolder, SafeName(source.Name), window.Zoom.ToString());
        var oldest = DateTime.UtcNow.AddDays(-s.CacheExpiryDays);
        var tiles = new List<Tile>();
        for (var y = window.TileY0; y <= window.TileY1; y++)
            for (var x = window.TileX0; x <= window.TileX1; x++)
            {
                var path = Path.Combine(folder, x.ToString(), y + ".tile");
                // File.GetLastWriteTimeUtc of a missing file is 1601, so it is never fresh.
                tiles.Add(new Tile { X = x, Y = y, Z = window.Zoom, Path = path, Cached = File.GetLastWriteTimeUtc(path) > oldest });
            }
        return tiles;
    }

    /// <summary>
    /// Downloads the tiles into the cache, <see cref="MapSettings.ParallelDownloads"/> at a time. A tile
    /// that fails keeps Cached false and gets its Error; <paramref name="onTile"/> is called after each
    /// tile either way. Cancelling throws OperationCanceledException.
    /// </summary>
    public static async Task DownloadAsync(List<Tile> tiles, TileSource source, MapSettings s, Action onTile, CancellationToken ct)
    {
        Directory.CreateDirectory(s.CacheFolder);
        var marker = Path.Combine(s.CacheFolder, MarkerFile);
        if (!File.Exists(marker)) File.WriteAllText(marker, "JALTERO map tile cache. Clear cache deletes everything in this folder.");

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(s.TimeoutSeconds) };
        var server = 0;
        var options = new ParallelOptions { MaxDegreeOfParallelism = s.ParallelDownloads, CancellationToken = ct };
        await Parallel.ForEachAsync(tiles, options, async (tile, token) =>
        {
            // {s} picks one of the servers 0-3 in turn, spreading the load.
            var url = source.UrlTemplate.Replace("{x}", tile.X.ToString()).Replace("{y}", tile.Y.ToString())
                .Replace("{z}", tile.Z.ToString()).Replace("{s}", (Interlocked.Increment(ref server) % 4).ToString());
            try
            {
                var bytes = await http.GetByteArrayAsync(url, token);
                Directory.CreateDirectory(Path.GetDirectoryName(tile.Path)!);
                // Written beside and then moved, so a half-written file never counts as cached.
                var part = tile.Path + "." + Environment.CurrentManagedThreadId + ".part";
                await File.WriteAllBytesAsync(part, bytes, token);
                File.Move(part, tile.Path, true);
                tile.Cached = true;
                tile.Error = null;
            }
            catch (Exception ex) when (!token.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException or IOException)
            {
                // A TaskCanceledException without a cancel request is the HttpClient timeout.
                tile.Error = ex is TaskCanceledException ? $"timeout after {s.TimeoutSeconds} s" : ex.Message;
            }
            onTile();
        });
    }

    /// <summary>The host part of a URL template, e.g. "mt{s}.google.com", for messages.</summary>
    public static string HostOf(string urlTemplate)
    {
        var start = urlTemplate.IndexOf("://", StringComparison.Ordinal);
        var rest = start < 0 ? urlTemplate : urlTemplate[(start + 3)..];
        var slash = rest.IndexOf('/');
        return slash < 0 ? rest : rest[..slash];
    }

    /// <summary>A name usable as a file or folder name on any system: letters, digits, '-' and '_' kept, the rest '_'.</summary>
    public static string SafeName(string name)
    {
        var sb = new StringBuilder(name.Length);
        foreach (var c in name.Trim()) sb.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
        return sb.Length == 0 ? "_" : sb.ToString();
    }

    /// <summary>Total size of the files in the cache folder; 0 when it doesn't exist.</summary>
    public static long CacheSizeBytes(string folder) =>
        Directory.Exists(folder) ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;

    /// <summary>
    /// Deletes every tile in the cache folder. Returns false, deleting nothing, when the folder
    /// lacks the cache's marker file.
    /// </summary>
    public static bool ClearCache(string folder)
    {
        if (!File.Exists(Path.Combine(folder, MarkerFile))) return false;
        foreach (var dir in Directory.EnumerateDirectories(folder)) Directory.Delete(dir, true);
        foreach (var file in Directory.EnumerateFiles(folder))
            if (Path.GetFileName(file) != MarkerFile) File.Delete(file);
        return true;
    }
}
