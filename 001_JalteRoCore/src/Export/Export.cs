/*
 * Holds the export data types and the preset and color helpers used to build a KML document.
 * Entities carry grid coordinates (XY), and KmzExporter.ConvertCoordinates fills their WGS84
 * fields before Build. Build passes the entities and a Preset to the KML generator, then
 * post-processes the resulting document in place. Preset.Parse reads a JSON preset and falls back
 * to fixed defaults for any missing or mistyped value. KmlColor turns '#rrggbb' strings into the
 * KML byte order.
 */
using Generator = JalteRo.Core.Kml.KmlGenerator;
using PostProcessor = JalteRo.Core.Kml.KmlPostProcessor;
using static System.Globalization.CultureInfo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using JalteRo.Core.Geo;
using Polyfills;

namespace JalteRo.Core.Export;

/// <summary>
/// Planar coordinate pair that ConvertCoordinates passes to the GridToLonLat delegate as (X, Y).
/// </summary>
public readonly record struct XY(double X, double Y);

/// <summary>
/// Export record for one drawing object. Point is used for point geometry and Vertices for the
/// rest; LonLat and VerticesWgs84 stay empty until ConvertCoordinates runs.
/// </summary>
public sealed class ExportEntity
{
    public string Type { get; init; } = "";
    public int? FdtNum { get; set; }
    public string LineLetter { get; set; } = "";
    public string FatId { get; set; } = "";
    public string Layer { get; set; } = "";
    public XY? Point { get; init; }
    public List<XY> Vertices { get; init; } = new();
    public ExportMode Mode { get; init; }
    public bool Existing { get; init; }
    public string Text { get; set; } = "";
    public string GeometryType { get; init; } = "POINT";
    /// <summary>
    /// Remains null after conversion when Point is null.
    /// </summary>
    public LonLat? LonLat { get; set; }
    public string Classification { get; set; } = "";
    public string Capacity { get; set; } = "";
    /// <summary>
    /// Replaced as a whole on each conversion, with the same order and length as Vertices.
    /// </summary>
    public List<LonLat> VerticesWgs84 { get; set; } = new();
    public string FdtId { get; set; } = "";
    public string OltId { get; set; } = "";
    public string Handle { get; init; } = "";
    public string CableId { get; set; } = "";
}

/// <summary>
/// All location and identification fields are optional and default to null.
/// </summary>
public sealed record ExportWarning(
    WarningKind Kind, string Message, XY? Location = null,
    string? FatId = null, int? Count = null, IReadOnlyList<string>? Handles = null);
public sealed record CableLine(string Fdt, string Line);

/// <summary>
/// Entities and Summary are get-only, so callers fill them in place rather than replacing them.
/// </summary>
public sealed class ExportModel
{
    public ExportMode Mode { get; init; }
    public List<ExportEntity> Entities { get; } = new();
    public ExportSummary Summary { get; } = new();
}

/// <summary>
/// Model-first export: Generate (entities + tree + folder documents) → PostProcess (in-memory XML
/// mutation). No file I/O at any step.
/// </summary>
public static class KmzExporter
{
    /// <summary>
    /// Mutates each entity in place and calls convert once for the point and once per vertex. An
    /// entity with a Point and 3 vertices makes 4 calls. An entity without a Point keeps whatever
    /// LonLat it already had.
    /// </summary>
    public static void ConvertCoordinates(IEnumerable<ExportEntity> entities, GridToLonLat convert)
    {
        foreach (var e in entities)
        {
            if (e.Point is { } p) e.LonLat = convert(p.X, p.Y);
            e.VerticesWgs84 = e.Vertices.Select(v => convert(v.X, v.Y)).ToList();
        }
    }

    public static JalteRo.Core.Kml.KmlDocument Build(IReadOnlyList<ExportEntity> entities, Preset preset,
        string documentName, ExportOverrides? overrides = null,
        System.Action<string>? log = null)
    {
        // Generate must come first because Process mutates the document it returns. With no
        // overrides, empty folders are dropped.
        var doc = Generator.Generate(entities, preset, documentName, log, overrides?.KeepEmptyFolders ?? false);
        PostProcessor.Process(doc, preset, overrides, log);
        return doc;
    }
}

