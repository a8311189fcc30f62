using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using JalteRo.Profiles;

namespace JalteRo.Cad;

using Exception = System.Exception;

/// <summary>
/// Publishes layouts to PDF in-process.
/// </summary>
/// <remarks>
/// One <c>PlotEngine</c> publishes every sheet into a single PDF, in the given order. Each
/// layout gets its own settings block, validated against the profile's printer, with its
/// KOP block, sheet frame or limits as the plot window.
///
/// The plot is blocking: background plotting is switched off while it runs, so the file
/// is written when <see cref="Plot"/> returns.
/// </remarks>
public static class PdfPlotter
{
    /// <summary>
    /// Returns the number of sheets published, or 0 when none were requested or none exist in the
    /// drawing.
    /// </summary>
    public static int Plot(
        Database db, IReadOnlyList<string> layouts, string pdf, ToolProfile p, Action<string> log)
    {
        // Checked before BACKGROUNDPLOT or the current layout is touched, so nothing needs
        // restoring when this throws.
        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            throw new InvalidOperationException("AutoCAD is already plotting - wait for it to finish.");
        if (layouts.Count == 0) return 0;

        var present = new List<string>();
        using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var layoutDict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (string name in layouts)
            {
                // A missing layout is logged and skipped, not fatal. The remaining sheets keep
                // their given order.
                if (layoutDict.Contains(name)) present.Add(name);
                else log($"No layout \"{name}\" - skipped.");
            }
        }
        if (present.Count == 0) return 0;

        LayoutManager lm = LayoutManager.Current;
        // The current layout and BACKGROUNDPLOT are restored in the finally block, whatever
        // happens.
        string previous = lm.CurrentLayout;
        object? bgp = Application.GetSystemVariable("BACKGROUNDPLOT");
        // Background plotting returns before the file is written.
        Application.SetSystemVariable("BACKGROUNDPLOT", (short)0);
        try
        {
            using var engine = PlotFactory.CreatePublishEngine();
            var pageInfo = new PlotPageInfo();
            for (int i = 0; i < present.Count; i++)
            {
                // Each layout is made current before its sheet is plotted.
                lm.CurrentLayout = present[i];
                PlotInfo info;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var layout = (Layout)tr.GetObject(lm.GetLayoutId(present[i]), OpenMode.ForRead);
                    // The settings are a separate override copy, so the layout's stored page setup
                    // is not changed.
                    PlotSettings settings = Settings(tr, layout, p, out string note);
                    if (note.Length > 0) log(present[i] + ": " + note);
                    info = new PlotInfo { Layout = layout.ObjectId, OverrideSettings = settings };
                    // With media matching enabled, the validator may substitute the closest media
                    // the device offers.
                    new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);
                    tr.Commit();
                }

