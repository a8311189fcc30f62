using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JalteRo.Core.Export;

namespace JalteRo.Core.KmzImport;

/// <summary>
/// Label helpers for the importer: how two labels are compared, and which labels
/// occur more than once.
/// </summary>
public static class ImportLabels
{
    private static readonly Regex Spaces = new(@"\s+");

    /// <summary>Trim, collapse spaces, upper case: the way two labels are compared.</summary>
    public static string Clean(string name) => Spaces.Replace(name.Trim(), " ").ToUpperInvariant();

    /// <summary>Labels that occur more than once in the list (case ignored), most frequent first, each with its count.</summary>
    public static List<string> Repeated(IEnumerable<string> labels) => labels
        .Where(l => l.Length > 0)
        .GroupBy(l => l, StringComparer.OrdinalIgnoreCase)
        .Where(g => g.Count() > 1)
        .OrderByDescending(g => g.Count())
        .ThenBy(g => g.Key, StringComparer.Ordinal)
        .Select(g => $"{g.Key} ({g.Count()}x)")
        .ToList();
}

/// <summary>
/// Numbering for placeholder labels. A label carrying one of the placeholder words
/// gets NN-&lt;n&gt; in its place, with n counted per family (the text in front of the
/// placeholder): after the family's highest number, or the lowest free one.
/// Numbers in the known labels count as taken.
/// </summary>
public sealed class NnNumbering
{
    /// <summary>
    /// Finds an existing NN-&lt;n&gt; label; the prefix before it is the family. The lookbehind
    /// keeps "XNN-3" from counting.
    /// </summary>
    private static readonly Regex Numbered = new(@"^(?<p>.*?)(?<![\p{L}\p{N}])NN-(?<n>\d+)", RegexOptions.IgnoreCase);

    private readonly Regex _word;
    // Per family (prefix before NN), the numbers already taken.
    private readonly Dictionary<string, SortedSet<int>> _used = new(StringComparer.OrdinalIgnoreCase);
    private readonly bool _afterHighest;

    /// <param name="words">Comma-separated placeholder words</param>
    /// <param name="afterHighest">True: continue after the family's highest number. False: the lowest free one.</param>
    /// <param name="known">Labels already on screen, so they are never reused.</param>
    public NnNumbering(string words, bool afterHighest, IEnumerable<string> known)
    {
        // Longest words first, so "N/N" is tried before a shorter word that is part of it.
        var list = words.Split(',').Select(w => w.Trim().ToUpperInvariant()).Where(w => w.Length > 0).Distinct().OrderByDescending(w => w.Length).ToList();
        // An empty or blank word list falls back to "NN".
        if (list.Count == 0) list.Add("NN");
        // The boundaries stop a word from matching inside a longer token, e.g. "NN" within "NN-4"
        // or "A.NN", so already numbered labels are left alone.
        _word = new Regex(@"(?<![\p{L}\p{N}./-])(?:" + string.Join("|", list.Select(Regex.Escape)) + @")(?![\p{L}\p{N}]|[-./][\p{L}\p{N}])", RegexOptions.IgnoreCase);
        _afterHighest = afterHighest;
        foreach (string label in known) Take(label);
    }

    /// <summary>How many labels were numbered.</summary>
    public int Changed { get; private set; }

    /// <summary>The label with its placeholder replaced, or unchanged when it carries none.</summary>
    public string Apply(string label)
    {
        var m = _word.Match(label);
        if (!m.Success) return label;
        // The family is the trimmed text before the placeholder; Used also collapses inner spaces,
        // so "ODP  A" and "ODP A" share numbers.
        string prefix = label[..m.Index].Trim();
        var used = Used(prefix);
        int n;
        if (_afterHighest)
        {
            // With afterHighest, gaps are never filled: taken {1, 2, 5} gives 6; otherwise the
            // lowest free is 3.
            n = used.Count > 0 ? used.Max + 1 : 1;
        }
        else
        {
            n = 1;
            while (used.Contains(n)) n++;
        }
        // Recording the number keeps later labels in the same family from reusing it.
        used.Add(n);
        Changed++;
        return label[..m.Index] + "NN-" + n + label[(m.Index + m.Length)..];
    }

    private void Take(string label)
    {
        var m = Numbered.Match(label.Trim());
        if (m.Success && int.TryParse(m.Groups["n"].Value, out int n)) Used(m.Groups["p"].Value.Trim()).Add(n);
    }

    private SortedSet<int> Used(string prefix)
    {
        string key = Regex.Replace(prefix, @"\s+", " ");
        if (!_used.TryGetValue(key, out var set)) _used[key] = set = new SortedSet<int>();
        return set;
    }
}

/// <summary>
/// What already sits in the drawing, so the import can skip a label or a shape that
/// is already at the same place. A bare placeholder label (NN, N/N, N.N) also
/// matches a numbered NN-&lt;n&gt; label at the same place.
/// </summary>
public sealed class ExistingIndex
{
    /// <summary>
    /// Matches both numbered (NN-12, NN-12A) and bare placeholders, so either side can be flattened
    /// to NN#.
    /// </summary>
    private static readonly Regex NnAny = new(@"(?<![\p{L}\p{N}])(?:NN-\d+[A-Z]?|NN|N/N|N\.N)(?![\p{L}\p{N}])", RegexOptions.IgnoreCase);
    /// <summary>
    /// Only bare placeholders, with the same boundaries as NnNumbering's word pattern.
    /// </summary>
    private static readonly Regex NnBare = new(@"(?<![\p{L}\p{N}./-])(?:NN|N/N|N\.N)(?![\p{L}\p{N}]|[-./][\p{L}\p{N}])", RegexOptions.IgnoreCase);