/// <summary>
/// Colors are kept as strings. Scales, width and opacity default to 1.0, and a null LabelScale
/// means the preset gave no usable value.
/// </summary>
public sealed class StyleTemplate
{
    public string? IconHref { get; init; }
    public double IconScale { get; init; } = 1.0;
    public string? IconColor { get; init; }
    public double? LabelScale { get; init; }
    public string? LabelColor { get; init; }
    public string? LineColor { get; init; }
    public double LineWidth { get; init; } = 1.0;
    public string? PolyColor { get; init; }
    public double PolyOpacity { get; init; } = 1.0;
}

/// <summary>Preset values + default thresholds/styles.</summary>
public sealed class Preset
{
    public string Name { get; init; } = "";
    /// <summary>
    /// A list of pairs instead of a dictionary keeps the JSON key order, and Style returns the
    /// first pair whose key matches.
    /// </summary>
    public List<KeyValuePair<string, StyleTemplate>> StyleTemplates { get; } = new();
    public List<string> FolderConfigKeys { get; } = new();
    public double SlackLengthPerUnit { get; init; } = 20.0;
    public double TolerancePercentage { get; init; } = 5.0;
    /// <summary>
    /// When no key matches, FirstOrDefault yields a default pair, so the result is null.
    /// </summary>
    public StyleTemplate? Style(string name) => StyleTemplates.FirstOrDefault(s => s.Key == name).Value;
    public Dictionary<string, string> FdtCapacityColors { get; } = new();
    public string SlingWirePrefix { get; init; } = "SW Messenger 6mm";
    /// <summary>
    /// CapacityFor reads exactly four thresholds and five descriptions, so shorter arrays assigned
    /// here would throw.
    /// </summary>
    public int[] FdtThresholds { get; init; } = { 20, 30, 40, 80 };
    public string[] FdtDescriptions { get; init; } = { "48C", "72C", "96C", "144C", "288C" };
    // count <= threshold_1..4 → description_1..4, otherwise description_5
    public string CapacityFor(int fatCount)
    {
        // The first threshold the count does not exceed wins. With the defaults, 25 fails 20 and
        // passes 30, giving "72C". A count of 81 passes none and gets "288C".
        for (int i = 0; i < 4; i++)
            if (fatCount <= FdtThresholds[i]) return FdtDescriptions[i];
        return FdtDescriptions[4];
    }
    // non-empty FdtDescriptions, first-seen order, duplicates dropped.
    public IEnumerable<string> CapacityOptions() =>
        FdtDescriptions.Where(d => d.Length > 0).Distinct();
    /// <summary>
    /// The unparsed preset text exactly as given to Parse.
    /// </summary>
    public string Json { get; init; } = "";

    /// <summary>From a file path.</summary>
    public static Preset Load(string path) => Parse(File.ReadAllText(path),
        System.IO.Path.GetFileNameWithoutExtension(path));

