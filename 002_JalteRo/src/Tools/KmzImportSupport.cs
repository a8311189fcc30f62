using System;
using System.Collections.Generic;

namespace JalteRo.Tools;

/// <summary>A parsed KMZ plus the rule table built for it.</summary>
public sealed class LoadedKmz
{
    public string Path { get; init; } = "";
    /// <summary>
    /// No default; stays null unless set when constructed.
    /// </summary>
    public Core.KmzImport.KmlFolder Root { get; init; }
    public List<Core.KmzImport.ImportRule> Rules { get; init; } = new();
}

/// <summary>The drawing's blocks/layers/styles, snapshotted for the rule-build
/// dialogue: plain data + a loader delegate, no AutoCAD handles.</summary>
public sealed class KmzImportContext
{
    public string CoordinateSystem { get; init; } = "";
    public List<string> Blocks { get; init; } = new();
    public List<string> Layers { get; init; } = new();
    public List<string> TextStyles { get; init; } = new();
    public List<string> DrawingLabels { get; init; } = new();
    /// <summary>
    /// The default loader throws, so a context built without setting Load fails when a KMZ load is
    /// attempted.
    /// </summary>
    public Func<string, LoadedKmz> Load { get; init; } = _ => throw new InvalidOperationException();
}
