using System.Collections.Generic;
using JalteRo.Core.Export;

namespace JalteRo.Core.Abd;

/// <summary>
/// 図面。
/// </summary>
public sealed record Diagram(List<Prim> Items, double Width, double Height);
