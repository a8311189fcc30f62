// Stand-in for AutoCAD's API (Autodesk.AutoCAD.GraphicsInterface): transient graphics and font descriptors.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface;

public enum TransientDrawingMode { DirectShortTerm = 0, Highlight = 1, DirectTopmost = 2, Main = 3, Contrast = 4 }

/// <summary>Draws temporary graphics over the drawing. There is no screen here: nothing is drawn.</summary>
public class TransientManager
{
    public static TransientManager CurrentTransientManager { get; } = new();

    public bool AddTransient(RXObject drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) => true;

    public bool EraseTransient(RXObject drawable, IntegerCollection viewportNumbers) => true;
}

/// <summary>A TrueType font: its typeface and style.</summary>
public readonly struct FontDescriptor
{
    public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily) =>
        (TypeFace, Bold, Italic, CharacterSet, PitchAndFamily) = (typeFace, bold, italic, characterSet, pitchAndFamily);

    public string TypeFace { get; }
    public bool Bold { get; }
    public bool Italic { get; }
    public int CharacterSet { get; }
    public int PitchAndFamily { get; }
}
