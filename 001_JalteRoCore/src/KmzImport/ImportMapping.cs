#region

using JalteRo.Core.Drawing;

#endregion

namespace JalteRo.Core.KmzImport;

/// <summary>
///     A KMZ import mapping: the answers given for each kind of folder, kept so the same layout
///     imports the same way every time. Applying it carries the saved answers over to the rules of a
///     KMZ parsed in a later session without asking again. Folders are matched by name rather than
///     by position.
/// </summary>
public sealed class ImportMapping
{
    /// <summary>The name of the remembered mapping that every import saves to.</summary>
    public const string LastUsed = "Last used";

    /// <summary>The name of the mapping.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    ///     The saved entries: one per kind and geometry, followed by entries for the folders whose
    ///     answers differ from it.
    /// </summary>
    public List<ImportMappingEntry> Entries { get; set; } = [];

    /// <summary>Captures a mapping from rules as they were set in the dialog.</summary>
    /// <param name="name">The name of the mapping.</param>
    /// <param name="rules">The rules.</param>
    public static ImportMapping Capture(string name, IEnumerable<ImportRule> rules)
    {
        // Entries are grouped by kind and geometry together, so a point folder and a line folder
        // that share a kind never share an entry.
        ImportMapping m = new() { Name = name };
        foreach (IGrouping<(string, PlacemarkGeometry), ImportRule> byKind in rules.GroupBy(static r => (r.Kind, r.Geometry)))
        {
            List<ImportRule> list = byKind.ToList();
            // A kind-wide answer is only kept where all the rules of the kind agree on it
            bool? on = list.Select(static r => r.On).Distinct().Count() == 1 ? list[0].On : null;
            ImportMappingEntry entry = new()
            {
                Kind = byKind.Key.Item1,
                Geometry = byKind.Key.Item2.ToString(),
                On = on,

                Draw = SameAcrossKind(r => r.Draw.ToString()),
                Block = SameAcrossKind(r => r.Block),
                Layer = SameAcrossKind(r => r.Layer)
            };
            m.Entries.Add(entry);

            // A kind-wide field is null unless every rule of the kind holds the same value, so
            // Apply leaves that field at the guess for folders with no entry of their own.
            T SameAcrossKind<T>(Func<ImportRule, T> f) where T : class => list.Select(f).Distinct().Count() == 1
                ? f(list[0])
                : null;

            // Folders are grouped case-blind because Apply matches them with OrdinalIgnoreCase, so
            // POLE and Pole share one entry and only the first rule of the group is saved.
            foreach (IGrouping<string, ImportRule> branch in list.GroupBy(static r => r.Folder.ToUpperInvariant()))
            {
                ImportRule r = branch.First();
                // A folder whose answers all equal the kind-wide entry gets no entry of its own,
                // because the kind-wide entry already restores it; a null field on the entry never
                // equals a rule's value, so such folders are always saved.
                if (r.On == on && r.Draw.ToString() == entry.Draw && r.Block == entry.Block && r.Layer == entry.Layer)
                {
                    continue;
                }

                // Folder entries are added after the kind-wide entry, so each kind's list reads as
                // the entry for the whole kind followed by its exceptions.
                m.Entries.Add(new ImportMappingEntry
                {
                    Kind = byKind.Key.Item1,
                    Folder = r.Folder,
                    Geometry = byKind.Key.Item2.ToString(),
                    On = r.On,
                    Draw = r.Draw.ToString(),
                    Block = r.Block,
                    Layer = r.Layer
                });
            }
        }

        return m;
    }