    private readonly double _tol;
    private readonly Dictionary<string, List<XY>> _labels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Shape>> _shapes = new(StringComparer.OrdinalIgnoreCase);
    // Same label with every NN piece flattened to NN#: a placeholder label must still
    // find a label that was numbered since, not be placed a second time.
    private readonly Dictionary<string, List<XY>> _loose = new(StringComparer.OrdinalIgnoreCase);

    public ExistingIndex(double tolerance = 0.5) { _tol = tolerance; }

    public void AddLabel(string label, XY at)
    {
        string clean = ImportLabels.Clean(label);
        if (clean.Length == 0) return;
        Add(_labels, clean, at);
        // Numbered labels go into the loose map too, so a later bare "NN" here still finds "NN-3".
        if (NnAny.IsMatch(clean)) Add(_loose, NnAny.Replace(clean, "NN#"), at);
    }

    public bool HasLabel(string label, XY at)
    {
        string clean = ImportLabels.Clean(label);
        if (_labels.TryGetValue(clean, out var here) && here.Any(p => Near(p, at))) return true;
        // A bare placeholder also matches a numbered label at the same place.
        return NnBare.IsMatch(clean)
               && _loose.TryGetValue(NnAny.Replace(clean, "NN#"), out var loose) && loose.Any(p => Near(p, at));
    }

    private static void Add(Dictionary<string, List<XY>> map, string key, XY at)
    {
        if (!map.TryGetValue(key, out var list)) map[key] = list = new List<XY>();
        list.Add(at);
    }

    /// <summary>Records a shape already in the drawing: a closed outline or an open line.</summary>
    public void AddShape(string layer, IReadOnlyList<XY> vertices, bool closed)
    {
        // Shapes too small to describe (or with zero area) are never recorded.
        if (Describe(vertices, closed) is not { } s) return;
        string key = ShapeKey(layer, closed);
        if (!_shapes.TryGetValue(key, out var list)) _shapes[key] = list = new List<Shape>();
        list.Add(s);
    }

    public bool HasShape(string layer, IReadOnlyList<XY> vertices, bool closed)
    {
        if (Describe(vertices, closed) is not { } s) return false;
        if (!_shapes.TryGetValue(ShapeKey(layer, closed), out var candidates)) return false;
        return closed
            ? candidates.Any(o => Near(o.A, s.A) && Same(o, s))
            : candidates.Any(o => (Near(o.A, s.A) && Near(o.B, s.B) || Near(o.A, s.B) && Near(o.B, s.A)) && Same(o, s));
    }

    /// <summary>Closed: centroid and area. Open: both ends and length.</summary>
    private static Shape? Describe(IReadOnlyList<XY> v, bool closed)
    {
        if (v.Count < (closed ? 3 : 2)) return null;
        if (!closed)
        {
            double len = 0;
            for (int i = 1; i < v.Count; i++) len += Math.Sqrt((v[i].X - v[i - 1].X) * (v[i].X - v[i - 1].X) + (v[i].Y - v[i - 1].Y) * (v[i].Y - v[i - 1].Y));
            return new Shape(v[0], v[^1], len);
        }
        // Sums are taken relative to the first vertex to keep precision for large map coordinates.
        double a = 0, cx = 0, cy = 0, x0 = v[0].X, y0 = v[0].Y;
        for (int i = 0; i < v.Count; i++)
        {
            var p = v[i];
            var q = v[(i + 1) % v.Count];
            double dx = p.X - x0, dy = p.Y - y0, dx2 = q.X - x0, dy2 = q.Y - y0;
            double cross = dx * dy2 - dx2 * dy;
            a += cross;
            cx += (dx + dx2) * cross;
            cy += (dy + dy2) * cross;
        }
        // A degenerate outline (all points in line) has no centroid.
        if (Math.Abs(a) < 1e-9) return null;
        // Shoelace sums: the area is |a|/2 and the centroid is c/(3a). Unit square: a=2, area 1,
        // centroid (0.5, 0.5).
        return new Shape(new XY(x0 + cx / (3 * a), y0 + cy / (3 * a)), default, Math.Abs(a) / 2);
    }

    /// <summary>
    /// Closed and open shapes on the same layer are kept apart.
    /// </summary>
    private static string ShapeKey(string layer, bool closed) => $"{layer.Trim()}|{closed}";

    /// <summary>
    /// The box test is a quick reject before the circle test; the distance limit is the tolerance.
    /// </summary>
    private bool Near(XY a, XY b) => Math.Abs(a.X - b.X) <= _tol && Math.Abs(a.Y - b.Y) <= _tol && (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) <= _tol * _tol;

    /// <summary>Equal enough to be the same shape drawn again: size within 1% (or the tolerance when the shape is tiny).</summary>
    private bool Same(Shape o, Shape s) => Math.Abs(o.Size - s.Size) <= Math.Max(_tol, 0.01 * Math.Max(o.Size, s.Size));

    private readonly record struct Shape(XY A, XY B, double Size);
}
