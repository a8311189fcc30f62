namespace JalteRo.Core.Ids;

/// <summary>
/// How a drawing's ids are built: dotted standard ids (VRZ.001.018) or MTI ids
/// (MTI-ABC-D021-S2-A03).
/// </summary>
public enum IdScheme { Std, Mti }

/// <summary>The kind of an MTI pole id, from its segments.</summary>
public enum MtiPoleKind { None, Distribution, Feeder }