    /// <summary>
    ///     Carries the saved answers over rules that have just been parsed; each rule is reset to its
    ///     guess first and then takes whatever the matching entry kept.
    /// </summary>
    /// <param name="rules">The rules to apply the mapping to.</param>
    /// <returns>The number of rules that had an answer to take.</returns>
    public int Apply(IEnumerable<ImportRule> rules)
    {
        int applied = 0;
        foreach (ImportRule r in rules)
        {
            // The entry for this exact folder first, then the one for the whole kind
            r.Reset();
            string geo = r.Geometry.ToString();
            // A folder entry wins over the kind-wide one, whose Folder is empty; when a kind has
            // two geometries the geometry check keeps their entries apart.
            ImportMappingEntry m = Entries.FirstOrDefault(x =>
                       x.Kind == r.Kind && x.Geometry == geo && x.Folder.Equals(r.Folder, StringComparison.OrdinalIgnoreCase))
                ?? Entries.FirstOrDefault(x => x.Kind == r.Kind && x.Geometry == geo && x.Folder.Length == 0);
            if (m is null)
            {
                continue;
            }

            // The count includes rules whose entry changed nothing, such as a kind-wide entry
            // whose fields are all null.
            applied++;
            if (m.On is { } on)
            {
                r.On = on;
            }

            // A saved draw manner is taken only where it fits the geometry: a point manner for
            // points, a line or area manner otherwise; a name that no longer parses is skipped.
            if (m.Draw is { } d && Enum.TryParse(d, out DrawAs draw) && ImportPlanner.IsPointDraw(draw) == (r.Geometry == PlacemarkGeometry.Point))
            {
                r.Draw = draw;
            }

            if (m.Block is not null)
            {
                r.Block = m.Block;
            }

            if (m.Layer is not null)
            {
                r.Layer = m.Layer;
            }
        }

        return applied;
    }
}

/// <summary>
///     The default blocks and layers the import guesses with.
/// </summary>
public sealed class ImportDefaults
{
    /// <summary>Homepass layer.</summary>
    public string HomepassLayer { get; set; } = "HOMEPASS";
    /// <summary>New pole block.</summary>
    public string NewPoleBlock { get; set; } = "NP7250";
    /// <summary>Existing pole block.</summary>
    public string ExistingPoleBlock { get; set; } = "POLE EXISTING";
    /// <summary>New pole layer.</summary>
    public string NewPoleLayer { get; set; } = "POLE";
    /// <summary>Existing pole layer.</summary>
    public string ExistingPoleLayer { get; set; } = "POLE EXISTING";
    /// <summary>Fat block.</summary>
    public string FatBlock { get; set; } = "FAT NEW";
    /// <summary>Fat layer.</summary>
    public string FatLayer { get; set; } = "FAT";
    /// <summary>Fdt block.</summary>
    public string FdtBlock { get; set; } = "FDT";
    /// <summary>Fdt layer.</summary>
    public string FdtLayer { get; set; } = "FDT";
    /// <summary>Slack block.</summary>
    public string SlackBlock { get; set; } = "SLACK";
    /// <summary>Fat area layer.</summary>
    public string FatAreaLayer { get; set; } = "FAT AREA";
    /// <summary>Sling layer.</summary>
    public string SlingLayer { get; set; } = "SLING";
    /// <summary>Boundary layer.</summary>
    public string BoundaryLayer { get; set; } = "BOUNDARY";
}

/// <summary>
///     What a rule does: whether it draws, in which manner, with which block and on which layer.
/// </summary>
/// <param name="On">On.</param>
/// <param name="Draw">Draw.</param>
/// <param name="Block">Block.</param>
/// <param name="Layer">Layer.</param>
public sealed record RuleSettings(bool On, DrawAs Draw, string Block, string Layer);

/// <summary>
///     One KMZ import rule: the placemarks of one geometry directly inside one folder of the file,
///     with the answers that decide whether they are drawn, in which manner, with which block and on
///     which layer.
/// </summary>
public sealed class ImportRule
{
    /// <summary>Source.</summary>
    public KmlFolder Source { get; init; }

    /// <summary>Path.</summary>
    public IReadOnlyList<string> Path { get; init; } = [];

    /// <summary>The last branch of the path, the folder itself.</summary>
    public string Folder => Path.Count > 0 ? Path[^1] : "";

    /// <summary>The branch above it.</summary>
    public string Parent => Path.Count > 1 ? Path[^2] : "";

    /// <summary>Geometry.</summary>
    public PlacemarkGeometry Geometry { get; init; }

    /// <summary>The placemarks of this geometry in the folder.</summary>
    public List<KmlPlacemark> Items { get; init; } = [];

    /// <summary>Count.</summary>
    public int Count => Items.Count;

    /// <summary>Puts the answers back to the guessed ones.</summary>
    public void Reset()
    {
        // All four answers come from Auto, so Auto must be set before Reset is called, as Walk
        // does.
        On = Auto.On;
        Draw = Auto.Draw;
        Block = Auto.Block;
        Layer = Auto.Layer;
    }

    /// <summary>
    ///     The settings the planner guessed.
    /// </summary>
    public RuleSettings Auto { get; init; }

