/*
 * Rewrites a parsed KML tree in two passes that share one Context. CollectData first walks every
 * folder to gather per-line FAT, HP cover, slack hanger and sling wire data, maps FDT names to
 * numbers, and switches to SF mode when the layout calls for it. ComputeSlingTargets then rescales
 * sling wire pieces to per-FDT override totals. ProcessFolder last recurses depth-first and
 * dispatches on folder name, writing names, descriptions, styles and folder counts from that data.
 * Both passes key line data by the string "FDT {number}/{line part}" built from TryLineFolder, so
 * the collect pass must finish before any folder is rewritten.
 */
using System.Text.RegularExpressions;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;

namespace JalteRo.Core.Kml;

/// <summary>
/// Walks every folder of a parsed KML and stamps names, descriptions,
/// styles and FO colors according to the preset / export mode / overrides.
/// </summary>
public static class KmlPostProcessor
{
    /// <summary>
    /// FoConfigFor indexes this map directly, so the keys 24C/2T, 36C/3T and 48C/4T must stay
    /// present; override lookups fall back to a computed color when a label is missing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> FoConfigColors =
        new Dictionary<string, string>
        {
            ["12C/1T"] = "#00AAFF",
            ["24C/2T"] = "#00FF00",
            ["36C/3T"] = "#FF00FF",
            ["48C/4T"] = "#AA00FF",
            ["72C/6T"] = "#550000",
            ["96C/8T"] = "#FF0000",
            ["144C/12T"] = "#FFFF00",
            ["288C/24T"] = "#FFAA00",
        };

    /// <summary>
    /// Built once at type initialization from the FoConfigColors keys.
    /// </summary>
    public static readonly string[] CableTypes = FoConfigColors.Keys.ToArray();

    /// <summary>
    /// Measured in raw lon/lat degrees, not metres, by MinDistDeg; a slack point this close to any
    /// cable segment counts as lying on that cable.
    /// </summary>
    private const double SlackProximityDeg = 0.0002;

    /// <summary>
    /// Finds the first run of capital letters followed by digits, e.g. "A12" inside "FAT A12".
    /// </summary>
    private static readonly Regex FatTokenRx = new(@"[A-Z]+\d+");
    /// <summary>
    /// ExtractFdtNumber tries this first, so "AB-12.3" yields "12".
    /// </summary>
    private static readonly Regex DashNumDotRx = new(@"-(\d+)\.");
    private static readonly Regex FdtSpaceNumRx = new(@"FDT\s+(\d+)");
    private static readonly Regex DotNumEndRx = new(@"\.(\d+)$");
    private static readonly Regex NumEndRx = new(@"(\d+)$");
    private static readonly Regex CoreCRx = new(@"(\d+)\s*C");
    private static readonly Regex CoreWordRx = new(@"(\d+)\s*CORE");
    /// <summary>
    /// "LINE A - D07" gives the line part "LINE A" and the digits "07", which TryLineFolder
    /// normalizes to "7".
    /// </summary>
    private static readonly Regex MtiLineFolderRx = new(@"^(LINE \S+) - D(\d+)$");
    /// <summary>
    /// Only consulted when the document carries LineFdtNum, which then supplies the FDT number.
    /// </summary>
    private static readonly Regex PlainLineFolderRx = new(@"^LINE \S+$");

    /// <summary>
    /// A null overrides argument becomes a default ExportOverrides, and a null log silences all
    /// warnings.
    /// </summary>
    public static void Process(KmlDocument doc, Preset preset, ExportOverrides? overrides = null,
        Action<string>? log = null)
    {
        // LineFdtNum is copied into the context so that TryLineFolder can map bare "LINE x"
        // folders to the document's single FDT number.
        var ctx = new Context
        {
            Preset = preset,
            Overrides = overrides ?? new ExportOverrides(),
            Log = log,
            LineFdtNum = doc.LineFdtNum
        };
        CollectData(doc, ctx);
        // Must run after CollectData, which fills SlingTotals and SlingLengths.
        ctx.SlingTargets = ComputeSlingTargets(ctx);
        // The root folder itself is never dispatched. Only its descendants are, each with the
        // chain of folder names leading to it.
        ProcessFolder(doc, doc.Root, ctx, new List<string>());
    }

