using Autodesk.AutoCAD.ApplicationServices;
using JalteRo.Diagnostics;
using JalteRo.Settings;
using JalteRo.UI;
using Window = System.Windows.Window;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace JalteRo.Tools;

/// <summary>
/// Hva dialogen har med seg inn.
/// </summary>
public sealed class KopContext
{
    // ── inn ──────────────────────────────────────────────────
    public string Area { get; init; } = "";            // "2-7"
    /// <summary>
    /// There is no default, so this is null unless set. The same holds for CurrentOnPc, SelectKop
    /// and the callbacks below.
    /// </summary>
    public string Template { get; init; }
    public bool AsBuilt { get; init; }
    public string CurrentStyle { get; init; } = "";    // vilkårlig tekst fra prosjektet
    /// <summary>
    /// Styles and Kops start empty rather than null.
    /// </summary>
    public List<string> Styles { get; init; } = new();
    public string CurrentOnPc { get; init; }            // KopStyles.dwg funnet på PC-en, ellers null
    public bool CurrentNewer { get; init; }             // PC-en er nyere enn den innlåste
    /// <summary>Hente KOP-ene på nytt fra KOP-biblioteket.</summary>
    public Func<List<KopItem>> ReloadKops { get; init; }
    public List<KopItem> Kops { get; init; } = new();
    /// <summary>
    /// This defaults to true, so a context built without setting it allows the editor.
    /// </summary>
    public bool EditorAllowed { get; init; } = true;   // settes av eieren – ikke her
    public bool HasKop { get; init; }                   // malarket har en KOP-blokk
    public string Date { get; init; } = "";             // ---KOPXX----YYMMDD
    public string DefaultStyle { get; init; } = "BLANK"; // i styleteksten
    /// <summary>Nr → pantenes (X, Z) i FDT-en – til replasementet.</summary>
    public Dictionary<int, (double x, double z)> ViewOffsets { get; init; } = new();
    /// <summary>Nr → annoteringsboksens hjørner i ::-koordinater.</summary>
    public Dictionary<int, (double x0, double y0, double x1, double y1)> AnnotationBoxes { get; init; } = new();
    /// <summary>
    /// These callbacks are null unless the owner supplies them. Each takes KOP names as strings and
    /// returns a string.
    /// </summary>
    public Func<string, string, string> RenameKop { get; init; }
    public Func<string, string> DeleteKop { get; init; }
    public Func<string, string> SaveKopToMine { get; init; }
    /// <summary>Huske markeringa etter at lista er bygd på nytt.</summary>
    public string SelectKop { get; init; }
}

/// <summary>Valget dialogen gir: akkurat ett av valgene av gangen.</summary>
public sealed record KopChoice(
    string Area, bool AsBuilt, string Style, string Date,
    bool MakeLayouts, bool ZoomToCopy = false);
