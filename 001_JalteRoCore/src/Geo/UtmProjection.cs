using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace JalteRo.Core.Geo
{
    /// <summary>
    /// Inverse Transverse Mercator (UTM) — WGS 84 / UTM coordinates → WGS-84 lon/lat,
    /// using Karney's series.
    /// </summary>
    public sealed class UtmProjection
    {
        // WGS-84 ellipsoid + UTM parameters
        private const double A = 6378137.0;                       // m, equatorial radius
        private const double K0 = 0.9996;                         // scale factor
        private const double F = 1.0 / 298.257223563;             // flattening
        private const double N = F / (2 - F);                     // third flattening

        // ARect = a/(1+n) * (1 + n²/4 + n⁴/64 + n⁶/256)
        private static readonly double ARect = A / (1 + N) * (1 + N * N / 4 + Math.Pow(N, 4) / 64 + Math.Pow(N, 6) / 256);

        // β[1..6] of the inverse series (index 0 unused)
        private static readonly double[] Beta = { 0,
            N / 2 - 2 * N * N / 3 + 37 * Math.Pow(N,3)/96 - Math.Pow(N,4)/360 - 81 * Math.Pow(N,5)/512 + 96199 * Math.Pow(N,6)/604800,
            N * N / 48 + Math.Pow(N,3) / 15 - 437 * Math.Pow(N,4)/1440 + 46 * Math.Pow(N,5)/105 - 1118711 * Math.Pow(N,6)/3870720,
            17 * Math.Pow(N,3) / 480 - 37 * Math.Pow(N,4)/840 - 209 * Math.Pow(N,5)/4480 + 5569 * Math.Pow(N,6)/90720,
            4397 * Math.Pow(N,4) / 161280 - 11 * Math.Pow(N,5) / 504 - 830251 * Math.Pow(N,6)/7257600,
            4583 * Math.Pow(N,5) / 161280 - 108847 * Math.Pow(N,6)/3991680,
            20648693.0 * Math.Pow(N,6) / 638668800
        };

        /// <summary>UTM zone number (1-60); south = southern hemisphere (false-northing 10,000,000 m).</summary>
        private readonly int _zone;
        private readonly bool _south;

        public UtmProjection(int zone, bool south)
        {
            if (zone < 1 || zone > 60) throw new ArgumentOutOfRangeException(nameof(zone));
            _zone = zone;
            _south = south;
        }

        /// <summary>WGS 84 / UTM EPSG code, with or without "EPSG:": 326xx northern, 327xx southern.
        /// "UTM84-51S" style also recognised. Returns null when the code can't be resolved.</summary>
        public static UtmProjection? TryCreate(string code)
        {
            var c = code.Trim().ToUpperInvariant();
            if (c.StartsWith("EPSG:", StringComparison.Ordinal)) c = c.Substring(5);
            if (c.Length == 5 && int.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epsg))
            {
                // The upper bounds are inclusive and 32600 is left out, so zones 1–60 map to EPSG
                // 32601–32660. The southern range works the same way.
                if (epsg > 32600 && epsg <= 32660) return new UtmProjection(epsg - 32600, false);
                if (epsg > 32700 && epsg <= 32760) return new UtmProjection(epsg - 32700, true);
                return null;
            }
            // "UTM84-51S" has length 9. The zone is the text between position 6 and the last
            // letter, so the minimum length of 8 allows a one-digit zone.
            if (c.StartsWith("UTM84-", StringComparison.Ordinal) && c.Length >= 8 && (c[c.Length - 1] == 'N' || c[c.Length - 1] == 'S'))
            {
                if (int.TryParse(c.Substring(6, c.Length - 1 - 6), NumberStyles.Integer, CultureInfo.InvariantCulture, out var z) && z is >= 1 and <= 60)
                    return new UtmProjection(z, c[c.Length - 1] == 'S');
            }
            return null;
        }

        /// <summary>Karney's inverse UTM: (easting, northing) metres → (lon, lat) WGS-84 degrees.</summary>
        public LonLat ToLonLat(double easting, double northing)
        {
            // ξ, η from easting / northing
            double x = easting - 500_000.0;
            // In the southern hemisphere the 10,000,000 m false northing is removed, so y becomes
            // negative south of the equator.
            double y = _south ? northing - 10_000_000.0 : northing;
            double xi = y / (K0 * ARect);
            double eta = x / (K0 * ARect);

            // First series: ξ' = ξ - Σ β·sin(2k ξ)·cosh(2k η)  (k=1..6)
            //              η' = η - Σ β·cos(2k ξ)·sinh(2k η)
            double xiP = xi, etaP = eta;
            for (int k = 1; k <= 6; k++)
            {
                xiP  -= Beta[k] * Math.Sin(2 * k * xi) * Math.Cosh(2 * k * eta);
                etaP -= Beta[k] * Math.Cos(2 * k * xi) * Math.Sinh(2 * k * eta);
            }

            // τ' and the longitude offset from the central meridian
            double tauPrime = Math.Sin(xiP) / Math.Sqrt(Math.Pow(Math.Sinh(etaP), 2) + Math.Pow(Math.Cos(xiP), 2));
            double lamDelta = Math.Atan2(Math.Sinh(etaP), Math.Cos(xiP));

            // Newton iteration for τ = tan φ
            double et = Math.Sqrt(F * (2 - F));     // eccentricity e
            // tau holds tan φ, not an angle. It starts from the conformal τ′ and is refined
            // by Newton steps until the step is below 1e-14.
            double tau = tauPrime;
            for (int i = 0; i < 10; i++)
            {
                double t1 = Math.Sinh(et * Atanh(et * tau / Math.Sqrt(1 + tau * tau)));
                double t2 = tau * Math.Sqrt(1 + t1 * t1) - t1 * Math.Sqrt(1 + tau * tau);
                double deriv = (tauPrime - t2) / Math.Sqrt(1 + t2 * t2) * (1 + (1 - et * et) * tau * tau)
                    / ((1 - et * et) * Math.Sqrt(1 + tau * tau));
                tau += deriv;
                if (Math.Abs(deriv) < 1e-14) break;
            }

            double latDeg = Math.Atan(tau) * 180.0 / Math.PI;
            // The central meridian of the zone is −180 + 6(zone − 1) + 3. For zone 51 this is
            // 123°, and the offset from the series is added to it.
            double lonDeg = (_zone - 1) * 6 - 180 + 3 + lamDelta * 180 / Math.PI;
            return new LonLat(lonDeg, latDeg);
        }

        // Atanh(x) = 0.5 * ln((1+x)/(1-x))
        private static double Atanh(double x) => 0.5 * Math.Log((1 + x) / (1 - x));
    }
}
