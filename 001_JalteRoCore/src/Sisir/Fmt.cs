using System.Globalization;

namespace JalteRo.Core.Sisir;

/// <summary>Shared display formatting for the SISIR engine.</summary>
internal static class Fmt
{
    public static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>Meters, rounded, with '.' thousands separator — the Indonesian mark Release 10's
    /// own examples use ("1.127 m", "2.144 m"): 1127.4 → "1.127".</summary>
    public static string Meters(double m) => System.Math.Round(m).ToString("#,0", Ci).Replace(',', '.');
}
