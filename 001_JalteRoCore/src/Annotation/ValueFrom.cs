namespace JalteRo.Core.Annotation;

/// <summary>
/// Where a FAT's distance or power value came from. Saved by name with the values.
/// </summary>
public enum ValueFrom { None, Typed, Drawing, Sor, Pdf, Sheet }
