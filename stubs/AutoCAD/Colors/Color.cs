// Stand-in for AutoCAD's API (Autodesk.AutoCAD.Colors): an indexed colour (ACI), by layer or by block.
namespace Autodesk.AutoCAD.Colors;

/// <summary>How a colour is given.</summary>
public enum ColorMethod { ByBlock = 0xC1, ByLayer = 0xC0, ByAci = 0xC3, None = 0xC8 }

/// <summary>An ACI colour: 0 by block, 1..255 a colour index, 256 by layer.</summary>
public sealed class Color
{
    private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
    public static Color FromColorIndex(ColorMethod method, short index) =>
        method == ColorMethod.ByLayer ? new(method, 256) : method == ColorMethod.ByBlock ? new(method, 0) : new(method, index);

    /// <summary>The colour an ACI number stands for: 0 by block, 256 by layer, else that index (its size, kept within 1..255).</summary>
    internal static Color FromIndex(int index) => index switch
    {
        0 => FromColorIndex(ColorMethod.ByBlock, 0),
        256 => FromColorIndex(ColorMethod.ByLayer, 256),
        _ => FromColorIndex(ColorMethod.ByAci, (short)Math.Clamp(Math.Abs(index), 1, 255)),
    };

    public ColorMethod ColorMethod { get; }
    public short ColorIndex { get; }
    public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
    public bool IsNull => ColorMethod == ColorMethod.None;
    public override bool Equals(object? o) => o is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex;
    public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex);
    public override string ToString() => IsByLayer ? "BYLAYER" : ColorMethod == ColorMethod.ByBlock ? "BYBLOCK" : ColorIndex.ToString();
}