    // ------------------------------------------------------------------
    // First pass: collect FDT names, FAT / HP / slack counts and sling lengths per line.
    // ------------------------------------------------------------------
    private static void CollectData(KmlDocument doc, Context ctx)
    {
        var folders = doc.Root.AllFolders().ToList();

        // SF mode applies when a JOINT CLOSURE folder exists at any depth, or when the root has a
        // direct CABLE folder but no FDT folder.
        if (folders.Any(f => f.Name == "JOINT CLOSURE") ||
            (doc.Root.Folder("FDT") == null && doc.Root.Folder("CABLE") != null))
            ctx.Mode = ExportMode.SF;

        // Placemarks in each FDT folder are numbered 1, 2, 3 in tree order, and the counter
        // restarts for every FDT folder. A repeated name keeps the last number it received.
        foreach (var fdtFolder in folders.Where(f => f.Name == "FDT"))
        {
            int counter = 1;
            foreach (var ph in fdtFolder.AllPlacemarks())
            {
                string phName = ph.Name.Trim();
                ctx.FdtNames[phName] = phName;
                ctx.FdtNameToNum[phName] = counter.ToString(System.Globalization.CultureInfo.InvariantCulture);
                counter++;
                // Mode is already decided above, so in SF mode the first FDT placemark found
                // becomes the subfeeder label.
                if (ctx.Mode == ExportMode.SF && ctx.SfFdtName == null)
                    ctx.SfFdtName = phName;
            }
        }

        foreach (var folder in folders)
        {
            if (!TryLineFolder(folder.Name, ctx, out string fdtNum, out string linePart))
                continue;

            // The same key format is rebuilt by LinePath and ProcessDistributionCable. If the
            // format changes here, lookups there miss silently and fall back to zeros.
            string linePath = $"FDT {fdtNum}/{linePart}";

            var fatFolder = folder.Folder("FAT");
            if (fatFolder != null)
            {
                int fatCount = fatFolder.AllPlacemarks().Count();
                ctx.LineFatCounts[linePath] = fatCount;
                // The split form of TryLineFolder can return an empty number, for example from
                // "LINE A - FDT ", so per-FDT totals skip it.
                if (fdtNum.Length > 0)
                {
                    // Counts add up across all lines of one FDT: lines with 6 and 5 FATs give 11.
                    // ProcessFdtFolder derives the capacity from this sum.
                    ctx.FdtFatCounts[fdtNum] = ctx.FdtFatCounts.GetValueOrDefault(fdtNum) + fatCount;
                    foreach (var fph in fatFolder.AllPlacemarks())
                    {
                        if (fph.Name.Length == 0) continue;
                        // Stops at the first FAT whose FatNames.FdtPrefix differs from its full
                        // name. That prefix becomes both a lookup key for this FDT number and the
                        // FDT's display label. A later line of the same FDT overwrites the label.
                        string prefix = FatNames.FdtPrefix(fph.Name);
                        if (prefix != fph.Name)
                        {
                            ctx.FdtNameToNum[prefix] = fdtNum;
                            ctx.FdtNames[fdtNum] = prefix;
                            break;
                        }
                    }
                }
            }

            var hpCoverFolder = folder.Folder("HP COVER");
            if (hpCoverFolder != null)
            {
                // Each direct subfolder name maps to the number of placemarks beneath it.
                // ProcessBoundary later matches FAT placemark names against these keys.
                var hpPerFat = new Dictionary<string, int>();
                foreach (var fp in hpCoverFolder.Folders)
                    hpPerFat[fp.Name] = fp.AllPlacemarks().Count();
                ctx.HpCoverData[linePath] = hpPerFat;
            }

            var slackFolder = folder.Folder("SLACK HANGER");
            if (slackFolder != null)
            {
                int slackCount = slackFolder.AllPlacemarks().Count();
                int fatDirect = ctx.LineFatCounts.GetValueOrDefault(linePath);
                // ProcessDistributionCable adds one FDT slack unit itself, so this rule makes 9
                // FATs with 10 hangers give 1 + 9 = 10 units rather than 11. It relies on the FAT
                // folder being counted earlier in this same iteration; without a FAT folder, a
                // single hanger becomes 0.
                if (slackCount == fatDirect + 1) slackCount = fatDirect;
                ctx.SlackHangerCounts[linePath] = slackCount;
            }

            var slingFolder = folder.Folder("SLING WIRE");
            if (slingFolder != null)
            {
                // Only direct LineString placemarks with coordinates are measured.
                // ProcessSlingWire applies the same filter and order and pairs pieces by index.
                var lengths = slingFolder.Placemarks
                    .Where(p => p.GeometryType == KmlGeometryType.LineString && p.Coordinates.Count > 0)
                    .Select(p => Geodesy.PathLength(p.Coordinates)).ToList();
                ctx.SlingLengths[linePath] = lengths;
                ctx.SlingTotals[linePath] = lengths.Sum();
            }
        }
    }

