using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Core;
using JalteRo.Core.Export;
using JalteRo.Core.QuantityTakeoff;
using JalteRo.Core.Summary;
using JalteRo.Settings;

namespace JalteRo.Tools;

/// <summary>
/// Er en Design Summary FDT. CAD-uavhengig – faltene fylles fra CAD-laget.
/// </summary>
public sealed class SummaryFdt
{
    public int Num { get; init; }
    public string FdtId { get; init; } = "";
    public bool LayoutExists { get; init; }
    public bool HasTable { get; init; }
    public string Layout { get; init; } = "";
    public (double left, double right)? Location { get; init; }
    public string Title { get; set; } = "";
    public string Address { get; set; } = "";
    public string Note { get; set; } = "";
    public (double x0, double y0, double x1, double y1)? Box { get; init; }
    /// <summary>Kanten til faktabrønnen – det endepunktet som peker hit, ellers startpunktet.</summary>
    public XY? FdtPoint { get; init; }
    /// <summary>MTI-ruta: egen ZALMEREL-tabell, egne MTI-felt.</summary>
    public bool Mti { get; init; }
    /// <summary>
    /// When true, SummaryValues.Prepare marks the cached entry as Pre-abd. It never clears that
    /// mark.
    /// </summary>
    public bool PreAbdOn { get; init; }
    /// <summary>
    /// Final reads the pole, FO and DUCT_ROUTE keys from this, so they must be present unless
    /// typed.
    /// </summary>
    public Dictionary<string, double> Calculated { get; init; } = new();
    /// <summary>Kablene som står i FDTen (navigatoren), nøkkel → tekst.</summary>
    public Dictionary<string, string> NavigatorCable { get; init; } = new();

    public override string ToString() => Kop.FdtLabel(Num, Mti) + "  " + FdtId;
}

/// <summary>Hva Write fikk å gjøre – til rapporten.</summary>
public sealed record SummaryWrite(
    SummaryFdt Fdt,
    Dictionary<string, string> Values,
    string Title,
    string Address);
