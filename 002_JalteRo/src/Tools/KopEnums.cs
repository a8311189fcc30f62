namespace JalteRo.Tools;

/// <summary>
/// The KOP pole kinds.
/// </summary>
public enum KopKind { BuiltIn, Mine, DrawingOnly }

/// <summary>
/// The two entry points of the Save/Rename name dialog.
/// </summary>
public enum KopNameMode { Save, Rename }

/// <summary>
/// Result of the Save/Rename name dialog.
/// </summary>
public enum KopNameResult { Save, Back, Discard }

/// <summary>
/// Style-mode status on the KOP card styles row.
/// </summary>
public enum KopStyleAction { None, New, Copy, Edit }

/// <summary>
/// Severity of a reported issue.
/// </summary>
public enum Severity { Error, Warning, Info }
