namespace JalteRo.Core.Abd;

/// <summary>Horizontal alignment of a sheet text.</summary>
public enum Align { Left, Center, Right }

/// <summary>The text style a sheet text is drawn in; Plain is the default.</summary>
public enum TextFont { Plain, Title, Core, Label, Mark }
