using JalteRo.Core.Geo;

namespace JalteRo.Core.Export;

/// <summary>
/// Distribution (DS) or subfeeder (SF) drawing; DS is the default.
/// </summary>
public enum ExportMode { DS, SF }

public enum WarningKind { Generic, Issue, Warning, HighHp }

/// <summary>
/// Why a drop length could not be measured along the network.
/// </summary>
public enum DropProblem { None, FatOffCable, Unreachable }

/// <summary>
/// Drawing grid coordinates to WGS-84.
/// </summary>
public delegate LonLat GridToLonLat(double x, double y);