    /// <summary>Scales each FDT's sling pieces to its override total; ROUND_HALF_EVEN, residue onto largest remainders.</summary>
    private static Dictionary<string, double> ComputeSlingTargets(Context ctx)
    {
        var byFdt = new Dictionary<string, Dictionary<string, long>>();
        foreach (var (linePath, total) in ctx.SlingTotals)
        {
            // The group key keeps the "FDT " prefix, e.g. "FDT 3" from "FDT 3/LINE A", so
            // Overrides.SlingTotals must be keyed the same way.
            string fdtNum = linePath.Split('/')[0];
            if (!byFdt.TryGetValue(fdtNum, out var group))
                byFdt[fdtNum] = group = new Dictionary<string, long>();
            group[linePath] = total;
        }

        var result = new Dictionary<string, double>();
        foreach (var (fdtNum, group) in byFdt)
        {
            long rawSum = group.Values.Sum();
            // With no override or a zero raw sum, line totals pass through unchanged and
            // SlingPlacemarkLengths stays empty, so raw piece lengths are shown.
            if (!ctx.Overrides.SlingTotals.TryGetValue(fdtNum, out double fdtTarget) || rawSum <= 0)
            {
                foreach (var (p, v) in group) result[p] = v;
                continue;
            }

            // Banker's rounding applies: 120.5 becomes 120 and 121.5 becomes 122.
            long target = (long)Math.Round(fdtTarget, MidpointRounding.ToEven);
            var pieces = group.Keys.SelectMany(p =>
                ctx.SlingLengths.GetValueOrDefault(p, new List<long>()).Select(l => (Path: p, Length: l))).ToList();
            // Worked example: pieces 10, 20 and 30 (raw sum 60) with a target of 100 give exact
            // shares 16.67, 33.33 and 50. Truncation gives 16, 33 and 50, which sum to 99. The
            // residue of 1 goes to the largest fraction (0.67), so the result is 17, 33, 50.
            // Because the sort is stable, equal fractions favour earlier pieces.
            var exact = pieces.Select(r => (double)r.Length * target / rawSum).ToList();
            var scaled = exact.Select(e => (long)e).ToList();
            long residue = target - scaled.Sum();
            foreach (int i in Enumerable.Range(0, pieces.Count)
                         .OrderByDescending(k => exact[k] - scaled[k]).ToList()
                         .Take((int)Math.Max(residue, 0)))
                scaled[i] += 1;

            // Each line's list is reset and refilled in original piece order, which keeps index
            // pairing with ProcessSlingWire intact.
            foreach (var p in group.Keys) ctx.SlingPlacemarkLengths[p] = new List<long>();
            for (int i = 0; i < pieces.Count; i++)
                ctx.SlingPlacemarkLengths[pieces[i].Path].Add(scaled[i]);
            // Line totals are sums of the scaled pieces, so the lines of one FDT add up exactly to
            // the rounded target.
            foreach (var p in group.Keys)
                result[p] = ctx.SlingPlacemarkLengths[p].Sum();
        }
        return result;
    }

    private static void ProcessFolder(KmlDocument doc, KmlFolder folder, Context ctx, List<string> path)
    {
        // A parent is handled before its children are recursed into. Each child gets its own copy
        // of the path, so siblings never share one list.
        foreach (var sub in folder.Folders.ToList())
        {
            var newPath = new List<string>(path) { sub.Name };
            switch (sub.Name)
            {
                case "FDT": ProcessFdtFolder(sub, ctx); break;
                case "FAT": SetCount(sub, "{0} FAT", ctx); break;
                case "HP COVER": ProcessHpCover(sub, ctx); break;
                case "BOUNDARY FAT": ProcessBoundary(sub, ctx, newPath); break;
                case "DISTRIBUTION CABLE": ProcessDistributionCable(sub, ctx, newPath); break;
                case "SLING WIRE": ProcessSlingWire(sub, ctx, newPath); break;
                case "SLACK HANGER":
                    RenameAndCount(sub, ctx.Overrides.ExistingSlackNames, "TOTAL SLACK = {0}", ctx); break;
                case "JOINT CLOSURE":
                    RenameAndCount(sub, ctx.Overrides.ExistingJcNames, "TOTAL JC = {0}", ctx); break;
                default:
                    // Any folder whose name contains POLE gets a pole count. CABLE folders are
                    // rewritten only in SF mode.
                    if (sub.Name.Contains("POLE"))
                        SetCount(sub, "TOTAL POLE = {0}", ctx);
                    else if (sub.Name == "CABLE" && ctx.Mode == ExportMode.SF)
                        ProcessSubfeederCable(sub, ctx, doc);
                    break;
            }
            ProcessFolder(doc, sub, ctx, newPath);
        }
    }

