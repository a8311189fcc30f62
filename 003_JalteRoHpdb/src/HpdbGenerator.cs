/*
 * Turns a KML drawing into an HP-balancing workbook and returns counts of what it wrote. The KML
 * is parsed and extracted into FDT groups, and each group's FDT type is replaced by any non-blank
 * navigator value supplied in the options. Totals are counted, a geocoder is chosen, and one of
 * two exporters writes the file. A web geocoder this class creates is disposed, and its
 * per-drawing address cache is saved, even when the exporter throws. The other members hand their
 * work to the Mancore, book and BOQ writers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using JalteRo.Core.Hpdb;

namespace JalteRo.Hpdb
{
    /// <summary>
    /// Generates the HP-balancing template from a KML.
    /// </summary>
    public sealed class HpdbGenerator : IHpdbGenerator
    {
        /// <summary>
        /// Null after the parameterless constructor, in which case Generate and LookupAddress each
        /// build and dispose their own WebGeocoder per call.
        /// </summary>
        private readonly IGeocoder _geocoder; // optional override; defaults to the WebGeocoder below

        public HpdbGenerator() { }
        public HpdbGenerator(IGeocoder geocoder) { _geocoder = geocoder; }

        public HpdbResult Generate(string kmlXml, string outputPath, HpdbOptions options, Action<string> log)
        {
            return Generate(XDocument.Parse(kmlXml), outputPath, options, log);
        }

        public HpdbResult Generate(XDocument kml, string outputPath, HpdbOptions options, Action<string> log)
        {
            if (log != null) log("Step 1/3: Extracting data...");
            var data = HpdbExtractor.Extract(kml, options.SourceFileName);
            // Reconcile the FDT type from the ZALMEREL NAVIGATOR values supplied with the options
            var navigator = new Dictionary<string, string>(
                options.FdtTypes ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            // Lookup is keyed by the trimmed FdtId and ignores case, so a navigator entry "fdt-01"
            // matches a group "FDT-01 "; a blank navigator type leaves the extracted type
            // untouched.
            foreach (var g in data.FdtGroups)
            {
                if (navigator.TryGetValue(g.FdtId.Trim(), out var type) && type.Trim().Length > 0)
                {
                    if (!type.Equals(g.FdtType, StringComparison.OrdinalIgnoreCase) && log != null)
                        log("  " + g.FdtId + ": FDT TYPE " + type + " (ZALMEREL NAVIGATOR)");
                    // Both fields are overwritten because the IT exporter derives the port count
                    // from FdtDescription first, so the navigator value must reach it too.
                    g.FdtType = g.FdtDescription = type.Trim();
                }
            }
            int totalFats = 0, totalHps = 0;
            // Summed once here and used both in the log line and in the returned result.
            foreach (var g in data.FdtGroups) { totalFats += g.TotalFats; totalHps += g.TotalHps; }
            if (log != null) log("  Found " + data.FdtGroups.Count + " FDT(s), " + totalFats + " FAT(s), " + totalHps + " Home Pass(es)");

            if (log != null) log("Step 2/3: Geocoding FAT locations and writing the workbook...");
            // Non-null only when nothing was injected, so a non-null value here also means this
            // call owns it and must dispose it.
            var geocoder = _geocoder == null ? new WebGeocoder(BuiltInKeys.GoogleMaps, log) : null;
            // Addresses are cached per drawing and reused on later runs.
            CachedGeocoder cached = geocoder != null && !string.IsNullOrWhiteSpace(options.SourceFileName)
                ? new CachedGeocoder(geocoder, CachedGeocoder.FileFor(options.SourceFileName)) : null;
            // Order of preference: the cache wrapping the web geocoder (only built when nothing
            // was injected and a source file name is given), then the injected geocoder, then the
            // bare web geocoder. An injected geocoder is never cached or disposed here.
            var geo = (IGeocoder)cached ?? _geocoder ?? geocoder;
            // A non-null options.It selects the IT exporter. The finally block saves the cache and
            // disposes the web geocoder even if writing fails, but the hit counts below are logged
            // only after a successful write.
            try
            {
                // Two formats, each its own exporter.
                if (options.It != null)
                    new HpdbItExporter(geo).Write(data, outputPath, options,
                        DefaultCluster(options.SourceFileName), log);
                else
                    new HpdbExporter(geo, options.RandomSeed).Write(data, outputPath, options);
            }
            finally { cached?.Save(); if (geocoder != null) geocoder.Dispose(); }

            // Hits are addresses served from this drawing's cache file; Lookups went to the web
            // geocoder.
            if (cached != null && log != null)
                log(string.Format("  Addresses: {0} from this drawing's cache, {1} looked up",
                    cached.Hits, cached.Lookups));

            if (log != null) log("Step 3/3: Complete - " + Path.GetFileName(outputPath));
            return new HpdbResult { OutputPath = outputPath, Fdts = data.FdtGroups.Count, Fats = totalFats, Homepasses = totalHps };
        }

        /// <summary>The cluster name carried by the source file name. Empty when no file name is given.</summary>
        public static string DefaultCluster(string sourceFileName)
        {
            // A blank name returns "" rather than calling ClusterName, which the IT exporter then
            // treats as no default cluster.
            return string.IsNullOrWhiteSpace(sourceFileName)
                ? "" : JalteRo.Core.Summary.Kop.ClusterName(sourceFileName);
        }

        public IReadOnlyList<HpdbLineKey> ReadLines(string kmlXml)
        {
            return HpdbExtractor.ReadLines(System.Xml.Linq.XDocument.Parse(kmlXml));
        }

        /// <summary>Resolves a single coordinate's address parts.</summary>
        public HpdbAddress LookupAddress(double latitude, double longitude, Action<string> log)
        {
            // A using block on a null resource skips Dispose, so an injected geocoder is used but
            // left open.
            using (var geocoder = _geocoder == null ? new WebGeocoder(BuiltInKeys.GoogleMaps, log) : null)
            {
                var address = (_geocoder ?? (IGeocoder)geocoder).GetFullAddress(latitude, longitude);
                // A coordinate with no address yields null rather than an empty HpdbAddress.
                return address == null ? null : new HpdbAddress(address.Road, address.Subdistrict,
                    address.District, address.City, address.Province, address.PostalCode);
            }
        }

        /// <summary>
        /// Updates a Mancore workbook from the given request.
        /// </summary>
        public MancoreReport UpdateMancore(MancoreRequest request, Action<string> log)
        {
            return MancoreWriter.Update(request, log);
        }

        /// <summary>Sheet names of a workbook.</summary>
        public IReadOnlyList<string> WorkbookSheets(string path)
        {
            return MancoreWriter.Sheets(path);
        }

        /// <summary>
        /// Passes straight through to XlBookWriter with no geocoding or logging.
        /// </summary>
        public void WriteBook(JalteRo.Core.Sisir.XlBook book, string path)
        {
            XlBookWriter.Write(book, path);
        }

        /// <summary>Fills a BOQ pricing workbook.</summary>
        public void FillBoq(JalteRo.Core.Boq.BoqFillRequest request)
        {
            BoqWriter.Fill(request);
        }
    }
}
