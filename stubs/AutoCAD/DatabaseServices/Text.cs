// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): single-line text, multiline text and attributes, with plain text metrics.
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Single-line text. Metrics are plain: each character is 0.6 of the height wide (times the width factor).</summary>
public class DBText : Entity
{
    public DBText() { }
    public string TextString { get; set; } = "";
    public double Height { get; set; } = 2.5;
    public double WidthFactor { get; set; } = 1;
    public double Rotation { get; set; }
    internal double Oblique { get; set; }
    public ObjectId TextStyleId { get; set; }
    public Point3d Position { get; set; }
    public Point3d AlignmentPoint { get; set; }
    public TextHorizontalMode HorizontalMode { get; set; }
    public TextVerticalMode VerticalMode { get; set; }
    public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;

    /// <summary>The justification as one value; setting it sets the horizontal and vertical modes.</summary>
    public AttachmentPoint Justify
    {
        get => (HorizontalMode, VerticalMode) switch
        {
            (TextHorizontalMode.TextMid, _) => AttachmentPoint.MiddleCenter,
            (var h, TextVerticalMode.TextBase) => AttachmentPoint.BaseLeft + Col(h),
            (var h, TextVerticalMode.TextBottom) => AttachmentPoint.BottomLeft + Col(h),
            (var h, TextVerticalMode.TextVerticalMid) => AttachmentPoint.MiddleLeft + Col(h),
            (var h, _) => AttachmentPoint.TopLeft + Col(h),
        };
        set
        {
            int v = (int)value;
            int col = v >= 10 ? v - 10 : (v - 1) % 3;
            HorizontalMode = col == 0 ? TextHorizontalMode.TextLeft : col == 1 ? TextHorizontalMode.TextCenter : TextHorizontalMode.TextRight;
            VerticalMode = v >= 10 ? TextVerticalMode.TextBase : v <= 3 ? TextVerticalMode.TextTop
                : v <= 6 ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBottom;
        }
    }

    private static int Col(TextHorizontalMode h) => h == TextHorizontalMode.TextCenter ? 1 : h == TextHorizontalMode.TextRight ? 2 : 0;

    internal double TextWidth => Height * 0.6 * TextString.Length * WidthFactor;

    /// <summary>The left end of the base line, worked out from the alignment point for non-default alignments.</summary>
    private Point3d BaseLeft()
    {
        if (IsDefaultAlignment) return Position;
        double w = TextWidth;
        double dx = HorizontalMode switch
        {
            TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => -w / 2,
            TextHorizontalMode.TextRight => -w,
            _ => 0,
        };
        double dy = HorizontalMode == TextHorizontalMode.TextMid ? -Height / 2 : VerticalMode switch
        {
            TextVerticalMode.TextVerticalMid => -Height / 2,
            TextVerticalMode.TextTop => -Height,
            _ => 0,
        };
        double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
        return new Point3d(AlignmentPoint.X + dx * c - dy * s, AlignmentPoint.Y + dx * s + dy * c, AlignmentPoint.Z);
    }

    /// <summary>Moves the position to match the alignment point and the text's size.</summary>
    public void AdjustAlignment(Database alignmentDb)
    {
        if (!IsDefaultAlignment) Position = BaseLeft();
    }

    internal override Extents3d? TryExtents() =>
        TextString.Length == 0 ? null : Box(BaseLeft(), TextWidth, Height, Rotation);

    internal static Extents3d Box(Point3d at, double w, double h, double rotation)
    {
        double c = Math.Cos(rotation), s = Math.Sin(rotation);
        return Extents3d.Of(new[] { (0.0, 0.0), (w, 0.0), (0.0, h), (w, h) }
            .Select(p => new Point3d(at.X + p.Item1 * c - p.Item2 * s, at.Y + p.Item1 * s + p.Item2 * c, at.Z)));
    }

    public override void SetDatabaseDefaults(Database db)
    {
        base.SetDatabaseDefaults(db);
        TextStyleId = db.Textstyle;
    }