    private static void ProcessFdtFolder(KmlFolder folder, Context ctx)
    {
        var capacityColors = ctx.Preset.FdtCapacityColors;
        var style = ctx.Preset.Style("FDT");
        // Only direct placemarks are styled here, while CollectData numbered every nested
        // placemark.
        foreach (var ph in folder.Placemarks)
        {
            string name = ph.Name.Trim();

            // Resolution order: an exact name match first, then the number of the parent name
            // before the last dot (e.g. "AB.2" takes the number of "AB"), then pattern extraction.
            // A placemark with no number is logged and left unstyled.
            ctx.FdtNameToNum.TryGetValue(name, out string? fdtNum);
            if (name.Contains('.') && ctx.FdtNameToNum.TryGetValue(name[..name.LastIndexOf('.')], out string? parentNum)
                && parentNum.Length > 0)
                fdtNum = parentNum;
            if (string.IsNullOrEmpty(fdtNum))
                fdtNum = ExtractFdtNumber(name);
            if (string.IsNullOrEmpty(fdtNum))
            {
                ctx.Log?.Invoke($"WARNING: Could not extract FDT number from: {name}");
                continue;
            }

            int fatCount = ctx.FdtFatCounts.GetValueOrDefault(fdtNum);
            // A non-empty override keyed "FDT {n}" wins. Otherwise the preset picks a capacity
            // from the FAT total summed in CollectData.
            string capacity = ctx.Overrides.FdtTypes.TryGetValue($"FDT {fdtNum}", out string? ov) && ov.Length > 0
                ? ov : ctx.Preset.CapacityFor(fatCount);
            ph.Description = capacity;
            string color = capacityColors.GetValueOrDefault(capacity, "#AA00FF");

            // The shared style reference is cleared so that only the new inline style applies. It
            // replaces any earlier inline style entirely.
            ph.StyleUrl = null;
            ph.InlineStyle = new KmlInlineStyle
            {
                IconColor = KmlColor.Opaque(color),
                IconScale = style?.IconScale ?? 1.0,
                IconHref = style?.IconHref ?? "http://maps.google.com/mapfiles/kml/shapes/cross-hairs.png",
                LabelColor = KmlColor.Opaque(color),
                LabelScale = style?.LabelScale
            };
        }
    }

    /// <summary>
    /// Each direct subfolder with placemarks gets "N HP", and the parent gets the total. Placemarks
    /// lying directly in HP COVER are not counted. Both descriptions depend on
    /// GenerateFolderDescription.
    /// </summary>
    private static void ProcessHpCover(KmlFolder folder, Context ctx)
    {
        int total = 0;
        foreach (var fp in folder.Folders)
        {
            int c = fp.AllPlacemarks().Count();
            if (c > 0)
            {
                SetDescription(fp, $"{c} HP", ctx);
                total += c;
            }
        }
        if (total > 0) SetDescription(folder, $"{total} HP", ctx);
    }

    private static void ProcessBoundary(KmlFolder folder, Context ctx, List<string> path)
    {
        string? linePath = LinePath(path, ctx);
        // The same warning also fires when the line is found but had no HP COVER folder in the
        // first pass.
        if (linePath == null || !ctx.HpCoverData.TryGetValue(linePath, out var hpPerFat))
        {
            ctx.Log?.Invoke($"WARNING: BOUNDARY folder - line_path not found: {linePath}");
            return;
        }
        foreach (var ph in folder.Placemarks)
        {
            string fatName = ph.Name.Trim();
            // An exact FAT name match is tried first, then the extracted token: "FAT A12" falls
            // back to the HP subfolder named "A12". Zero HP leaves the description untouched.
            int hp = hpPerFat.TryGetValue(fatName, out int exact)
                ? exact
                : hpPerFat.GetValueOrDefault(ExtractFatValue(fatName));
            if (hp > 0)
                ph.Description = FatNames.IsMtiFat(fatName)
                    ? hp.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : $"{hp} HP";
        }
    }

