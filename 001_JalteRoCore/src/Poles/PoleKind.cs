namespace JalteRo.Core.Poles;

/// <summary>A planned pole or one that already stands.</summary>
public enum PoleKind { New, Existing }
