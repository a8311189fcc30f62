namespace JalteRo.Core.KmzImport;

/// <summary>
/// The shape of an imported placemark. Saved by name in the import mapping.
/// </summary>
public enum PlacemarkGeometry { Point, Line, Polygon }