    /// <summary>
    /// Each displayed piece length is the scaled value at the same index when one exists, otherwise
    /// the freshly measured length.
    /// </summary>
    private static void ProcessSlingWire(KmlFolder folder, Context ctx, List<string> path)
    {
        string? linePath = LinePath(path, ctx);
        var targetLengths = linePath != null ? ctx.SlingPlacemarkLengths.GetValueOrDefault(linePath) : null;
        long actualTotal = 0;
        int pieceIdx = 0;
        foreach (var ph in folder.Placemarks.Where(p => p.GeometryType == KmlGeometryType.LineString && p.Coordinates.Count > 0))
        {
            long rawLen = Geodesy.PathLength(ph.Coordinates);
            actualTotal += rawLen;
            long displayLen = targetLengths != null && pieceIdx < targetLengths.Count ? targetLengths[pieceIdx] : rawLen;
            pieceIdx++;
            ph.Name = $"{ctx.Preset.SlingWirePrefix} - {displayLen}m";
            ph.Description = $"{displayLen}m";
        }
        // SlingTargets has an entry for every line that had a SLING WIRE folder in the first pass,
        // so the measured total is used only when no line path resolves.
        double displayTotal = linePath != null && ctx.SlingTargets.TryGetValue(linePath, out double t) ? t : actualTotal;
        SetDescription(folder, $"{FmtLen(displayTotal)}m", ctx);
    }

    private static void ProcessDistributionCable(KmlFolder folder, Context ctx, List<string> path)
    {
        string? linePath = null, linePart = null, fdtNumStr = null;
        // The innermost enclosing line folder wins. Its last word becomes linePart, so "LINE B"
        // gives "B".
        for (int i = path.Count - 1; i >= 0; i--)
        {
            if (TryLineFolder(path[i], ctx, out string fdtNum, out string part))
            {
                linePath = $"FDT {fdtNum}/{part}";
                fdtNumStr = fdtNum;
                linePart = part.Split(' ', StringSplitOptions.RemoveEmptyEntries)[^1];
                break;
            }
        }
        if (linePath == null) return;

        int fatCount = ctx.LineFatCounts.GetValueOrDefault(linePath);
        int slackCount = ctx.SlackHangerCounts.GetValueOrDefault(linePath);

        string? fdtLabelNum = ExtractFdtNumber($"FDT {fdtNumStr}");
        // The label prefers the FDT name recorded from FAT prefixes in CollectData and falls back
        // to "FDT-{n}".
        string fdtLabel = fdtLabelNum != null
            ? ctx.FdtNames.GetValueOrDefault(fdtLabelNum, $"FDT-{fdtLabelNum}")
            : "FDT Unknown";

        // Up to 10 FATs gives 24C/2T, 11–15 gives 36C/3T, and more gives 48C/4T. A line-path
        // override replaces the config, and replaces the color too when the label is known.
        var (foConfig, lineColor) = FoConfigFor(fatCount);
        if (ctx.Overrides.CableTypes.TryGetValue(linePath, out string? ctOv) && ctOv.Length > 0)
        {
            foConfig = ctOv;
            lineColor = FoConfigColors.GetValueOrDefault(ctOv, lineColor);
        }

        double slackLenPerUnit = ctx.Preset.SlackLengthPerUnit;
        double tolPct = ctx.Preset.TolerancePercentage;

        foreach (var ph in folder.Placemarks.Where(p => p.GeometryType == KmlGeometryType.LineString && p.Coordinates.Count > 0))
        {
            long rawLen = Geodesy.PathLength(ph.Coordinates);
            // Worked example: a 1000 route with 9 FAT slacks at 20 per unit and 5% tolerance gives
            // 10 units and 200 of slack, so the route is 1200. Tolerance is ceil(60) = 60, for a
            // total of 1260. A 1234 route would give ceil(61.7) = 62.
            int slackTotal = 1 + slackCount;
            double slackTotalLen = slackTotal * slackLenPerUnit;
            double totalRouteLen = rawLen + slackTotalLen;
            double tolAmount = Math.Ceiling(totalRouteLen * tolPct / 100);
            double totalCableLen = totalRouteLen + tolAmount;

            string cableLen;
            // An override changes only the printed final length. The description still shows the
            // computed route and slack terms.
            if (ctx.Overrides.CableLengths.TryGetValue(linePath, out double clOv))
                cableLen = FmtLen(clOv);
            else
                cableLen = FmtLen(totalCableLen);

            // For an MTI FDT label with a single capital-letter line, the short form pads cores to
            // three digits and numbers the letter: "24C/2T" on line C gives "-024-S03".
            ph.Name = IdParser.IsMtiFdtId(fdtLabel) && linePart.Length == 1 && char.IsAsciiLetterUpper(linePart[0])
                ? $"{fdtLabel}-{Cores(foConfig)}-S{linePart[0] - 'A' + 1:00}"
                : $"{fdtLabel} - CABLE LINE {linePart} - (FO {foConfig}) - AE - {cableLen}m";

            ph.Description =
                $"Total Route : {rawLen}m\n" +
                $"Total Slack : {slackTotal} unit (1 slack FDT & {slackCount} slack FAT) @{FmtLen(slackLenPerUnit)}m\n" +
                $"Toleransi : {FmtLen(tolPct)}%\n" +
                $"Total Length Cable : {rawLen} + {FmtLen(slackTotalLen)} : {FmtLen(totalRouteLen)}m + ({FmtLen(totalRouteLen)}m x {FmtLen(tolPct)}%) = {cableLen}m";

            // An existing inline style is kept and only its line color is set.
            ph.InlineStyle ??= new KmlInlineStyle();
            ph.InlineStyle.LineColor = KmlColor.Opaque(lineColor);
        }
    }

