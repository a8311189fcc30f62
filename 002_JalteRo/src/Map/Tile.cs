namespace JalteRo.Map;

/// <summary>One map tile of a plan: its z/x/y, its file in the cache, and whether that file is there.</summary>
public class Tile
{
    public int X { get; init; }
    public int Y { get; init; }
    public int Z { get; init; }

    /// <summary>The tile's file in the cache folder.</summary>
    public string Path { get; init; } = "";

    /// <summary>True when the file is in the cache and not older than the expiry; set again after a download.</summary>
    public bool Cached { get; set; }

    /// <summary>Why the last download failed, or null.</summary>
    public string? Error { get; set; }
}