    /// <summary>On.</summary>
    public bool On { get; set; }

    /// <summary>Draw.</summary>
    public DrawAs Draw { get; set; }

    /// <summary>Block.</summary>
    public string Block { get; set; } = "";

    /// <summary>Layer.</summary>
    public string Layer { get; set; } = "";

    /// <summary>The kind the rule is matched by when a saved mapping is applied.</summary>
    public string Kind { get; init; } = "";
}

/// <summary>
///     The kinds a KMZ folder branch can be, what the rules are matched by when the mapping of a
///     previous file is carried over. A folder that is none of them gets a code made from its
///     geometry and its folder name.
/// </summary>
public static class ImportKinds
{
    /// <summary>The taggings, the mark a home is identified by.</summary>
    public const string Homepass = "HP";
    /// <summary>The poles.</summary>
    public const string Poles = "POLES";
    /// <summary>The cables.</summary>
    public const string Cables = "CABLE";
    /// <summary>The slings.</summary>
    public const string Sling = "SLING";
    /// <summary>The fat areas.</summary>
    public const string FatArea = "FATAREA";
    /// <summary>The FATs, the network boxes.</summary>
    public const string Fat = "FAT";
    /// <summary>The FDTs, the cabinets.</summary>
    public const string Fdt = "FDT";
    /// <summary>The slacks, the loops of cable kept for later work.</summary>
    public const string Slack = "SLACK";
    /// <summary>The cluster boundaries.</summary>
    public const string Cluster = "CLUSTER";
    /// <summary>The order the dialog lists the kinds in.</summary>
    public static readonly string[] Order =
        [Homepass, Poles, Cables, Sling, FatArea, Fat, Fdt, Slack, Cluster];

    /// <summary>The code a rule that is nothing the tool recognises answers to, under its geometry and its own folder.</summary>
    /// <param name="g">Geometry.</param>
    /// <param name="folder">The folder the placemarks come from.</param>
    public static string Other(PlacemarkGeometry g, string folder) =>
        $"other:{g}:{folder.ToUpperInvariant()}";

    /// <summary>Whether a kind code is one made by <see cref="Other" />.</summary>
    /// <param name="kind">Kind.</param>
    public static bool IsOther(string kind) => kind.StartsWith("other:", StringComparison.Ordinal);
    /// <summary>The position of a kind in the order the dialog lists the rules in, the kinds that are not in it after the known ones.</summary>
    /// <param name="kind">Kind.</param>
    public static int Rank(string kind)
    {
        // Unknown kinds, including every Other code, share the rank after the last known kind, so
        // a stable sort keeps them in the order they were found.
        int i = Array.IndexOf(Order, kind);
        return i >= 0 ? i : Order.Length;
    }
}

/// <summary>
///     Decides what the branches of a KMZ become: one rule per folder and geometry, with defaults
///     guessed from the folder's own name.
/// </summary>
public static class ImportPlanner
{
    /// <summary>
    ///     The layer choice that puts each placemark on a layer named after it.
    /// </summary>
    public const string PlacemarkNameLayer = "(placemark name)";
    /// <summary>The layer choice that reads a FO n CORE layer from each line's name.</summary>
    public const string CableCoresLayer = "(FO n CORE from name)";

    /// <summary>
    ///     One rule per geometry that a folder has, in the order point, line, polygon, for the folder
    ///     and all the folders below it.
    /// </summary>
    /// <param name="root">The root folder.</param>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="d">The defaults.</param>
    public static List<ImportRule> Plan(KmlFolder root, string fileName, ImportDefaults d)
    {
        List<ImportRule> rules = [];
        Walk(root, [], fileName, d, rules);
        return rules;
    }