    private static void ProcessSubfeederCable(KmlFolder folder, Context ctx, KmlDocument doc)
    {
        string sfFdtLabel = ctx.SfFdtName ?? "FDT";
        double slackLenPerUnit = ctx.Preset.SlackLengthPerUnit;
        double tolPct = ctx.Preset.TolerancePercentage;

        // Slack hangers are gathered from every SLACK HANGER folder in the document as point
        // positions and assigned to cables by proximity, not by folder nesting.
        var slackHangers = doc.Root.AllFolders()
            .Where(f => f.Name == "SLACK HANGER")
            .SelectMany(f => f.Placemarks)
            .Where(p => p.GeometryType == KmlGeometryType.Point && p.Coordinates.Count > 0)
            .Select(p => p.Coordinates[0])
            .ToList();

        if (slackHangers.Count == 0)
            ctx.Log?.Invoke("WARNING: No SLACK HANGER blocks found in this drawing");

        foreach (var ph in folder.Placemarks.Where(p => p.GeometryType == KmlGeometryType.LineString && p.Coordinates.Count > 0).ToList())
        {
            // An unnamed cable defaults to a 48-core layer name, which FoConfigFromLayer turns
            // into 48C/4T.
            string layerName = ph.Name.Length > 0 ? ph.Name : "FO 48 CORE";
            // Unlike distribution cables, no extra FDT slack unit is added here.
            int slackTotal = SlacksOnCable(ph.Coordinates, slackHangers);
            if (slackTotal == 0)
                ctx.Log?.Invoke($"WARNING: Cable '{layerName}' has no SLACK blocks on its route");
            else if (slackTotal < 2)
                ctx.Log?.Invoke($"WARNING: Cable '{layerName}' has only {slackTotal} SLACK block (minimum recommended: 2)");

            // The markers are read from the placemark's existing description before it is
            // overwritten below.
            var (cableFdtIdOv, cableOltIdOv) = ParseCableFdtOlt(ph.Description);
            string cableId = ParseMarker(ph.Description, "CABLE_ID");
            // The FDT id, taken from the marker or else the first SF FDT name, also keys the
            // length and type overrides.
            string cableFdtId = cableFdtIdOv.Length > 0 ? cableFdtIdOv : sfFdtLabel;

            long rawLen = Geodesy.PathLength(ph.Coordinates);
            double slackTotalLen = slackTotal * slackLenPerUnit;
            double totalRouteLen = rawLen + slackTotalLen;
            double tolAmount = Math.Ceiling(totalRouteLen * tolPct / 100);
            double totalCableLen = totalRouteLen + tolAmount;

            string cableLen;
            if (ctx.Overrides.CableLengths.TryGetValue(cableFdtId, out double clOv))
                cableLen = FmtLen(clOv);
            else
                cableLen = FmtLen(totalCableLen);

            string foConfig;
            if (ctx.Overrides.CableTypes.TryGetValue(cableFdtId, out string? ctOv) && ctOv.Length > 0)
                foConfig = ctOv;
            else
                foConfig = FoConfigFromLayer(layerName);

            // A CABLE_ID marker replaces the whole name. Otherwise an OLT_ID marker prefixes the
            // standard form.
            ph.Name = cableId.Length > 0
                ? cableId
                : cableOltIdOv.Length > 0
                    ? $"{cableOltIdOv} - {cableFdtId} - SUBFEEDER CABLE - (FO {foConfig}) - AE - {cableLen}m"
                    : $"{cableFdtId} - SUBFEEDER CABLE - (FO {foConfig}) - AE - {cableLen}m";

            ph.Description =
                (cableId.Length > 0 ? $"Cable ID : {cableId}\n" : "") +
                $"Total Route : {rawLen}m\n" +
                $"Total Slack : {slackTotal} unit (SLACK) @{FmtLen(slackLenPerUnit)}m\n" +
                $"Toleransi : {FmtLen(tolPct)}%\n" +
                $"Total Length Cable : {rawLen} + {FmtLen(slackTotalLen)} : {FmtLen(totalRouteLen)}m + ({FmtLen(totalRouteLen)}m x {FmtLen(tolPct)}%) = {cableLen}m";
        }
    }