                // The document is begun only once, with the first sheet's info, so every page
                // lands in the single file at pdf.
                if (i == 0)
                {
                    engine.BeginPlot(null, null);
                    engine.BeginDocument(
                        info, Path.GetFileNameWithoutExtension(pdf), null, 1, true, pdf);
                }
                // Only the final sheet is flagged as the last page.
                engine.BeginPage(pageInfo, info, i == present.Count - 1, null);
                engine.BeginGenerateGraphics(null);
                engine.EndGenerateGraphics(null);
                engine.EndPage(null);
            }
            engine.EndDocument(null);
            engine.EndPlot(null);
        }
        finally
        {
            Application.SetSystemVariable("BACKGROUNDPLOT", bgp);
            // A failure to restore the layout is swallowed so it cannot mask an exception from the
            // plot.
            try { lm.CurrentLayout = previous; } catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        return present.Count;
    }

    /// <summary>
    /// Plot settings for one sheet: the profile's printer, the profile's paper or else an
    /// A3 paper (full-bleed preferred), and the KOP block as the plot window when there is
    /// one. Without a KOP the sheet frame block is the window, and without that the
    /// layout limits.
    /// </summary>
    static PlotSettings Settings(Transaction tr, Layout layout, ToolProfile p, out string note)
    {
        note = "";
        // The copy starts from the layout's own settings. Only the values set below are
        // overridden.
        var settings = new PlotSettings(layout.ModelType);
        settings.CopyFrom(layout);
        PlotSettingsValidator v = PlotSettingsValidator.Current;
        // The device is set with no media first so the media list below belongs to this printer.
        v.SetPlotConfigurationName(settings, p.PlotDevice, null);
        v.RefreshLists(settings);

        // Paper order: the profile's exact name, then a full-bleed A3 entry, then any name
        // containing "A3".
        var media = v.GetCanonicalMediaNameList(settings).Cast<string>().ToList();
        // "full_bleed_A3_(420.00_x_297.00_MM)" plots the entire sheet; the shorter
        // "A3_(420 x 297 mm mm)" is what most of these printers also offer and clips the
        // border.
        string? paper = media.FirstOrDefault(m => m.Equals(p.PlotPaper, StringComparison.OrdinalIgnoreCase))
            ?? media.FirstOrDefault(m => m.Contains("full_bleed_A3_(420", StringComparison.OrdinalIgnoreCase))
            ?? media.FirstOrDefault(m => m.Contains("A3", StringComparison.OrdinalIgnoreCase));
        if (paper is null)
            throw new InvalidOperationException($"Paper \"{p.PlotPaper}\" is not offered by {p.PlotDevice}.");
        v.SetPlotConfigurationName(settings, p.PlotDevice, paper);
        v.SetPlotPaperUnits(settings, PlotPaperUnit.Millimeters);

        BlockReference? kop = KopLayout.FindKop(tr, layout.BlockTableRecordId, p, OpenMode.ForRead);
        Extents2d window;
        if (kop is not null && KopLayout.Extents(kop) is { } r)
            window = new Extents2d(r.MinPoint.X, r.MinPoint.Y, r.MaxPoint.X, r.MaxPoint.Y);
        else if (KopLayout.FrameExtents(tr, layout.BlockTableRecordId) is { } frame)
        {
            // Without a KOP block the drawing's sheet frame is the plot window.
            window = new Extents2d(frame.MinPoint.X, frame.MinPoint.Y, frame.MaxPoint.X, frame.MaxPoint.Y);
            note = $"no KOP block ({p.KopBlock}) - the sheet frame block is plotted.";
        }
        else
        {
            window = new Extents2d(layout.Limits.MinPoint, layout.Limits.MaxPoint);
            note = $"no KOP block ({p.KopBlock}) - the whole layout is plotted.";
        }
        v.SetPlotWindowArea(settings, window);
        v.SetPlotType(settings, Autodesk.AutoCAD.DatabaseServices.PlotType.Window);

        // Rotation is chosen per sheet: a landscape window on portrait media, or a portrait
        // window on landscape media, is turned 90 degrees. The window is scaled to fit.
        double w = window.MaxPoint.X - window.MinPoint.X, h = window.MaxPoint.Y - window.MinPoint.Y;
        // Orientation comes from the media name. "(297" means the first side is 297 and "_x_420"
        // means the second side is 420. "full_bleed_A3_(420.00_x_297.00_MM)" is therefore
        // landscape.
        bool portrait = paper.Contains("(297", StringComparison.OrdinalIgnoreCase)
            || paper.Contains("_x_420", StringComparison.OrdinalIgnoreCase);
        // Turned only when the orientations differ. A 420 by 297 window on landscape paper is not
        // rotated; on portrait paper it is. A square window counts as landscape.
        bool rotate90 = portrait == (w >= h);
        v.SetPlotRotation(settings, rotate90 ? PlotRotation.Degrees090 : PlotRotation.Degrees000);
        v.SetUseStandardScale(settings, true);
        v.SetStdScaleType(settings, StdScaleType.ScaleToFit);
        v.SetPlotCentered(settings, true);

        // The style is applied only when it is non-blank and listed by AutoCAD. Otherwise a note
        // is added and the layout's own style stays.
        if (p.PlotStyle.Trim().Length > 0
            && v.GetPlotStyleSheetList().Cast<string>().Any(s => s.Equals(p.PlotStyle, StringComparison.OrdinalIgnoreCase)))
        {
            v.SetCurrentStyleSheet(settings, p.PlotStyle);
        }
        else if (p.PlotStyle.Trim().Length > 0)
            note = (note + $" plot style {p.PlotStyle} not found - the layout's own is used.").Trim();

        settings.PrintLineweights = true;
        settings.PlotPlotStyles = true;
        return settings;
    }

    /// <summary>
    /// Gives one layout its printer, paper and plot style: the profile's printer, the
    /// profile's paper or else an A3 paper (full-bleed preferred), rotated for portrait
    /// paper, plotted as a layout at 1:1 from the origin.
    /// </summary>
    public static void SetupSheet(Layout layout, ToolProfile p)
    {
        PlotSettingsValidator v = PlotSettingsValidator.Current;
        v.SetPlotConfigurationName(layout, p.PlotDevice, null);
        v.RefreshLists(layout);
        var media = v.GetCanonicalMediaNameList(layout).Cast<string>().ToList();
        // Same preference as Settings() above: the full-bleed entry is the one that plots
        // the whole sheet; the shorter "A3_(420 x 297 mm mm)" clips the border.
        string paper = media.FirstOrDefault(m => m.Equals(p.PlotPaper, StringComparison.OrdinalIgnoreCase))
            ?? media.FirstOrDefault(m => m.Contains("full_bleed_A3_(420", StringComparison.OrdinalIgnoreCase))
            ?? media.FirstOrDefault(m => m.Contains("A3", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("no A3 paper on " + p.PlotDevice);
        v.SetPlotConfigurationName(layout, p.PlotDevice, paper);
        v.SetPlotPaperUnits(layout, PlotPaperUnit.Millimeters);
        bool portrait = paper.Contains("(297", StringComparison.OrdinalIgnoreCase)
                     || paper.Contains("_x_420", StringComparison.OrdinalIgnoreCase);
        // Unlike Settings(), rotation here depends only on the paper, not on the drawing's shape.
        v.SetPlotRotation(layout, portrait ? PlotRotation.Degrees090 : PlotRotation.Degrees000);
        v.SetPlotType(layout, Autodesk.AutoCAD.DatabaseServices.PlotType.Layout);
        v.SetUseStandardScale(layout, true);
        v.SetStdScaleType(layout, StdScaleType.StdScale1To1);
        v.SetPlotOrigin(layout, new Point2d(0.0, 0.0));
        // An unknown plot style is ignored here without a note.
        if (p.PlotStyle.Trim().Length > 0
            && v.GetPlotStyleSheetList().Cast<string>().Any(s => s.Equals(p.PlotStyle, StringComparison.OrdinalIgnoreCase)))
            v.SetCurrentStyleSheet(layout, p.PlotStyle);
    }
}
