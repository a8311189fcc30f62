namespace JalteRo.Tools;

/// <summary>A pre ABD value typed in the navigator. Kind: type, fdttype, extnum, len or sling;
/// Key: the line, FDT or written FDT ID; Value: "" removes the override.</summary>
public sealed record PreAbdEdit(string Kind, string Key, string Value);
