using JalteRo.Core.Export;

namespace JalteRo.Core.Abd;

/// <summary>
/// テキスト。
/// </summary>
public sealed record PText(
    XY At,
    double Height,
    string Text,
    short Color,
    Align Align = Align.Left,
    double Rotation = 0,
    double MaxWidth = 0,
    TextFont Font = TextFont.Plain,
    double Weight = -1,
    double WidthFactor = 0) : Prim(Color);