    /// <summary>Walks a folder and its branches.</summary>
    /// <param name="f">The folder to walk.</param>
    /// <param name="parents">The names of the folders above it.</param>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="d">The defaults.</param>
    /// <param name="rules">The rules being built.</param>
    private static void Walk(KmlFolder f, List<string> parents, string fileName, ImportDefaults d, List<ImportRule> rules)
    {
        // A fresh list for each folder, so the rules of one folder do not share a path list with
        // the folders below it.
        List<string> path = [.. parents, f.Name];
        // This fixed order, point then line then polygon, gives a folder's rules that order in the
        // dialog; a geometry the folder has no placemarks of gets no rule.
        foreach (PlacemarkGeometry g in new[] { PlacemarkGeometry.Point, PlacemarkGeometry.Line, PlacemarkGeometry.Polygon })
        {
            List<KmlPlacemark> items = [.. f.Placemarks.Where(p => p.Geometry == g)];
            if (items.Count == 0)
            {
                continue;
            }

            RuleSettings guess = Guess(path, fileName, g, d);
            // KindOf reads the guess, so the guess has to be made first; Reset then copies it into
            // the answers the dialog shows.
            ImportRule r = new() { Source = f, Path = path, Geometry = g, Items = items, Auto = guess, Kind = KindOf(path, fileName, g, guess, d) };
            r.Reset();
            rules.Add(r);
        }

        foreach (KmlFolder child in f.Folders)
        {
            Walk(child, path, fileName, d, rules);
        }
    }

    /// <summary>The guessed answer for a folder's placemarks of one geometry.</summary>
    /// <param name="path">Path.</param>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="g">Geometry.</param>
    /// <param name="d">The defaults.</param>
    public static RuleSettings Guess(IReadOnlyList<string> path, string fileName, PlacemarkGeometry g, ImportDefaults d)
    {
        string leaf = path.Count > 0 ? path[^1] : "";
        // An empty folder name falls back on KMZ IMPORT, and so does a name that is empty after
        // cleaning.
        string layer = ImportPlanner.SafeLayerName(leaf.Length > 0 ? leaf : "KMZ IMPORT");
        switch (g)
        {
            // Poles draw as blocks with their text
            case PlacemarkGeometry.Point when PoleWord.IsMatch(leaf):
                return new RuleSettings(true, DrawAs.BlockText, IsExisting(leaf) ? d.ExistingPoleBlock : d.NewPoleBlock,
                    ImportPlanner.PoleLayer(leaf, d));
            // Network points are offered as blocks or text but left off
            case PlacemarkGeometry.Point when Is(leaf, "FAT"):
                return new RuleSettings(false, DrawAs.Block, d.FatBlock, d.FatLayer);
            case PlacemarkGeometry.Point when Is(leaf, "FDT"):
                return new RuleSettings(false, DrawAs.Block, d.FdtBlock, d.FdtLayer);
            case PlacemarkGeometry.Point when Contains(leaf, "SLACK"):
                return new RuleSettings(false, DrawAs.Block, d.SlackBlock, layer);
            // A folder such as FAT 01 or OLT fails the exact FAT and FDT tests above and ends up
            // here as text on its own layer.
            case PlacemarkGeometry.Point when IsNetworkPoint(leaf):
                return new RuleSettings(false, DrawAs.Text, "", layer);
            // Homepass points come over as text on the homepass layer
            case PlacemarkGeometry.Point when path.Any(p => HomepassWord.IsMatch(p)) || HomepassWord.IsMatch(fileName):
                return new RuleSettings(true, DrawAs.Text, "", d.HomepassLayer);
            case PlacemarkGeometry.Point:
                return new RuleSettings(false, DrawAs.Text, "", layer);
            // Cables go on their core layers, slings on the sling layer, other lines stay off
            case PlacemarkGeometry.Line when Contains(leaf, "CABLE") || Contains(leaf, "KABEL"):
                return new RuleSettings(true, DrawAs.Polyline, "", ImportPlanner.CableCoresLayer);
            case PlacemarkGeometry.Line when Contains(leaf, "SLING"):
                return new RuleSettings(true, DrawAs.Polyline, "", d.SlingLayer);
            case PlacemarkGeometry.Line:
                return new RuleSettings(false, DrawAs.Polyline, "", layer);
            // Fat areas are drawn on their layer, other boundaries and areas stay off
            default:
            {
                // Any geometry that is not a point or a line ends up here; FAT AREA is tested
                // before the plain BOUNDARY check so a fat boundary is not turned off.
                if (Contains(leaf, "BOUNDARY FAT") || Contains(leaf, "FAT AREA"))
                {
                    return new RuleSettings(true, DrawAs.ClosedPolyline, "", d.FatAreaLayer);
                }

                return Contains(leaf, "BOUNDARY")
                    ? new RuleSettings(false, DrawAs.ClosedPolyline, "", d.BoundaryLayer)
                    : new RuleSettings(false, DrawAs.ClosedPolyline, "", layer);
            }
        }
    }

