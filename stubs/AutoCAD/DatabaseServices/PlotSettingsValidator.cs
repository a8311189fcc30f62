// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices.PlotSettingsValidator): sets plot settings' device, paper, area and scale.
using System.Collections.Specialized;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Sets the plot values of plot settings (a layout or an override copy). Every device here offers the same ISO A3/A4
/// papers and the plot styles acad.ctb and monochrome.ctb.
/// </summary>
public class PlotSettingsValidator
{
    private static readonly string[] Media =
    [
        "ISO_full_bleed_A3_(420.00_x_297.00_MM)", "ISO_full_bleed_A3_(297.00_x_420.00_MM)",
        "ISO_A3_(420.00_x_297.00_MM)", "ISO_A3_(297.00_x_420.00_MM)", "ISO_full_bleed_A4_(297.00_x_210.00_MM)",
        "ISO_A4_(210.00_x_297.00_MM)",
    ];

    public static PlotSettingsValidator Current { get; } = new();

    /// <summary>Sets the device and, when given, the paper and its size (millimetres, from the name's "(W_x_H_MM)").</summary>
    public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string? mediaName)
    {
        plotSet.PlotConfigurationName = plotDeviceName;
        if (mediaName is null) return;
        plotSet.CanonicalMediaName = mediaName;
        var size = Regex.Match(mediaName, @"\(([\d.]+)_x_([\d.]+)_MM\)");
        if (size.Success)
            plotSet.PlotPaperSize = new Point2d(double.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture),
                double.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    public void RefreshLists(PlotSettings plotSet) { }

    public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet)
    {
        var list = new StringCollection();
        list.AddRange(Media);
        return list;
    }

    public StringCollection GetPlotStyleSheetList()
    {
        var list = new StringCollection();
        list.AddRange(["acad.ctb", "monochrome.ctb"]);
        return list;
    }

    public void SetCurrentStyleSheet(PlotSettings plotSet, string styleSheetName) => plotSet.CurrentStyleSheet = styleSheetName;
    public void SetPlotPaperUnits(PlotSettings plotSet, PlotPaperUnit units) => plotSet.PlotPaperUnits = units;
    public void SetPlotWindowArea(PlotSettings plotSet, Extents2d windowArea) => plotSet.PlotWindowArea = windowArea;
    public void SetPlotType(PlotSettings plotSet, PlotType plotType) => plotSet.PlotType = plotType;
    public void SetPlotRotation(PlotSettings plotSet, PlotRotation plotRotation) => plotSet.PlotRotation = plotRotation;
    public void SetUseStandardScale(PlotSettings plotSet, bool useStandard) => plotSet.UseStandardScale = useStandard;
    public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) => plotSet.StdScaleType = scaleType;
    public void SetPlotCentered(PlotSettings plotSet, bool isCentered) => plotSet.PlotCentered = isCentered;
    public void SetPlotOrigin(PlotSettings plotSet, Point2d origin) => plotSet.PlotOrigin = origin;
}
