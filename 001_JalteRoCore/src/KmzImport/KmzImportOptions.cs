using System.Collections.Generic;

namespace JalteRo.Core.KmzImport;

/// <summary>
/// The choices KMZIMPORT asks for, with their defaults.
/// </summary>
public sealed class KmzImportOptions
{
    public bool Advanced { get; set; }

    /// <summary>
    /// Set once the defaults have been filled in, so they are not applied again.
    /// </summary>
    public bool Initialized { get; set; }

    /// <summary>
    /// Sizes are in drawing units; TextBelowBlock is the gap between a block and its label.
    /// </summary>
    public double TextHeight { get; set; } = 1.0;
    public string TextStyle { get; set; } = "";
    public double BlockScale { get; set; } = 1.0;
    public double TextBelowBlock { get; set; } = 2.5;

    public bool NumberNn { get; set; } = true;
    /// <summary>Placeholder words for blank substructures, comma-separated.</summary>
    public string NnWords { get; set; } = "NN, N/N, N.N";
    /// <summary>True: continue after the family's highest NN number.</summary>
    public bool NnAfterHighest { get; set; } = true;

    /// <summary>
    /// Uses ExistingIndex to leave out labels and shapes already at the same place.
    /// </summary>
    public bool SkipExisting { get; set; } = true;
    public bool ZoomToResult { get; set; } = true;

    /// <summary>"All" by default.</summary>
    public string Area { get; set; } = "All";

    /// <summary>The folder the KMZ was last read from.</summary>
    public string LastFolder { get; set; } = "";

    /// <summary>The remembered layer list.</summary>
    public List<ImportMapping> Mappings { get; set; } = new();
}

/// <summary>
/// One row from the layer list. On, Draw, Block and Layer may be left unset;
/// Kind, Folder and Geometry default to "".
/// </summary>
public sealed class ImportMappingEntry
{
    /// <summary>
    /// Null means the row has no setting of its own for that column.
    /// </summary>
    public bool? On { get; set; }
    public string Draw { get; set; }
    public string Block { get; set; }
    public string Layer { get; set; }
    public string Kind { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Geometry { get; set; } = "";
}
