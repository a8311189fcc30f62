using JalteRo.Core.Export;

namespace JalteRo.Core.Abd;

/// <summary>
/// 円。
/// </summary>
public sealed record PCircle(XY Center, double Radius, short Color, double Weight = -1) : Prim(Color);
