// Stand-in for AutoCAD's API (Autodesk.AutoCAD.EditorInput.Editor): the command line, answered from the host's input.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
/// A document's command line. Each prompt writes its message to <see cref="StandInHost.Output"/> and takes the next
/// input (see <see cref="StandInHost"/>), which it echoes: a point <c>x,y[,z]</c>; a keyword by its name or its
/// capital letters; for a selection <c>ALL</c>, <c>W x1,y1 x2,y2</c> (window: entirely inside), <c>C x1,y1 x2,y2</c>
/// (crossing), <c>L</c> (last), <c>P</c> (previous) or a point (the nearest object) until a blank line; for an
/// entity a point. A blank line is Enter; no input left is Cancel. Wrong input writes a note and asks again.
/// </summary>
public class Editor
{
    // How near (drawing units) a picked point must be to an object.
    private const double PickTolerance = 1.0;

    private ObjectId[] _implied = [];
    private ObjectId[] _previous = [];

    internal Editor(Document document) => Document = document;

    public Document Document { get; }

    public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

    public void WriteMessage(string message, params object?[] parameter) =>
        StandInHost.Output.Write(parameter.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, parameter));

    // Writes the prompt, takes the next input and echoes it; null when the input is used up.
    private static string? Ask(string message, KeywordCollection? keywords = null)
    {
        if (keywords is { Count: > 0 } && !message.Contains('[')) message += keywords.Display();
        var trimmed = message.TrimEnd();
        StandInHost.Output.Write(trimmed.EndsWith(':') ? trimmed + " " : trimmed + ": ");
        var line = StandInHost.Next();
        StandInHost.Output.Write(line ?? "*Cancel*");
        return line?.Trim();
    }

    private static void Note(string text) => StandInHost.Output.Write("\n" + text);

    internal static bool TryPoint(string text, out Point3d point)
    {
        var parts = text.Split(',');
        var values = new double[3];
        point = default;
        if (parts.Length is < 2 or > 3) return false;
        for (int i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
        point = new Point3d(values[0], values[1], values[2]);
        return true;
    }

    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        while (Ask(options.Message, options.Keywords) is { } line)
        {
            if (line.Length == 0)
            {
                if (options.Keywords.Default is { } def) return new PromptResult(PromptStatus.OK, def);
                if (options.AllowNone) return new PromptResult(PromptStatus.None);
            }
            else if (options.Keywords.Match(line) is { } k) return new PromptResult(PromptStatus.OK, k.GlobalName);
            Note("Invalid option keyword.");
        }
        return new PromptResult(PromptStatus.Cancel);
    }

    public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

    public PromptResult GetString(PromptStringOptions options)
    {
        var line = Ask(options.Message);
        if (line is null) return new PromptResult(PromptStatus.Cancel);
        return new PromptResult(PromptStatus.OK, line.Length == 0 && options.UseDefaultValue ? options.DefaultValue : line);
    }

    public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));

    public PromptIntegerResult GetInteger(PromptIntegerOptions o)
    {
        while (Ask(o.Message, o.Keywords) is { } line)
        {
            if (line.Length == 0)
            {
                if (o.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, o.DefaultValue);
                if (o.Keywords.Default is { } def) return new PromptIntegerResult(PromptStatus.Keyword, 0, def);
                if (o.AllowNone) return new PromptIntegerResult(PromptStatus.None);
                Note("Requires an integer value.");
            }
            else if (int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            {
                if (n >= o.LowerLimit && n <= o.UpperLimit && (n != 0 || o.AllowZero) && (n >= 0 || o.AllowNegative))
                    return new PromptIntegerResult(PromptStatus.OK, n);
                Note("Value out of range.");
            }
            else if (o.Keywords.Match(line) is { } k) return new PromptIntegerResult(PromptStatus.Keyword, 0, k.GlobalName);
            else Note("Requires an integer value or option keyword.");
        }
        return new PromptIntegerResult(PromptStatus.Cancel);
    }

    public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions o)
    {
        while (Ask(o.Message, o.Keywords) is { } line)
        {
            if (line.Length == 0 && o.AllowNone) return new PromptPointResult(PromptStatus.None);
            if (TryPoint(line, out var p)) return new PromptPointResult(PromptStatus.OK, p);
            if (o.Keywords.Match(line) is { } k) return new PromptPointResult(PromptStatus.Keyword, default, k.GlobalName);
            Note("Invalid point.");
        }
        return new PromptPointResult(PromptStatus.Cancel);
    }

    public PromptPointResult GetCorner(string message, Point3d basePoint) =>
        GetPoint(new PromptPointOptions(message) { UseBasePoint = true, BasePoint = basePoint });

    public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

    public PromptEntityResult GetEntity(PromptEntityOptions o)
    {
        while (Ask(o.Message, o.Keywords) is { } line)
        {
            if (line.Length == 0 && o.AllowNone) return new PromptEntityResult(PromptStatus.None);
            if (TryPoint(line, out var p))
            {
                var hit = Pick(p);
                if (hit is null) Note("Nothing selected.");
                else if (o.Allowed.Count > 0 && !o.Allowed.Any(a => a.ExactMatch ? hit.GetType() == a.Type : a.Type.IsInstanceOfType(hit)))
                    Note(o.RejectMessage.TrimStart('\n'));
                else return new PromptEntityResult(PromptStatus.OK, hit.ObjectId, p);
            }
            else if (o.Keywords.Match(line) is { } k) return new PromptEntityResult(PromptStatus.Keyword, default, default, k.GlobalName);
            else Note("Invalid point.");
        }
        return new PromptEntityResult(PromptStatus.Cancel);
    }

    public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions());

    public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);

    public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

    public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter? filter)
    {
        var chosen = new List<ObjectId>();
        while (Ask(options.MessageForAdding, options.Keywords) is { } line)
        {
            if (line.Length == 0)
            {
                if (chosen.Count == 0) return new PromptSelectionResult(PromptStatus.Error);
                _previous = chosen.ToArray();
                return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(chosen));
            }
            if (options.Keywords.Match(line) is { } k)
            {
                options.OnKeywordInput(k.GlobalName);
                continue;
            }
            var found = Select(line);
            if (found is null) { Note("*Invalid selection*"); continue; }
            var ids = found.Where(e => filter is null || filter.Accepts(e)).Select(e => e.ObjectId).ToList();
            Note($"{ids.Count} found");
            chosen.AddRange(ids.Where(id => options.AllowDuplicates || !chosen.Contains(id)));
        }
        return new PromptSelectionResult(PromptStatus.Cancel);
    }

    // The objects a selection input names, or null when it names none of the ways.
    private List<Entity>? Select(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words[0].ToUpperInvariant())
        {
            case "ALL": return Scan(_ => true);
            case "L": return Scan(_ => true).TakeLast(1).ToList();
            case "P": return Scan(e => _previous.Contains(e.ObjectId));
            case "W" or "C" when words.Length == 3 && TryPoint(words[1], out var a) && TryPoint(words[2], out var b):
                var (x0, x1, y0, y1) = (Math.Min(a.X, b.X), Math.Max(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y));
                bool window = words[0].Equals("W", StringComparison.OrdinalIgnoreCase);
                return Scan(e => e.TryExtents() is { } x && (window
                    ? x.MinPoint.X >= x0 && x.MaxPoint.X <= x1 && x.MinPoint.Y >= y0 && x.MaxPoint.Y <= y1
                    : x.MinPoint.X <= x1 && x.MaxPoint.X >= x0 && x.MinPoint.Y <= y1 && x.MaxPoint.Y >= y0));
        }
        if (words.Length != 1 || !TryPoint(words[0], out var p)) return null;
        return Pick(p) is { } hit ? [hit] : [];
    }

    // The object nearest the point (the first drawn of equals) when it lies within the pick tolerance; else null.
    private Entity? Pick(Point3d p) =>
        Scan(_ => true).MinBy(e => Distance(e, p)) is { } near && Distance(near, p) <= PickTolerance ? near : null;

    // The entities of the current space, in drawing order, that the test admits.
    private List<Entity> Scan(Func<Entity, bool> test)
    {
        var db = Document.Database;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
        var list = new List<Entity>();
        foreach (ObjectId id in space)
            if (!id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Entity e && test(e)) list.Add(e);
        return list;
    }

    // The distance from a point to an object: to the curve itself, else to its extents (0 inside).
    private static double Distance(Entity e, Point3d p)
    {
        var flat = new Point3d(p.X, p.Y, 0);
        if (e is Curve c)
        {
            try { var q = c.GetClosestPointTo(flat, false); return new Point3d(q.X, q.Y, 0).DistanceTo(flat); }
            catch (Runtime.Exception) { }
        }
        if (e.TryExtents() is not { } x) return double.MaxValue;
        double dx = Math.Max(0, Math.Max(x.MinPoint.X - p.X, p.X - x.MaxPoint.X));
        double dy = Math.Max(0, Math.Max(x.MinPoint.Y - p.Y, p.Y - x.MaxPoint.Y));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>The pickset: OK with the objects selected before the command, else Error.</summary>
    public PromptSelectionResult SelectImplied() => _implied.Length > 0
        ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(_implied))
        : new PromptSelectionResult(PromptStatus.Error);

    public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = selectedObjects;

    /// <summary>The last object drawn in the current space.</summary>
    public PromptSelectionResult SelectLast() => Scan(_ => true).TakeLast(1).Select(e => e.ObjectId).ToArray() is { Length: 1 } last
        ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(last))
        : new PromptSelectionResult(PromptStatus.Error);

    public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
    {
        var line = Ask(options.Message);
        return line is null ? new PromptFileNameResult(PromptStatus.Cancel)
            : line.Length == 0 ? new PromptFileNameResult(PromptStatus.None)
            : new PromptFileNameResult(PromptStatus.OK, line);
    }

    /// <summary>
    /// Runs a command with its inputs: the first one names the command (a plug-in's, or AUDIT, PLINE, RECTANG, ZOOM),
    /// the others answer its prompts before the host's input does; "\\" takes one from the host's input. The
    /// command runs to its end here, so nothing is left active afterwards. An unknown name throws.
    /// </summary>
    public void Command(params object[] parameter)
    {
        var inputs = parameter.Select(a => a switch
        {
            Point3d p => FormattableString.Invariant($"{p.X},{p.Y},{p.Z}"),
            Point2d p => FormattableString.Invariant($"{p.X},{p.Y}"),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => a?.ToString() ?? "",
        }).ToList();
        // Input given while no command runs (a pause, a point) has nothing to answer.
        if (inputs.Count == 0 || inputs[0] == "\\" || TryPoint(inputs[0], out _)) return;
        if (!StandInHost.Run(inputs[0], inputs.Skip(1), false))
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown command " + inputs[0]);
    }

    /// <summary>The host's own commands that the plug-in runs through <see cref="Command"/>, by name; null if none.</summary>
    internal static Action<Editor>? BuiltIn(string name) => name switch
    {
        "AUDIT" => ed => { ed.GetKeywords(new PromptKeywordOptions("\nFix any errors detected? [Yes/No] <N>", "Yes No") { AllowNone = true }); Note("Total errors found 0 fixed 0"); },
        "PLINE" => ed => ed.Pline(),
        "RECTANG" => ed => ed.Rectang(),
        "ZOOM" => _ => { },
        _ => null,
    };

    private void Pline()
    {
        var first = GetPoint("\nSpecify start point");
        if (first.Status != PromptStatus.OK) return;
        var points = new List<Point3d> { first.Value };
        bool closed = false;
        while (true)
        {
            var next = GetPoint(new PromptPointOptions("\nSpecify next point or [Close]", "Close") { AllowNone = true });
            if (next.Status == PromptStatus.OK) points.Add(next.Value);
            else { closed = next.Status == PromptStatus.Keyword; break; }
        }
        if (points.Count > 1) AddPolyline(points, closed && points.Count > 2);
    }

    private void Rectang()
    {
        var a = GetPoint("\nSpecify first corner point");
        if (a.Status != PromptStatus.OK) return;
        var b = GetCorner("\nSpecify other corner point", a.Value);
        if (b.Status != PromptStatus.OK) return;
        AddPolyline([a.Value, new Point3d(b.Value.X, a.Value.Y, 0), b.Value, new Point3d(a.Value.X, b.Value.Y, 0)], true);
    }

    // Draws a polyline through the points (UCS = WCS here) in the current space.
    private void AddPolyline(IList<Point3d> points, bool closed)
    {
        var db = Document.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var pl = new Polyline();
        pl.SetDatabaseDefaults(db);
        for (int i = 0; i < points.Count; i++) pl.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
        pl.Closed = closed;
        ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
        tr.Commit();
    }

    public void DrawVector(Point3d from, Point3d to, int color, bool drawHighlighted) { }

    public void UpdateScreen() { }

    public void PostCommandPrompt() { }

    /// <summary>The view: the drawing's extents seen from above.</summary>
    public ViewTableRecord GetCurrentView()
    {
        var db = Document.Database;
        var (min, max) = (db.Extmin, db.Extmax);
        bool empty = min.X > max.X || min.Y > max.Y;
        return new ViewTableRecord
        {
            CenterPoint = empty ? new Point2d(0, 0) : new Point2d((min.X + max.X) / 2, (min.Y + max.Y) / 2),
            Width = empty ? 100 : Math.Max(max.X - min.X, 1),
            Height = empty ? 100 : Math.Max(max.Y - min.Y, 1),
        };
    }
}
