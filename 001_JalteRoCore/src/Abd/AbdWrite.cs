/*
 * Immutable records for drawing primitives: each carries a colour, and PLine adds points, a closed
 * flag, a weight and optional bulges.
 */
using System.Collections.Generic;
using JalteRo.Core.Export;

namespace JalteRo.Core.Abd;

public abstract record Prim(short Color);

public sealed record PLine(
    IReadOnlyList<XY> Points,
    short Color,
    bool Closed = false,
    double Weight = -1,
    IReadOnlyList<double> Bulges = null
) : Prim(Color);