    /// <summary>
    ///     The kind of a folder's placemarks of one geometry, decided by the folder's name and by what
    ///     the guess does with them.
    /// </summary>
    /// <param name="path">Path.</param>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="g">Geometry.</param>
    /// <param name="guess">The guessed settings.</param>
    /// <param name="d">The defaults.</param>
    private static string KindOf(IReadOnlyList<string> path, string fileName, PlacemarkGeometry g, RuleSettings guess, ImportDefaults d)
    {
        string leaf = path.Count > 0 ? path[^1] : "";
        switch (g)
        {
            case PlacemarkGeometry.Point when PoleWord.IsMatch(leaf):
                return ImportKinds.Poles;
            case PlacemarkGeometry.Point when Is(leaf, "FAT"):
                return ImportKinds.Fat;
            case PlacemarkGeometry.Point when Is(leaf, "FDT"):
                return ImportKinds.Fdt;
            case PlacemarkGeometry.Point when Contains(leaf, "SLACK"):
                return ImportKinds.Slack;
            // Homepass is known by what the guess did rather than by the name, so the two tests
            // never disagree.
            case PlacemarkGeometry.Point when guess.On && guess.Layer == d.HomepassLayer:
                return ImportKinds.Homepass;
            case PlacemarkGeometry.Line when guess.Layer == CableCoresLayer:
                return ImportKinds.Cables;
            case PlacemarkGeometry.Line when Contains(leaf, "SLING"):
                return ImportKinds.Sling;
            case not PlacemarkGeometry.Point and not PlacemarkGeometry.Line when guess.On && guess.Layer == d.FatAreaLayer:
                return ImportKinds.FatArea;
            // A cluster boundary is turned off by Guess, but it still gets its own kind so its
            // answer carries over between files.
            case not PlacemarkGeometry.Point and not PlacemarkGeometry.Line when Contains(leaf, "BOUNDARY CLUSTER"):
                return ImportKinds.Cluster;
            // An unknown folder's kind holds its upper-cased name, so its answer carries over only
            // to a folder of the same name.
            default:
                return ImportKinds.Other(g, leaf);
        }
    }

    /// <summary>A folder of points that belong to the network, the FAT boxes, the FDTs, the OLTs and the joints.</summary>
    /// <param name="leaf">Leaf.</param>
    private static bool IsNetworkPoint(string leaf) =>
        Contains(leaf, "FAT") || Contains(leaf, "FDT") || Contains(leaf, "OLT")
        || Is(leaf, "JC") || Contains(leaf, "CLOSURE") || Contains(leaf, "JOINT");

    /// <summary>Whether a folder holds existing things, EXISTING or a bare EXT.</summary>
    /// <param name="folder">Folder.</param>
    private static bool IsExisting(string folder) =>
        Contains(folder, "EXISTING") || ExtWord.IsMatch(folder);

    /// <summary>Whether a name is exactly this word, a FAT area is not a fat.</summary>
    /// <param name="s">The string.</param>
    /// <param name="word">Word.</param>
    private static bool Is(string s, string word) =>
        s.Trim().Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a word is in there, in any case.</summary>
    /// <param name="s">The string.</param>
    /// <param name="word">Word.</param>
    private static bool Contains(string s, string word) =>
        s.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    ///     The default layer of a pole folder: the existing or new pole layer, with PARTNER for an
    ///     existing partner folder, followed by the pole size where the folder name gives one.
    /// </summary>
    /// <param name="folder">Folder.</param>
    /// <param name="d">The defaults.</param>
    public static string PoleLayer(string folder, ImportDefaults d)
    {
        System.Text.RegularExpressions.Match sz = SizeRx.Match(folder);
        // Only the first size is read; for POLE EXISTING 9-2.5 the default layer is POLE EXISTING
        // 9-2.5.
        string size = sz.Success ? " " + sz.Groups[1].Value : "";
        return IsExisting(folder)
            ? Contains(folder, "PARTNER") ? $"{d.ExistingPoleLayer} PARTNER{size}" : d.ExistingPoleLayer + size
            : d.NewPoleLayer + size;
    }

