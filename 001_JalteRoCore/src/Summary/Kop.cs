using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalteRo.Core.Summary;

/// <summary>
/// The frame's KOP fields — TITLE, AREA NAME, CLUSTER NAME, Page and Drawing
/// NTE Date. Run as a set, these fields are identical on every KOP of a
/// drawing, so they are derived here instead of being keyed per sheet.
///
/// Pure on purpose — names in, strings out — so the filename parsing and the
/// Page rule are testable without AutoCAD. The KOP never tells us how many
/// FDTs a drawing has, so the caller hands us the total it discovered.
/// </summary>
public static class Kop
{
    /// <summary>The cleaned drawing name used as AREA NAME: a leading project code
    /// or lead-in word ("APD7001-4061" in "APD7001-4061-Kelurahan Campang Raya-Rev 01.dwg")
    /// is cut at the first "-", trailing revision marks and copy tags are dropped,
    /// and the result is upper-cased.</summary>
    public static string AreaName(string fileName) => CleanName(fileName);

    /// <summary>The area name in the older form, with KELURAHAN abbreviated to KEL.</summary>
    public static string OldAreaName(string fileName) =>
        Regex.Replace(CleanName(fileName), @"\bKELURAHAN\b", "KEL.", RegexOptions.IgnoreCase);

    /// <summary>The cluster name: the area name without a leading project code.</summary>
    public static string ClusterName(string fileName) =>
        Regex.Replace(CleanName(fileName), @"^[A-Z]{2,}\d{4,}\s+", "");

    private static string CleanName(string fileName)
    {
        string name = System.IO.Path.GetFileNameWithoutExtension(fileName.Trim()).Trim();
        int sep = name.IndexOf('-');
        // A prefix is only dropped when it reads like a document code or a lead-in
        // word (APD, ABD, AS PLAN, AS BUILT, REROUTE), so hyphenated place names
        // survive when no such prefix precedes them.
        if (sep > 0 && Regex.IsMatch(name.Substring(0, sep),
            @"\b(APD|ABD|AS\s*PLAN|AS\s*BUILT|REROUTE)(?![A-Z])", RegexOptions.IgnoreCase))
            name = name.Substring(sep + 1);
        // Peel every trailing revision mark, in whatever order and count
        // they repeat — "-REV 01-REV 01", "-Revisi 2", a bare "_REV1" — then
        // the (1) copy tags. Repetition is what real exported names carry,
        // and a suffix is the only position this may strip from.
        for (string prev = ""; prev != name; )
        {
            prev = name;
            // Each pass strips one trailing "(n)" or revision mark; the loop repeats until nothing
            // changes, so "-REV 01-REV 01 (1)" loses all three.
            name = Regex.Replace(name, @"(\s*\(\d+\)|[\s_-]+rev(isi)?[\s._-]*\w{0,3})\s*$",
                                 "", RegexOptions.IgnoreCase).Trim();
        }
        // Runs of whitespace collapse to one space before upper-casing.
        return Regex.Replace(name, @"\s+", " ").Trim().ToUpperInvariant();
    }

    private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>The standard drawing scales, ascending.</summary>
    public static readonly int[] Scales =
    {
        100, 200, 250, 500, 750, 1000, 1250, 1500, 2000, 2500, 3000, 4000, 5000,
        6000, 7500, 10000, 15000, 20000, 25000, 50000,
    };

    /// <summary>The smallest standard scale at which the content fits the
    /// viewport on both axes, with <paramref name="margin"/> of spare on each
    /// side; beyond the largest standard scale, the need rounded up to the
    /// next 1,000.</summary>
    public static int FitScale(double width, double height,
                               double vpWidth, double vpHeight, double margin = 0.05)
    {
        // Example: a 200×100 extent in a 0.4×0.25 viewport needs max(500, 400) × 1000 × 1.1 =
        // 550000.
        double need = Math.Max(width / vpWidth, height / vpHeight) * 1000d * (1 + 2 * margin);
        // The 1e-9 slack lets a need equal to a standard scale, despite rounding, pick that scale.
        int scale = Scales.FirstOrDefault(n => n >= need - 1e-9);
        // FirstOrDefault returns 0 when no standard scale is big enough, and that selects the
        // round-up branch.
        return scale > 0 ? scale : ((int)Math.Ceiling(need / 1000d)) * 1000;
    }

    /// <summary>The latitude/longitude KOP cell, as keyed on the manually-prepared
    /// samples: "-1.849612°,107.253674°", six decimals each.</summary>
    public static string Coordinate(double lat, double lon) =>
        lat.ToString("0.000000", Ci) + "°," + lon.ToString("0.000000", Ci) + "°";