    public override void TransformBy(Matrix3d transform)
    {
        Vector3d x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(transform);
        Height *= new Vector3d(-Math.Sin(Rotation), Math.Cos(Rotation), 0).TransformBy(transform).Length;
        Rotation = Math.Atan2(x.Y, x.X);
        Position = Position.TransformBy(transform);
        AlignmentPoint = AlignmentPoint.TransformBy(transform);
    }
}

/// <summary>Multiline text. Lines break at \P; each line is as wide as its characters (0.6 of the height each).</summary>
public class MText : Entity
{
    public MText() { }
    public string Contents { get; set; } = "";
    public Point3d Location { get; set; }
    public double Rotation { get; set; }
    public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
    public double TextHeight { get; set; } = 2.5;
    public double Width { get; set; }
    internal ObjectId TextStyleId { get; set; }

    /// <summary>The contents without formatting codes (paragraph breaks become new lines).</summary>
    public string Text => Regex.Replace(Regex.Replace(Contents.Replace("\\P", "\n").Replace("\\~", " "),
        @"\\[A-OQ-Za-oq-z][^;\\{}]*;|\\[LlOoKk]", ""), @"(?<!\\)[{}]", "").Replace("\\\\", "\\").Replace("\\{", "{").Replace("\\}", "}");

    public double ActualWidth => Size(Text).W;
    public double ActualHeight => Size(Text).H;

    // The width and height of the text (without formatting codes): its widest line, and its lines at 5/3 of the height apart.
    private (double W, double H) Size(string text)
    {
        string[] lines = text.Split('\n');
        return (lines.Max(l => l.Length) * TextHeight * 0.6, text.Length == 0 ? 0 : TextHeight * (1 + (lines.Length - 1) * 5.0 / 3));
    }

    internal override Extents3d? TryExtents()
    {
        string text = Text;
        if (text.Trim().Length == 0) return null;
        var (w, h) = Size(text);
        int a = (int)Attachment - 1, col = a % 3, row = a / 3;
        double dx = -w * col / 2.0, dy = -h + h * row / 2.0;
        double c = Math.Cos(Rotation), s = Math.Sin(Rotation);
        return DBText.Box(new Point3d(Location.X + dx * c - dy * s, Location.Y + dx * s + dy * c, Location.Z), w, h, Rotation);
    }

    public override void SetDatabaseDefaults(Database db)
    {
        base.SetDatabaseDefaults(db);
        TextStyleId = db.Textstyle;
    }

    public override void TransformBy(Matrix3d transform)
    {
        Vector3d x = new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0).TransformBy(transform);
        double scale = x.Length;
        TextHeight *= scale;
        Width *= scale;
        Rotation = Math.Atan2(x.Y, x.X);
        Location = Location.TransformBy(transform);
    }
}

/// <summary>An attribute field of a block definition.</summary>
public class AttributeDefinition : DBText
{
    public string Tag { get; set; } = "";
    internal string Prompt { get; set; } = "";
    public bool Constant { get; set; }
    public bool Invisible { get; set; }
    internal bool Preset { get; set; }
}

/// <summary>An attribute value of a block insert.</summary>
public class AttributeReference : DBText
{
    public string Tag { get; set; } = "";
    public bool Invisible { get; set; }

    /// <summary>Takes the definition's tag, text and look, placed by the block transform.</summary>
    public void SetAttributeFromBlock(AttributeDefinition attdef, Matrix3d blockTransform)
    {
        (Tag, TextString, Invisible, Height, WidthFactor, Rotation, TextStyleId, Justify) =
            (attdef.Tag, attdef.TextString, attdef.Invisible, attdef.Height, attdef.WidthFactor, attdef.Rotation, attdef.TextStyleId, attdef.Justify);
        (Position, AlignmentPoint, Oblique) = (attdef.Position, attdef.AlignmentPoint, attdef.Oblique);
        attdef.CopyLook(this);
        TransformBy(blockTransform);
    }
}
