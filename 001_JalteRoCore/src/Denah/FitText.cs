/*
 * Immutable positional record holding a centre point, width, height and rotation, compared by
 * value.
 */
using JalteRo.Core.Export;

namespace JalteRo.Core.Denah;

public sealed record FitText(XY Center, double Width, double Height, double Rotation);
