namespace JalteRo.Settings;

/// <summary>
/// Where an exported image lands.
/// </summary>
public enum OutputLocation
{
    PluginFolder,
    NextToDrawing,
    CustomFolder
}

/// <summary>
/// Output image format.
/// </summary>
public enum OutputFormat
{
    Jpeg,
    Png
}

/// <summary>
/// How the overview render is sized: a fixed zoom or sized automatically to the route.
/// </summary>
public enum ZoomMode
{
    /// <summary>
    /// Fixed ignores the route's extent, while Auto sizes the render to fit it.
    /// </summary>
    Fixed,
    Auto
}