    private static void RenameAndCount(KmlFolder folder, IReadOnlyDictionary<string, string> names, string format, Context ctx)
    {
        if (names.Count > 0)
        {
            foreach (var ph in folder.Placemarks)
            {
                // A placemark is renamed only when its trimmed name maps to a non-empty
                // replacement.
                if (names.TryGetValue(ph.Name.Trim(), out string? newName) && newName.Length > 0)
                    ph.Name = newName;
            }
        }
        SetCount(folder, format, ctx);
    }

    private static void SetCount(KmlFolder folder, string format, Context ctx)
    {
        // Counts nested placemarks. A zero count leaves the folder description as it was.
        int count = folder.AllPlacemarks().Count();
        if (count > 0)
            SetDescription(folder, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, count), ctx);
    }

    private static void SetDescription(KmlFolder folder, string text, Context ctx)
    {
        // Every folder description goes through here, so this flag turns off folder text but never
        // placemark text.
        if (ctx.Overrides.GenerateFolderDescription) folder.Description = text;
    }

    /// <summary>
    /// Three forms are accepted, in order: bare "LINE x" when the document has LineFdtNum, "part -
    /// FDT n" with exactly one separator, and "LINE x - Dnn" with leading zeros dropped. On failure
    /// both outputs are empty.
    /// </summary>
    private static bool TryLineFolder(string name, Context ctx, out string fdtNum, out string linePart)
    {
        fdtNum = linePart = "";
        if (ctx.LineFdtNum is int n && PlainLineFolderRx.IsMatch(name.Trim()))
        {
            linePart = name.Trim();
            fdtNum = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
        // "LINE A - FDT 3" splits into "LINE A" and "3"; a name with two separators yields three
        // parts and falls through.
        var parts = name.Split(" - FDT ");
        if (parts.Length == 2)
        {
            linePart = parts[0].Trim();
            fdtNum = parts[1].Trim();
            return true;
        }
        var m = MtiLineFolderRx.Match(name.Trim());
        if (m.Success)
        {
            linePart = m.Groups[1].Value;
            fdtNum = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
        return false;
    }

    private static string? LinePath(List<string> path, Context ctx)
    {
        // The path includes the folder itself, and the innermost line-folder name wins.
        for (int i = path.Count - 1; i >= 0; i--)
        {
            if (TryLineFolder(path[i], ctx, out string fdtNum, out string linePart))
                return $"FDT {fdtNum}/{linePart}";
        }
        return null;
    }

    public static (string Config, string Color) FoConfigFor(int fatCount)
    {
        string foConfig = fatCount <= 10 ? "24C/2T" : (fatCount <= 15 ? "36C/3T" : "48C/4T");
        return (foConfig, FoConfigColors[foConfig]);
    }

    private static string Cores(string foConfig)
    {
        // Takes the leading integer, zero-padded: "144C/12T" gives "144". Input without leading
        // digits is returned unchanged.
        var m = Regex.Match(foConfig, @"^\s*(\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture).ToString("000", System.Globalization.CultureInfo.InvariantCulture) : foConfig;
    }

    private static string FoConfigFromLayer(string layer)
    {
        string up = layer.ToUpperInvariant();
        // "FO 24 CORE" matches the first pattern and gives "24C/2T". The tube count is integer
        // division by 12, and input with no core count gives 48C/4T.
        var m = CoreCRx.Match(up);
        if (!m.Success) m = CoreWordRx.Match(up);
        if (m.Success && int.TryParse(m.Groups[1].Value, out int cores))
            return $"{cores}C/{cores / 12}T";
        return "48C/4T";
    }

    private static string ExtractFatValue(string name)
    {
        var m = FatTokenRx.Match(name);
        // Without a letters-then-digits token, the whole name is returned.
        return m.Success ? m.Value : name;
    }

    public static string? ExtractFdtNumber(string name)
    {
        // The first matching rule wins: a number between a dash and a dot, then
        // FatNames.MtiFdtNumber, then "FDT n", then digits after the last dot, then any trailing
        // digits. Null is returned when none match.
        var m = DashNumDotRx.Match(name);
        if (m.Success) return m.Groups[1].Value;
        string? mti = FatNames.MtiFdtNumber(name);
        if (mti != null) return mti;
        m = FdtSpaceNumRx.Match(name);
        if (m.Success) return m.Groups[1].Value;
        m = DotNumEndRx.Match(name);
        if (m.Success) return m.Groups[1].Value;
        m = NumEndRx.Match(name);
        return m.Success ? m.Groups[1].Value : null;
    }

    private static (string FdtId, string OltId) ParseCableFdtOlt(string? desc) =>
        (ParseMarker(desc, "FDT_ID"), ParseMarker(desc, "OLT_ID"));

    private static string ParseMarker(string? desc, string key)
    {
        if (string.IsNullOrEmpty(desc)) return "";
        // Reads "##KEY=value##" and trims the value. A value cannot contain '#', and an absent
        // marker gives an empty string.
        var m = Regex.Match(desc, "##" + key + @"=([^#]*)##");
        return m.Success ? m.Groups[1].Value.Trim() : "";
    }

    public static int SlacksOnCable(List<LonLat> cable, IEnumerable<LonLat> slacks)
    {
        if (cable.Count < 2) return 0;
        // Each slack point counts at most once per cable, but a point near two cables counts for
        // both. A cable with fewer than two points has no segments and gets 0.
        return slacks.Count(s => MinDistDeg(s, cable) <= SlackProximityDeg);
    }

    private static double MinDistDeg(LonLat p, List<LonLat> line)
    {
        double best = double.PositiveInfinity;
        // Plain Euclidean distance treats lon and lat as equal axes. A one-point line returns
        // infinity.
        for (int i = 0; i < line.Count - 1; i++)
        {
            var a = line[i]; var b = line[i + 1];
            double dx = b.Lon - a.Lon, dy = b.Lat - a.Lat;
            double len2 = dx * dx + dy * dy;
            double d;
            if (len2 == 0) d = Math.Sqrt(Math.Pow(p.Lon - a.Lon, 2) + Math.Pow(p.Lat - a.Lat, 2));
            else
            {
                // The projection is clamped to the segment: point (0.0001, 0.0001) against segment
                // (0,0)–(0.001,0) gives proj 0.1 and distance 0.0001, within the slack threshold.
                double proj = Math.Max(0, Math.Min(1, ((p.Lon - a.Lon) * dx + (p.Lat - a.Lat) * dy) / len2));
                d = Math.Sqrt(Math.Pow(p.Lon - (a.Lon + proj * dx), 2) + Math.Pow(p.Lat - (a.Lat + proj * dy), 2));
            }
            if (d < best) best = d;
        }
        return best;
    }

    /// <summary>Whole values print without decimals; other values use the round-trip format.</summary>
    public static string FmtLen(double v) =>
        v == Math.Floor(v) && Math.Abs(v) < 1e15
            ? ((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Mutable state filled by CollectData, extended by ComputeSlingTargets and read by the rewrite
    /// handlers. Preset and Overrides are always assigned in Process.
    /// </summary>
    private sealed class Context
    {
        public ExportMode Mode;
        public string? SfFdtName;
        public Preset Preset = null!;
        public ExportOverrides Overrides = null!;
        public Action<string>? Log;
        public int? LineFdtNum;
        /// <summary>
        /// Keyed by bare FDT number; the line maps below are keyed by line path.
        /// </summary>
        public readonly Dictionary<string, int> FdtFatCounts = new();
        public readonly Dictionary<string, int> LineFatCounts = new();
        public readonly Dictionary<string, Dictionary<string, int>> HpCoverData = new();
        public readonly Dictionary<string, int> SlackHangerCounts = new();
        public readonly Dictionary<string, List<long>> SlingLengths = new();
        /// <summary>
        /// Filled only for FDT groups that were rescaled to an override.
        /// </summary>
        public readonly Dictionary<string, List<long>> SlingPlacemarkLengths = new();
        public readonly Dictionary<string, long> SlingTotals = new();
        public Dictionary<string, double> SlingTargets = new();
        /// <summary>
        /// Holds FDT placemark names mapped to themselves, plus FDT numbers mapped to the label
        /// taken from FAT prefixes.
        /// </summary>
        public readonly Dictionary<string, string> FdtNames = new();
        public readonly Dictionary<string, string> FdtNameToNum = new();
    }
}
