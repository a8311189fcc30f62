using JalteRo.Core.Export;

namespace JalteRo.Core.Abd;

/// <summary>
/// ブロック（図形の部品）。
/// </summary>
public sealed record PBlock(string Name, XY At) : Prim(0);