    /// <summary>Built-in preset shipped as an embedded resource.</summary>
    public static Preset LoadBuiltIn(string name = "MYREP")
    {
        // The resource name is built from the preset name, and a missing resource raises
        // InvalidOperationException.
        var asm = typeof(Preset).Assembly;
        using var res = asm.GetManifestResourceStream($"JalteRo.Core.Presets.{name}.json")
                  ?? throw new InvalidOperationException($"Built-in preset {name} not found");
        using var sr = new StreamReader(res);
        return Parse(sr.ReadToEnd(), name);
    }
    /// <summary>
    /// Strips the namespace prefix and the extension, so "JalteRo.Core.Presets.MYREP.json" yields
    /// "MYREP", which LoadBuiltIn accepts.
    /// </summary>
    public static IEnumerable<string> BuiltInNames() =>
        typeof(Preset).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("JalteRo.Core.Presets.", StringComparison.Ordinal)
                     && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n["JalteRo.Core.Presets.".Length..^".json".Length]);

    /// <summary>
    /// A JSON null root raises InvalidDataException. A missing section gives a null object, so Num
    /// and Str return their defaults. Thresholds are truncated by the int cast, so 20.9 becomes 20.
    /// </summary>
    public static Preset Parse(string json, string name)
    {
        var root = JsonNode.Parse(json)?.AsObject() ?? throw new InvalidDataException("Preset is not a JSON object");
        var ps = root["processing_settings"]?.AsObject();
        var tpl = root["special_processing_templates"]?.AsObject();
        var fc = root["fdt_config"]?.AsObject();
        Preset p = new Preset
        {
            Name = name,
            Json = json,
            SlackLengthPerUnit = Num(ps, "slack_length_per_unit", 20.0),
            TolerancePercentage = Num(ps, "tolerance_percentage", 5.0),
            SlingWirePrefix = Str(tpl?["sling_wire"]?.AsObject(), "prefix", "SW Messenger 6mm"),
            FdtThresholds = new[] {
                (int)Num(fc, "threshold_1", 20), (int)Num(fc, "threshold_2", 30),
                (int)Num(fc, "threshold_3", 40), (int)Num(fc, "threshold_4", 80) },
            FdtDescriptions = new[] {
                Str(fc, "description_1", "48C"), Str(fc, "description_2", "72C"),
                Str(fc, "description_3", "96C"), Str(fc, "description_4", "144C"),
                Str(fc, "description_5", "288C") },
        };
        // preset-key iteration order is preserved
        if (root["style_templates"] is JsonObject st)
            foreach (var (name2, node) in st)
                if (node is JsonObject o)
                    p.StyleTemplates.Add(new(name2, new StyleTemplate
                    {
                        IconHref = o["icon_href"]?.GetValue<string>(),
                        IconScale = Num(o, "icon_scale", 1.0),
                        IconColor = o["icon_color"]?.GetValue<string>(),
                        // a null or non-numeric label_scale stays unset
                        LabelScale = o["label_scale"] is JsonValue lv && lv.TryGetValue<double>(out var lsd) ? lsd : null,
                        LabelColor = o["label_color"]?.GetValue<string>(),
                        LineColor = o["line_color"]?.GetValue<string>(),
                        LineWidth = Num(o, "line_width", 1.0),
                        PolyColor = o["poly_color"]?.GetValue<string>(),
                        PolyOpacity = Num(o, "poly_opacity", 1.0),
                    }));
        // Only the key names of folder_config are kept; their values are ignored.
        if (root["folder_config"] is JsonObject fcfg)
            foreach (var (k, _) in fcfg) p.FolderConfigKeys.Add(k);
        // Entries whose value is not a JSON string are skipped.
        if (tpl?["fdt_capacity_colors"] is JsonObject cc)
            foreach (var (k, v) in cc) if (v is JsonValue jv2 && jv2.TryGetValue<string>(out var s2)) p.FdtCapacityColors[k] = s2;
        return p;
    }

    /// <summary>
    /// A missing key, a JSON null or a value of the wrong JSON type all give def; for example, a
    /// quoted "20" does not read as a number.
    /// </summary>
    internal static double Num(JsonObject? o, string key, double def) =>
        o?[key] is JsonValue v && v.TryGetValue<double>(out var d) ? d : def;
    internal static string Str(JsonObject? o, string key, string def) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : def;
}

/// <summary>
/// '#rrggbb' (+ opacity) → KML aabbggrr.
/// </summary>
public static class KmlColor
{
    /// <summary>
    /// Example: "#112233" with opacity 0.5 gives (int)127.5 = 127, so alpha is "7f" and the result
    /// is "7f332211". Input shorter than six digits yields opaque white, and only the first six
    /// digits are read.
    /// </summary>
    public static string FromHex(string hex, double opacity = 1.0)
    {
        var h = hex.TrimStart('#');
        if (h.Length < 6) return "ffffffff";
        var a = ((int)(opacity * 255)).ToString("x2", InvariantCulture);
        return a + h.Substring(4, 2) + h.Substring(2, 2) + h.Substring(0, 2);
    }

    // always opaque: 'FF' + bb + gg + rr
    public static string Opaque(string hex)
    {
        var h = hex.TrimStart('#');
        // Unlike FromHex, this requires exactly six digits. The "FF" prefix is uppercase, while
        // the color digits keep the case they were given in.
        return h.Length != 6 ? "FFFFFFFF" : "FF" + h.Substring(4, 2) + h.Substring(2, 2) + h.Substring(0, 2);
    }
}
