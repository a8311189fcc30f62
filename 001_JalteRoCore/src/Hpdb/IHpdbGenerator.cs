using JalteRo.Core.Boq;
using JalteRo.Core.Sisir;

namespace JalteRo.Core.Hpdb;

/// <summary>
/// The workbook generators of the HPDB module. The plug-in loads the module on its own and
/// reaches it only through this interface, which both share from the core.
/// </summary>
public interface IHpdbGenerator
{
    /// <summary>Builds the HPDB workbook from a KML document's text.</summary>
    HpdbResult Generate(string kml, string outputPath, HpdbOptions options, Action<string> log);

    /// <summary>The FDT lines found in a KML document's text.</summary>
    IReadOnlyList<HpdbLineKey> ReadLines(string kml);

    /// <summary>The address at a coordinate, or null when none is found.</summary>
    HpdbAddress? LookupAddress(double latitude, double longitude, Action<string>? log = null);

    MancoreReport UpdateMancore(MancoreRequest request, Action<string>? log = null);

    /// <summary>Sheet names of a workbook.</summary>
    IReadOnlyList<string> WorkbookSheets(string path);

    void WriteBook(XlBook book, string path);

    void FillBoq(BoqFillRequest request);
}
