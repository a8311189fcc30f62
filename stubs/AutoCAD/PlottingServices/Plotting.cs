// Stand-in for AutoCAD's API (Autodesk.AutoCAD.PlottingServices): the plot engine, which writes a plain PDF.
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Autodesk.AutoCAD.PlottingServices;

public enum ProcessPlotState { NotPlotting = 0, BackgroundPlotting = 1, ForegroundPlotting = 2 }

public enum MatchingPolicy { MatchDisabled = 1, MatchEnabled = 2, MatchEnabledCustom = 3, MatchEnabledTmpCustom = 4 }

/// <summary>Makes plot engines. Plots run in the foreground and are done when they return.</summary>
public static class PlotFactory
{
    public static ProcessPlotState ProcessPlotState => ProcessPlotState.NotPlotting;

    public static PlotEngine CreatePublishEngine() => new();
}

/// <summary>What to plot: a layout, with settings that override its own.</summary>
public class PlotInfo
{
    public ObjectId Layout { get; set; }
    public PlotSettings? OverrideSettings { get; set; }
}

/// <summary>Checks plot info against the device; every paper and device is accepted here.</summary>
public class PlotInfoValidator
{
    public MatchingPolicy MediaMatchingPolicy { get; set; }

    public void Validate(PlotInfo info) { }
}

public class PlotPageInfo { }

/// <summary>
/// Plots layouts to a file. The renderer is not rebuilt: a document plotted to a file becomes a PDF with one page per
/// plotted layout, the paper's size, its name at the top and the layout's curves and texts (blocks' too) drawn
/// plainly (thin lines, plain letters; viewports are not drawn into), fitted to the plot window or else to what is drawn.
/// </summary>
public class PlotEngine : IDisposable
{
    private PdfDocumentBuilder? _pdf;
    private PdfDocumentBuilder.AddedFont? _font;
    private string? _file;

    public void BeginPlot(object? plotProgress, object? parameters) { }

    public void BeginDocument(PlotInfo plotInfo, string documentName, object? parameters, int copies, bool plotToFile, string? fileName)
    {
        _file = plotToFile ? fileName : null;
        _pdf = new PdfDocumentBuilder();
        _font = _pdf.AddStandard14Font(Standard14Font.Helvetica);
    }

    public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object? parameters)
    {
        if (_pdf is null) return;
        var db = plotInfo.Layout.Database;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var layout = (Layout)tr.GetObject(plotInfo.Layout, OpenMode.ForRead);
        var settings = plotInfo.OverrideSettings ?? layout;

        // The paper (millimetres) in points, turned by the plot rotation.
        var (w, h) = (settings.PlotPaperSize.X, settings.PlotPaperSize.Y);
        if (settings.PlotRotation is PlotRotation.Degrees090 or PlotRotation.Degrees270) (w, h) = (h, w);
        var page = _pdf.AddPage(w * 72 / 25.4, h * 72 / 25.4);
        page.AddText(Plain(layout.LayoutName), 10, new PdfPoint(20, page.PageSize.Height - 20), _font!);

        // Curves as point runs, texts as (text, point, height); block references drawn with their contents.
        var runs = new List<List<Point3d>>();
        var texts = new List<(string Text, Point3d At, double Height)>();
        void Collect(IEnumerable<ObjectId> ids, Matrix3d m)
        {
            foreach (ObjectId id in ids)
            {
                if (id.IsErased) continue;
                switch (tr.GetObject(id, OpenMode.ForRead))
                {
                    case DBText t: texts.Add((t.TextString, t.Position.TransformBy(m), t.Height * m.GetScale())); break;
                    case MText t: texts.Add((t.Text, t.Location.TransformBy(m), t.TextHeight * m.GetScale())); break;
                    case BlockReference b:
                        Collect((BlockTableRecord)tr.GetObject(b.BlockTableRecord, OpenMode.ForRead), m * b.BlockTransform);
                        Collect(b.AttributeCollection, m);
                        break;
                    case Curve c:
                        // Piece by piece: a straight piece by its two ends, an arc in steps of at most 1/16 radian.
                        var run = new List<Point3d>();
                        foreach (Seg s in c.Segs())
                        {
                            int steps = s.IsArc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(s.Sw) * 16)) : 1;
                            for (int i = run.Count == 0 ? 0 : 1; i <= steps; i++) run.Add(s.PointAt((double)i / steps).TransformBy(m));
                        }
                        if (run.Count > 0) runs.Add(run);
                        break;
                }
            }
        }
        Collect((BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead), Matrix3d.Identity);

        var all = runs.SelectMany(r => r).Concat(texts.Select(t => t.At)).ToList();
        if (all.Count == 0) return;
        var win = settings.PlotWindowArea;
        var (x0, y0, x1, y1) = settings.PlotType == PlotType.Window
            ? (win.MinPoint.X, win.MinPoint.Y, win.MaxPoint.X, win.MaxPoint.Y)
            : (all.Min(p => p.X), all.Min(p => p.Y), all.Max(p => p.X), all.Max(p => p.Y));
        double margin = 30, pw = page.PageSize.Width - 2 * margin, ph = page.PageSize.Height - 2 * margin - 20;
        double scale = Math.Min(pw / Math.Max(x1 - x0, 1e-9), ph / Math.Max(y1 - y0, 1e-9));
        PdfPoint P(Point3d p) => new(margin + (p.X - x0) * scale, margin + (p.Y - y0) * scale);
        foreach (var run in runs)
            for (int i = 1; i < run.Count; i++) page.DrawLine(P(run[i - 1]), P(run[i]), 0.5);
        foreach (var (text, at, height) in texts)
            if (text.Length > 0) page.AddText(Plain(text), Math.Clamp(height * scale, 2, 72), P(at), _font!);
    }

    // The letters the standard font can write.
    private static string Plain(string text) => new(text.Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray());

    public void BeginGenerateGraphics(object? parameters) { }
    public void EndGenerateGraphics(object? parameters) { }
    public void EndPage(object? parameters) { }

    public void EndDocument(object? parameters)
    {
        if (_pdf is not null && _file is not null) File.WriteAllBytes(_file, _pdf.Build());
        _pdf = null;
    }

    public void EndPlot(object? parameters) { }

    public void Dispose() { }
}
