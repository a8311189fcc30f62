using System;
using System.Globalization;

namespace JalteRo.Core.Sisir;

/// <summary>Optic güç bütçesi (dBm): alıcıya giden istasyon çıkışı; yayıcı 7 dBm varsayılan.</summary>
public sealed record PowerBudget(
    double TxDbm,            // istasyon OLT çıkışı (dBm)
    double DbPerKm,          // fiber sönümü
    double FdtSplitterDb,    // FDT splitter kaybı
    double FatSplitterDb,    // FAT splitter kaybı
    int Connectors,          // toplam konnektör sayımı
    double ConnectorDb,
    int Splices,
    double SpliceDb)
{
    public static readonly PowerBudget Default = new(7, 0.3, 7.2, 10.5, 4, 0.5, 3, 0.1);

    /// <summary>
    /// With Default this is 7.2 + 10.5 + 4*0.5 + 3*0.1 = 20.0 dB.
    /// </summary>
    public double FixedLoss => FdtSplitterDb + FatSplitterDb + Connectors * ConnectorDb + Splices * SpliceDb;
    /// <summary>
    /// Negative distances count as zero, so fibre loss never adds power. With Default, 1000 m gives
    /// 7 - 0.3 - 20.0 = -13.3 dBm.
    /// </summary>
    public double At(double meters) => TxDbm - Math.Max(0, meters) / 1000.0 * DbPerKm - FixedLoss;

    /// <summary>
    /// Invariant culture fixes the separator as '.' before it is swapped to a comma, e.g. -13.3
    /// becomes "-13,30 dBm".
    /// </summary>
    public static string Format(double dbm) => dbm.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " dBm";
}