    /// <summary>The OLT identifier's number on the KOP: an identifier with at
    /// least two dots loses its last dotted segment (the access suffix);
    /// any other is returned trimmed as it is.</summary>
    public static string OltNumber(string oltId)
    {
        string id = oltId.Trim();
        int cut = id.LastIndexOf('.');
        // "A.B.C" becomes "A.B"; "A.B" stays as is because its only dot is also its first.
        return cut > 0 && id.IndexOf('.') < cut ? id.Substring(0, cut) : id;
    }

    public static Dictionary<string, string> SiteFields(SiteInfo site)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Blank values are left out, so an empty field on the site never overwrites a tag.
        void Put(string tag, string value) { if (value.Trim().Length > 0) fields[tag] = value.Trim(); }
        Put("OLT-NAME", site.OltName);
        Put("OLT-REGION-HUB-NO", site.OltId);
        Put("OLT-NO-NAME", OltNumber(site.OltId));
        // REGION falls back to the OLT name when no city is given.
        Put("REGION", site.City.Trim().Length > 0 ? site.City : site.OltName);
        return fields;
    }

    /// <summary>The FDT number of a KOP field tag such as "FDT2", "FDT 2",
    /// "FDT-2" or "FDT_2", read case-insensitively. Null when the field is not
    /// a job-number cell at all.</summary>
    public static int? FdtField(string tag)
    {
        // Only one or two digits are accepted, so "FDT123" is not read as a job-number cell.
        Match m = Regex.Match(tag.Trim(), @"^FDT[\s_-]*(\d{1,2})$", RegexOptions.IgnoreCase);
        return m.Success ? int.Parse(m.Groups[1].Value, Ci) : null;
    }

    /// <summary>SHEET NAMES are user-settable — the Settings tab accepts any
    /// template carrying a "{N}" token. The token goes through a sentinel so
    /// regex escaping cannot mangle either half of the replacement, and the
    /// match demands a parseable integer.
    ///
    /// A drawing may carry either FDT form regardless of the configured sheet name,
    /// so both the standard "FDT n" and the MTI "Dnn" form are accepted. Returns the
    /// number and whether the sheet uses the MTI form, or null when the name doesn't match.</summary>
    public static (int, bool)? SheetNumber(string name, string template)
    {
        // Control characters stand in for the tokens because Regex.Escape leaves them alone, so
        // they cannot collide with template text.
        const string S = "\u0001", N = "\u0002";
        // "FDT {N}" is masked first; otherwise the bare "{N}" replace would split that run.
        string masked = Regex.Replace(template, "FDT\\s*\\{N\\}", S, RegexOptions.IgnoreCase).Replace("{N}", N);
        string rx = "^"
            + Regex.Escape(masked).Replace(S, @"(?:FDT\s*(?<std>\d+)|D(?<mti>\d{2,3}))")
                                    .Replace(N, @"(?:\s*(?<std>\d+)|D(?<mti>\d{2,3}))")
            + "$";
        Match m = Regex.Match(name.Trim(), rx, RegexOptions.IgnoreCase);
        if (!m.Success)
            return null;
        // The two groups are alternatives, so exactly one of them succeeds once the match is
        // found.
        return m.Groups["mti"].Success
            ? (int.Parse(m.Groups["mti"].Value, Ci), true)
            : (int.Parse(m.Groups["std"].Value, Ci), false);
    }

    /// <summary>
    /// The frame's number rendering — <c>FDT 2</c> for a standard set, <c>D02</c> for an
    /// MTI set. With <paramref name="mti"/> the form is "DNN" (two-digit, zero-padded), otherwise
    /// "FDT N". This is the one place both the KOP's Title placeholder and the sheet name
    /// derive their number, so the two can never disagree within a drawing.
    /// </summary>
    public static string FdtLabel(int fdtNum, bool mti) =>
        mti ? "D" + fdtNum.ToString("00", Ci) : "FDT " + fdtNum;

    /// <summary>
    /// The per-FDT sheet name to write — the configured template with <c>{N}</c> resolved.
    /// In the MTI form (<paramref name="mti"/>) <c>D{N}</c> replaces the template's whole
    /// <c>FDT {N}</c> run, so an MTI sheet is named <c>D01</c> and a standard sheet
    /// <c>FDT 1</c>. Otherwise the token is substituted verbatim.
    /// </summary>
    public static string SheetName(string template, int fdtNum, bool mti)
    {
        // The standard form writes no padding: "FDT {N}" with 2 becomes "FDT 2".
        if (!mti)
            return template.Replace("{N}", fdtNum.ToString(Ci));
        // When the template carries "FDT {N}" in either separator form (space or
        // dash — "FDT {N}", "FDT-{N}") the whole run is dropped so just the bare
        // D-number remains; a bare "{N}" elsewhere is replaced by the D-number too.
        return Regex.Replace(template, @"FDT\s*\{N\}", FdtLabel(fdtNum, mti), RegexOptions.IgnoreCase)
                    .Replace("{N}", FdtLabel(fdtNum, mti));
    }

    /// <summary>
    /// The production title form: "Kelurahan Campang Raya - FDT 2" carries the area name,
    /// a space, a hyphen and the FDT number. In the MTI form (<paramref name="mti"/>) the
    /// FDT segment renders as <c>D02</c> instead — "Campang Raya - D02".
    /// </summary>
    public static string Title(string area, int fdtNum, bool mti = false) =>
        AreaOf(area) + " - " + FdtLabel(fdtNum, mti);

    // --- Title parsing ----------------------------------------------------
    //
    // A TITLE splits into a fixed AREA part and a derived FDT part:
    //   <Area> - [FDT <n> | D<nn>]

    // Shared "end-of-title FDT designator" suffix: either the KOP FDT token
    // ("FDT n") or a hyphen and the MTI form ("D nn"/"Dnn"), both case-insensitive.
    // The digits are a named group so FdtOf can read the number.
    private const string TitleEnd =
        @"(\bFDT\s*(?<n>\d+)|-\s*D(?<n>\d{2,3}))\s*$";

    /// <summary>The area name alone, as foldered exports carry it: the sample
    /// TITLEs append an "FDT n" designation, and reading that as AREA NAME
    /// doubled the suffix onto titles produced downstream.</summary>
    public static string AreaOf(string title) =>
        Regex.Replace(title.Trim(), @"\s*-?\s*" + TitleEnd, "", RegexOptions.IgnoreCase).Trim();

    /// <summary>FDT number carried by a review title, or null when the title
    /// names no FDT — which the review pass reports instead of assuming 1.</summary>
    public static int? FdtOf(string title) =>
        Regex.Match(title.Trim(), TitleEnd, RegexOptions.IgnoreCase)
                .Groups["n"] is { Success: true } n
            ? int.Parse(n.Value, Ci)
            : null;

    /// <summary>True when a title ends in an FDT designation — "FDT n" or "- Dnn".</summary>
    public static bool EndsWithFdt(string line) =>
        Regex.IsMatch(line.Trim(), TitleEnd, RegexOptions.IgnoreCase);

    // --- KOP fields -------------------------------------------------------

    /// <summary>"1 OF 1" style Page field.</summary>
    public static string Page(int index, int total) =>
        $"{index} OF {total}";

    /// <summary>Drawing NTE Date, dd/MM/yyyy as the existing drawings carry it.</summary>
    public static string Date(DateTime d) => d.ToString("dd/MM/yyyy", Ci);

    /// <summary>
    /// Whether the KOP "Drawing Type" field carries an "AS BUILT" designation; a field
    /// without one (e.g. "AS PLAN DRAWING FTTH NETWORK") is not As-Built.
    /// </summary>
    public static bool IsAsBuilt(string drawingField) =>
        Regex.IsMatch(drawingField, @"\bAS[\s-]*BUILT\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Sets the KOP "Drawing Type" field to As-Built (<paramref name="asBuilt"/>) or As-Plan,
    /// replacing the field's first AS PLAN / AS BUILT designation in place and keeping the rest
    /// (e.g. "AS PLAN DRAWING FTTH NETWORK" → "AS BUILT DRAWING FTTH NETWORK"). A field with no
    /// designation at all becomes "&lt;designation&gt; DRAWING FTTH NETWORK".
    /// </summary>
    public static string DrawingType(string current, bool asBuilt)
    {
        string designation = asBuilt ? "AS BUILT" : "AS PLAN";
        var asPlanAsBuilt = new Regex(@"\bAS[\s-]*(PLAN|BUILT)\b", RegexOptions.IgnoreCase);
        // Only the first designation is replaced; any later AS PLAN or AS BUILT text stays
        // untouched.
        return asPlanAsBuilt.IsMatch(current)
            ? asPlanAsBuilt.Replace(current, designation, count: 1)
            : designation + " DRAWING FTTH NETWORK";
    }
}
