/*
 * Immutable record bundling a Diagram with a table's corner point, width and height.
 */
using JalteRo.Core.Export;

namespace JalteRo.Core.Abd;

public sealed record FdtLayoutSheet(Diagram Diagram, XY TableCorner, double TableWidth, double TableHeight);