    /// <summary>Reads a fibre count out of a cable's name.</summary>
    /// <param name="name">Name.</param>
    public static string CableLayerFromName(string name)
    {
        System.Text.RegularExpressions.Match m = FoCoresRx.Match(name);
        if (!m.Success)
        {
            // an Mti cable name such as CBO-BPN-D01-864-S01 gives its fibre count after the D number
            m = MtiCableRx.Match(name.Trim());
        }

        // The plain number-and-C pattern is tried only where the name mentions FO, so a name like
        // 12C BOX is not read as a cable.
        if (!m.Success && name.IndexOf("FO", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // a name that mentions FO may still give the count on its own, as in 168C
            m = CoreWordRx.Match(name);
        }

        // A count of zero, or one too big for an int, gives null so the caller can fall back on
        // the folder's layer.
        return m.Success && int.TryParse(m.Groups[1].Value, out int cores) && cores > 0 ? $"FO {cores} CORE" : null;
    }

    /// <summary>
    ///     The layer one placemark goes on: its own name, a FO count read from its name, or the
    ///     rule's layer, falling back on the folder's name where there is nothing to read.
    /// </summary>
    /// <param name="rule">Rule.</param>
    /// <param name="p">The placemark.</param>
    public static string LayerFor(ImportRule rule, KmlPlacemark p)
    {
        string v = rule.Layer.Trim();
        if (v == PlacemarkNameLayer)
        {
            // A placemark with no name takes the folder's name, so the layer is never empty.
            return SafeLayerName(p.Name.Length > 0 ? p.Name : rule.Folder);
        }

        if (v == CableCoresLayer)
        {
            return CableLayerFromName(p.Name) ?? SafeLayerName(rule.Folder);
        }

        return SafeLayerName(v.Length > 0 ? v : rule.Folder);
    }

    /// <summary>A layer name with the characters a layer name cannot hold replaced, at most 255 long.</summary>
    /// <param name="name">Name.</param>
    public static string SafeLayerName(string name)
    {
        System.Text.StringBuilder sb = new(name.Length);
        foreach (char c in name.Trim())
        {
            // Control characters and each character in this set become an underscore; for A/B:C
            // the layer is A_B_C.
            sb.Append("<>/\\\":;?*|,=`".IndexOf(c) >= 0 || char.IsControl(c) ? '_' : c);
        }

        string s = sb.ToString().Trim();
        // The name is cut after replacing, so the limit is counted on the name as it will be
        // stored.
        if (s.Length > 255)
        {
            s = s.Substring(0, 255);
        }

        return s.Length > 0 ? s : "KMZ IMPORT";
    }

    /// <summary>Whether a draw manner places one thing at a point.</summary>
    /// <param name="d">Draw manner.</param>
    public static bool IsPointDraw(DrawAs d) =>
        d is DrawAs.Point or DrawAs.Text or DrawAs.Block or DrawAs.BlockText;

    /// <summary>Whether a draw manner uses the rule's block.</summary>
    /// <param name="d">Draw manner.</param>
    public static bool UsesBlock(DrawAs d) =>
        d is DrawAs.Block or DrawAs.BlockText;

    /// <summary>Matches a bare EXT, the short form of existing.</summary>
    private static readonly System.Text.RegularExpressions.Regex ExtWord =
        new(@"\bEXT\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    /// <summary>Matches a pole folder.</summary>
    private static readonly System.Text.RegularExpressions.Regex PoleWord =
        new("POLE|TIANG", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Matches the taggings, HP, or homepass written out.</summary>
    private static readonly System.Text.RegularExpressions.Regex HomepassWord =
        new(@"(^|[^A-Z0-9])(HP|HOMEPASS|HOME PASS|TAGGING)([^A-Z0-9]|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Matches a pole's size in a folder name, such as 7-4 or 9-2.5.</summary>
    private static readonly System.Text.RegularExpressions.Regex SizeRx = new(@"(\d+-\d+(?:\.\d+)?)");

    /// <summary>Matches a cable's fibre count in its name, the 144 of FO 144C or FO 144 CORE.</summary>
    private static readonly System.Text.RegularExpressions.Regex FoCoresRx =
        new(@"\bFO\s*(\d+)\s*(?:C\b|CORE)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Matches an Mti cable's name, the 864 in CBO-BPN-D01-864-S01.</summary>
    private static readonly System.Text.RegularExpressions.Regex MtiCableRx =
        new(@"^[A-Z]{3}-[A-Z]{3}-D\d{2}-(\d{3})-S\d{2}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>Matches a number followed by C or CORE, for a cable that carries its fibres in its name.</summary>
    private static readonly System.Text.RegularExpressions.Regex CoreWordRx =
        new(@"(\d+)\s*(?:C|CORE)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}
