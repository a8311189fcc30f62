/*
 * Imports KMZ / KML placemarks into the current drawing. Run reads the profile and settings, makes
 * sure the drawing has a coordinate system, then gets a LoadedKmz either from the modal window or
 * from command-line prompts; its rules say which kinds to draw and how. It then picks an area (a
 * boundary, the current view, or none), hands the rules to KmzImportEngine.Run, writes the report
 * lines, and can zoom to the extent the engine grew in KmzImportResult. When the window is used,
 * settings are saved both after it closes and after the import.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core;
using JalteRo.Core.Export;
using JalteRo.Core.Drawing;
using JalteRo.Core.KmzImport;
using JalteRo.Core.Text;
using JalteRo.Export;
using JalteRo.Geo;
using JalteRo.Profiles;
using JalteRo.Settings;
using KCad = JalteRo.Cad.CadUtil;
using Win = System.Windows;

namespace JalteRo.Tools;

/// <summary>
/// Tallies of one import: drawn counts per layer, geometry, draw mode and block, the skip counts,
/// block problems, and a bounding box grown point by point.
/// </summary>
public sealed class KmzImportResult
{
    /// <summary>Drawn, by layer · geometry · draw · block. A dictionary, so two blocks on one layer stay apart.</summary>
    public Dictionary<(string Layer, PlacemarkGeometry Geometry, DrawAs Draw, string Block), int> Drawn { get; } = new();

    public int SkippedExisting { get; set; }
    public int OutsideArea { get; set; }
    public int NotTicked { get; set; }

    /// <summary>
    /// Sums every entry of Drawn; for example, 3 poles on one key and 5 on another give 8. Run
    /// zooms only when this is above zero.
    /// </summary>
    public int Total => Drawn.Values.Sum();

    public PreparedImport Prepared { get; set; } = new();

    /// <summary>Kinds that had to place a block but were given none.</summary>
    public List<string> NoBlockChosen { get; } = new();
    /// <summary>Blocks picked from a file that didn't have them — shown with what was asked.</summary>
    public List<string> MissingBlocks { get; } = new();

    /// <summary>
    /// The box starts inverted, with each Min at MaxValue and each Max at MinValue, so the first
    /// Grow sets it to that point. Until then MaxX - MinX is negative, which is why the zoom waits
    /// for Total &gt; 0.
    /// </summary>
    public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue;

    /// <summary>
    /// Widens the box to take in p; Z is ignored.
    /// </summary>
    internal void Grow(Point3d p)
    {
        MinX = Math.Min(MinX, p.X); MinY = Math.Min(MinY, p.Y);
        MaxX = Math.Max(MaxX, p.X); MaxY = Math.Max(MaxY, p.Y);
    }
}

/// <summary>
/// Import KMZ / KML. With the window open every choice is on it; from the command line it asks one at a time.
/// </summary>
public class KmzImportCommands
{
    [CommandMethod("KJTIMPORTKMZ", CommandFlags.Modal)]
    /// <summary>Import KMZ / KML — modal import dialog; then the guided prompts.</summary>
    public static void ImportKmz() => Run(PluginEntry.HasUi);

    [CommandMethod("-KJTIMPORTKMZ", CommandFlags.Modal)]
    /// <summary>Import KMZ / KML (-) — command-line prompts only, no import dialog.</summary>
    public static void ImportKmzCommandLine() => Run(window: false);

    private static void Run(bool window)
        => CommandScope.Run("KJTIMPORTKMZ", scope =>
        {
            Document doc = scope.Document;
            Database db = doc.Database;
            Editor ed = scope.Editor;
            ToolProfile profile = ProfileStore.ForCommand(db);
            ToolSettings settings = ToolSettings.Current;
            KmzImportOptions options = settings.KmzImport;
            // Options are initialised from the profile before the defaults and rules below are
            // built from it.
            KmzImportEngine.InitOptions(options, profile);

            // The coordinate system — needed to turn the lat/long back into the drawing's own X,Y.
            if (!KmzImportEngine.HasCoordinateSystem(db))
                ExportService.EnsureCoordinateSystem(doc);
            // Falls back to an empty code when none is returned; the code goes to the window and
            // into the report.
            string cs = DrawingGeo.GetCoordinateSystemCode(db) ?? "";

            var defaults = KmzImportEngine.Defaults(profile);
            // Shared by the window and the prompts, so both read the file and plan rules with the
            // same profile defaults.
            Func<string, LoadedKmz> load = path =>
            {
                var root = KmlReader.Load(path);
                return new LoadedKmz
                {
                    Path = path,
                    Root = root,
                    Rules = ImportPlanner.Plan(root, Path.GetFileName(path), defaults)
                };
            };

            LoadedKmz? kmz;
            if (window)
            {
                // The block list joins the drawing's block names with the profile's default
                // blocks, without regard to case, and sorts them. This lets defaults be offered
                // even before they exist in the drawing.
                var ctx = new KmzImportContext
                {
                    CoordinateSystem = cs,
                    Blocks = KmzImportEngine.BlockNames(db)
                        .Union(new[] { defaults.NewPoleBlock, defaults.ExistingPoleBlock,
                            defaults.FatBlock, defaults.FdtBlock, defaults.SlackBlock },
                            StringComparer.OrdinalIgnoreCase)
                        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                    Layers = KmzImportEngine.LayerNames(db),
                    TextStyles = KmzImportEngine.TextStyles(db),
                    DrawingLabels = KmzImportEngine.DrawingLabels(db),
                    Load = load
                };
                kmz = ShowWindow(options, ctx);
                // Saved as soon as the window closes, even when it was closed without importing.
                settings.Save();
                if (kmz is null) return;   // closed
            }
            else
            {
                kmz = AskOnCommandLine(ed, options, load);
                if (kmz is null) return;
            }

            // The coordinates of the area to import — a boundary, or the view.
            List<XY>? area = options.Area switch
            {
                "Boundary" => AreaInput.Boundary(ed, db),
                "View" when PluginEntry.HasUi => ViewArea(ed),
                _ => null
            };

            KmzImportResult result = KmzImportEngine.Run(db, profile, kmz.Rules, options, area);
            foreach (string line in KmzImportEngine.Report(result, Path.GetFileName(kmz.Path), cs))
                scope.Write(line);

            if (window)
                settings.Save();

            if (options.ZoomToResult && PluginEntry.HasUi && result.Total > 0)
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Padding is 5% of the larger side, but at least 10 units. A 400 × 150 extent pads
                // by 20; a 100 × 50 extent would pad by 5, so 10 is used.
                double pad = Math.Max(10, Math.Max(result.MaxX - result.MinX, result.MaxY - result.MinY) * 0.05);
                // Numbers are written with the invariant culture so the decimal point is a dot and
                // cannot clash with the comma between X and Y. The trailing space ends the second
                // corner.
                doc.SendStringToExecute(
                    $"_.ZOOM _W {(result.MinX - pad).ToString(inv)},{(result.MinY - pad).ToString(inv)} " +
                    $"{(result.MaxX + pad).ToString(inv)},{(result.MaxY + pad).ToString(inv)} ", true, false, false);
            }
        });

    /// <summary>The KMZ window — a separate method so AutoCAD only builds its XAML when it runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static LoadedKmz? ShowWindow(KmzImportOptions options, KmzImportContext ctx)
    {
        var win = new KmzImportWindow(options, ctx, null, true);
        // Returns null unless the dialog result is true.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win) != true
            ? null
            : win.Kmz;
    }

    /// <summary>The same choices as the window, asked one at a time. The KMZ path first.</summary>
    private static LoadedKmz? AskOnCommandLine(Editor ed, KmzImportOptions o, Func<string, LoadedKmz> load)
    {
        var file = ed.GetString(new PromptStringOptions(L.T("\nKMZ / KML file: ", "\nFile KMZ / KML: ")) { AllowSpaces = true });
        CommandScope.Check(file.Status);
        // Spaces and surrounding quotes are trimmed, so a pasted quoted path still works; an empty
        // answer stops the import.
        string path = file.StringResult.Trim().Trim('"');
        if (file.Status != PromptStatus.OK || path.Length == 0) return null;
        if (!File.Exists(path))
        {
            ed.WriteMessage(L.T("\nFile not found: " + path, "\nFile tidak ditemukan: " + path));
            return null;
        }

        LoadedKmz kmz = load(path);

        // What the plan would do, per kind — one answer covers every folder of a kind.
        foreach (var group in kmz.Rules
                     .GroupBy(r => (r.Kind, r.Geometry)).OrderBy(g => ImportKinds.Rank(g.Key.Kind)))
        {
            var rules = group.ToList();

            string name = KmzImportNames.Kind(group.Key.Kind, rules[0].Folder);
            string what = $"{rules.Sum(r => r.Count)} {KmzImportNames.Geometry(group.Key.Geometry)}";

            if (group.Key.Geometry == PlacemarkGeometry.Point)
            {
                // The offered default comes from the group's first rule: Skip when it is off,
                // otherwise its draw mode.
                string current = !rules[0].On ? "Skip" : rules[0].Draw switch
                {
                    DrawAs.Block => "Block", DrawAs.BlockText => "Both", DrawAs.Point => "Point", _ => "Text"
                };

                string draw = Keyword(ed, $"\n{name} ({what})", "Text Block Both Point Skip", current);

                foreach (var rule in rules)
                {
                    // Skip turns every rule off and leaves their draw mode unchanged; any other
                    // answer turns them on and sets the mode.
                    rule.On = draw != "Skip";
                    if (rule.On) rule.Draw = draw switch
                    {
                        "Block" => DrawAs.Block, "Both" => DrawAs.BlockText, "Point" => DrawAs.Point, _ => DrawAs.Text
                    };
                }

                // A block is asked for only when a block is drawn and some rule has a blank one.
                // Only the blank rules get the answer, so rules that already name a block keep it.
                if (draw is "Block" or "Both" && rules.Any(r => r.Block.Trim().Length == 0))
                {
                    var blk = ed.GetString(new PromptStringOptions(L.T($"\nBlock for {name}: ", $"\nBlok untuk {name}: ")) { AllowSpaces = true });
                    CommandScope.Check(blk.Status);
                    foreach (var rule in rules.Where(r => r.Block.Trim().Length == 0)) rule.Block = blk.StringResult.Trim();
                }
            }
            else
            {
                string current = rules[0].On ? "Yes" : "No";
                string yes = Keyword(ed, $"\n{name} ({what})", "Yes No", current);
                foreach (var rule in rules) rule.On = yes == "Yes";
            }
        }

        o.NumberNn = Keyword(ed, L.T("\nNumber NN labels that have no number", "\nBeri nomor label NN yang belum bernomor"), "Yes No",
                            o.NumberNn ? "Yes" : "No") == "Yes";

        // Forcing the whole drawing means no boundary or view prompt follows on the command line.
        o.Area = "All";   // the whole drawing here

        return kmz;
    }

    private static string Keyword(Editor ed, string message, string keywords, string current)
    {
        // The space-separated keywords become the bracketed choice list, so "Yes No" shows as
        // [Yes/No]. AllowNone lets Enter accept the default.
        var prompt = new PromptKeywordOptions(message + " [" + keywords.Replace(' ', '/') + "]", keywords) { AllowNone = true };
        prompt.Keywords.Default = current;
        var ar = ed.GetKeywords(prompt);
        CommandScope.Check(ar.Status);
        // A non-OK status or an empty answer returns the current value.
        return ar.Status != PromptStatus.OK || string.IsNullOrEmpty(ar.StringResult) ? current : ar.StringResult;
    }

    /// <summary>The current view, as the rectangle on the ground.</summary>
    private static List<XY> ViewArea(Editor ed)
    {
        using var view = ed.GetCurrentView();
        // Builds the view-to-world matrix from the view's twist, target and direction. The four
        // corners, half the width and height either side of the centre, are carried through it and
        // reduced to X,Y.
        var toWorld = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
                    * Matrix3d.Displacement(view.Target - Point3d.Origin)
                    * Matrix3d.PlaneToWorld(view.ViewDirection);
        double hw = view.Width / 2, hh = view.Height / 2;
        var c = view.CenterPoint;
        return new[] { (-hw, -hh), (hw, -hh), (hw, hh), (-hw, hh) }
            .Select(d => KCad.XY(new Point3d(c.X + d.Item1, c.Y + d.Item2, 0).TransformBy(toWorld)))
            .ToList();
    }
}
