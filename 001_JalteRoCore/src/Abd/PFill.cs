using System.Collections.Generic;
using JalteRo.Core.Export;

namespace JalteRo.Core.Abd;

/// <summary>
/// 塗りつつぶし。
/// </summary>
public sealed record PFill(IReadOnlyList<XY> Points, short Color) : Prim(Color);
