using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalteRo.Core.Ids;

namespace JalteRo.Profiles;

/// <summary>
/// The layers, blocks, tags, names and distances of one design standard. The settings window
/// binds every property named in <see cref="Settings.ProfileFields.All"/> by reflection, its
/// editor chosen by the property's type. A new profile holds the MYREP values; distances are in
/// drawing units (m).
/// </summary>
public sealed class ToolProfile
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Name { get; set; } = "MYREP";

    // IDs & layers
    public SchemeChoice Scheme { get; set; } = SchemeChoice.Auto;
    public string KmlPreset { get; set; } = "MYREP";
    /// <summary>Read as (int) by the callers.</summary>
    public double MaxHpPerFat { get; set; } = 16;
    public double MaxDropLength { get; set; } = 150;
    public double MaxPoleToHomepass { get; set; } = 40;
    public double DropJoinTolerance { get; set; } = 2;
    public string FdtLayer { get; set; } = "FDT";
    public string FatLayer { get; set; } = "FAT";
    public string PoleLayerPattern { get; set; } = "POLE*";
    public string CableLayerPattern { get; set; } = "FO * CORE";
    /// <summary>Comma list, matched whole (not as wildcards) by the readers.</summary>
    public string SlingLayers { get; set; } = "SLING";
    public string FatAreaLayer { get; set; } = "FAT AREA";
    public string HomepassLayer { get; set; } = "HOMEPASS";
    public string ArrowLayer { get; set; } = "ARROW";
    public string DenahLayer { get; set; } = "DENAH";

    // Blocks & tags
    public string FdtIdTag { get; set; } = "FDT_ID";
    public string OltIdTag { get; set; } = "OLT_ID";
    public string FatIdTag { get; set; } = "NAME";
    public string FatHpTag { get; set; } = "HP";
    public string JcTag { get; set; } = "NAME";
    public string NewPoleBlock { get; set; } = "NP7250";
    /// <summary>Comma list, see <see cref="ExistingPoleBlockList"/>.</summary>
    public string ExistingPoleBlocks { get; set; } = "POLE EXISTING";
    public string PoleBlock { get; set; } = "POLE";
    public string FatBlock { get; set; } = "FAT NEW";
    public string FdtBlock { get; set; } = "FDT";
    public string FatInfoBlock { get; set; } = "FAT INFO";
    public string FdtInfoBlock { get; set; } = "FDT INFO";
    public string JcBlock { get; set; } = "JC";
    public string SlackBlock { get; set; } = "SLACK";
    public string SlackLayers { get; set; } = "";

    // Auto pole
    public string NewPoleFormat { get; set; } = "MR.{FDTID}.P{N}";
    public string ExistingPoleFormat { get; set; } = "EXT.MR.{FDTID}.P{N}";
    public int PoleNumberDigits { get; set; } = 3;
    public string RenumberStdPoleFormat { get; set; } = "{FDTPREFIX}.P{N}";
    public string RenumberMtiPoleFormat { get; set; } = "{FDTID}-S{S}-{N}";
    public string NewPoleLayer { get; set; } = "POLE";
    public string ExistingPoleLayer { get; set; } = "POLE EXISTING";
    public double PoleTextHeight { get; set; } = 1;
    /// <summary>Empty or missing in the drawing: the drawing's current text style.</summary>
    public string PoleTextStyle { get; set; } = "";
    public double BlockOnPathTolerance { get; set; } = 10;
    public double SlingJoinTolerance { get; set; } = 5;

    // Auto layer
    public double CableVertexTolerance { get; set; } = 1;
    public double StraightAngle { get; set; } = 160;
    public double FdtRadius { get; set; } = 6;
    public double FatRadius { get; set; } = 6;
    public double SlingOnlyRadius { get; set; } = 1;
    public string LayerAtFdt { get; set; } = "POLE 9-4";
    public string LayerAtFatOrTurn { get; set; } = "POLE 7-4";
    public string LayerStraight { get; set; } = "POLE 7-3";

    // Text
    public PoleTextPlacement PoleTextPlacement { get; set; } = PoleTextPlacement.BesideCable;
    public double BesideCableOffset { get; set; } = 1;
    public double BelowPoleOffset { get; set; } = 2.5;

    // FAT area
    public double FatAreaWidth { get; set; } = 0;
    public double FatAreaInset { get; set; } = 0.5;
    public double FatAreaGapClose { get; set; } = 1;
    public double FatAreaReach { get; set; } = 40;
    public double FatAreaBridge { get; set; } = 4;
    public double FatAreaMaxBridge { get; set; } = 12;
    public bool FatAreaAddWithoutArrow { get; set; } = true;
    public double FatAreaFallbackBox { get; set; } = 6;

    // Design summary
    public string SummaryLayer { get; set; } = "DESIGN SUMMARY";
    public string SummaryLayout { get; set; } = "FDT {N}";
    public string KopBlock { get; set; } = "KOP*";
    public string KopStyle { get; set; } = "BLANK";

    // DENAH lots
    public string DenahLotLayer { get; set; } = "DENAH LOT";
    public double LotDepth { get; set; } = 25;
    public double LotMeetWithin { get; set; } = 50;
    public double LotHalfWidth { get; set; } = 5;
    public double LotMaxHalfWidth { get; set; } = 6;
    public double LotMaxRoadDistance { get; set; } = 35;
    public double LotFrontage { get; set; } = 5;
    public double LotParallelMin { get; set; } = 2;
    public double LotMinWidth { get; set; } = 4;

    // PDF plot
    public string PlotDevice { get; set; } = "DWG To PDF.pc3";
    public string PlotPaper { get; set; } = "ISO_full_bleed_A3_(420.00_x_297.00_MM)";
    /// <summary>Empty: each layout's own plot style.</summary>
    public string PlotStyle { get; set; } = "";

    // Diagram sisir (the core's SisirRules and PowerBudget.Default)
    public int SisirCoresPerFat { get; set; } = 2;
    public int SisirFatsPerTube { get; set; } = 5;
    public int SisirCoresPerTube { get; set; } = 12;
    public int SisirSplitterOutputs { get; set; } = 4;
    public int SisirOutputsPerFat { get; set; } = 2;
    public string SisirSpareCores { get; set; } = "";
    public double SisirTxDbm { get; set; } = 7;
    public double SisirDbPerKm { get; set; } = 0.3;
    public double SisirFdtSplitterDb { get; set; } = 7.2;
    public double SisirFatSplitterDb { get; set; } = 10.5;
    public int SisirConnectors { get; set; } = 4;
    public double SisirConnectorDb { get; set; } = 0.5;
    public int SisirSplices { get; set; } = 3;
    public double SisirSpliceDb { get; set; } = 0.1;

    // BOQ, Mancore
    /// <summary>Empty: the built-in BoQ NRO workbook.</summary>
    public string BoqTemplate { get; set; } = "";
    public string MancoreSpareRows { get; set; } = "";

    // Annotation copy
    public string AnnotationLayer { get; set; } = "ANNOTATION";
    public double AnnotationMargin { get; set; } = 20;
    public double AnnotationGap { get; set; } = 50;
    public bool HomepassFit { get; set; } = true;
    public double HomepassFitMargin { get; set; } = 0.3;
    public double HomepassFitMinScale { get; set; } = 0.5;
    public double AnnotationInfoDistance { get; set; } = 50;
    public double AnnotationInfoGap { get; set; } = 5;

    // ABD annotation
    public string AbdLayout { get; set; } = "SLD";
    public string AbdSheet { get; set; } = "ABD";
    public string AbdDistanceTag { get; set; } = "DISTANCE";
    public string AbdLossTag { get; set; } = "LOSS";
    public string AbdFdtLayout { get; set; } = "FDT LAYOUT";
    public string AbdMainCore { get; set; } = "MAIN CORE";
    public string AbdDiagramLayer { get; set; } = "DIAGRAM";

    // SF annotation copy
    public string SfFdtInfoText { get; set; } = "{FDT}\\PHP: {HP}\\PFAT: {FAT}\\P{COORD}";
    public string SfFdtInfoLayer { get; set; } = "SF FDT INFO";
    public string SfClosureTag { get; set; } = "JC {CAP}";
    public string SfClosureText { get; set; } = "{ID}\\P{COORD}\\P{SPLICE}";
    public string SfSpliceLine { get; set; } = "{FDT} {CAP}";
    public string SfClosureLayer { get; set; } = "SF CLOSURE";
    public string SfCoilBlock { get; set; } = "COIL";
    public double SfCoilScale { get; set; } = 1;
    public string SfCoilLayer { get; set; } = "SF COIL";
    public string SfSlackLength { get; set; } = "20";
    public string SfCoilMarking { get; set; } = "{CORES} CORE {TUBES} TUBE";
    public string SfCoilIdentity { get; set; } = "";
    public double SfInfoDistance { get; set; } = 20;
    public double SfInfoTextHeight { get; set; } = 2;
    public string SfSheetName { get; set; } = "SHEET {N}";
    public string SfKeymapSheet { get; set; } = "KEYMAP";
    public double SfSheetScale { get; set; } = 1000;
    public double SfSheetMargin { get; set; } = 10;
    public string SfSheetFrameLayer { get; set; } = "SF SHEET FRAME";

    // Cleanup, Auto arrows
    public double FatAbovePoleOffset { get; set; } = 3;
    public double AutoArrowCheckDrop { get; set; } = 120;
    public double AutoArrowMaxSpan { get; set; } = 60;
    public double AutoArrowRoadReach { get; set; } = 9;
    public double AutoArrowJunctionReach { get; set; } = 30;
    public bool AutoArrowMarkColors { get; set; } = true;
    public double InfoSearchRadius { get; set; } = 10;
    public double InfoBlockScale { get; set; } = 1;
    public double InfoBoundaryOffset { get; set; } = 10;
    public double InfoDeleteBuffer { get; set; } = 1;
    public string FatInfoLayer { get; set; } = "FAT INFO";
    public string FdtInfoLayer { get; set; } = "FDT INFO";

    /// <summary>Pole layer -> visibility state of the pole block placed on it by the cleanup.</summary>
    public Dictionary<string, string> PoleVisibility { get; set; } = new();

    /// <summary>The ID scheme the profile forces; null for Auto (detect from the drawing).</summary>
    [JsonIgnore]
    public IdScheme? FixedScheme => Scheme switch
    {
        SchemeChoice.Std => IdScheme.Std,
        SchemeChoice.Mti => IdScheme.Mti,
        _ => null,
    };

    [JsonIgnore]
    public List<string> ExistingPoleBlockList => Split(ExistingPoleBlocks);

    [JsonIgnore]
    public List<string> SlingLayerList => Split(SlingLayers);

    private static List<string> Split(string list) =>
        list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    /// <summary>The profile as indented JSON, properties in declaration order: equal profiles give equal text.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>A profile from <see cref="ToJson"/> text; properties it lacks keep the MYREP values.</summary>
    public static ToolProfile? FromJson(string json) => JsonSerializer.Deserialize<ToolProfile>(json, Json);

    public ToolProfile Clone() => FromJson(ToJson())!;

    /// <summary>The profiles that ship with the plug-in: MYREP (the default active one) and OBRITEC.</summary>
    public static List<ToolProfile> BuiltIns() => [new ToolProfile(), Obritec()];

    public static ToolProfile Obritec() => new()
    {
        Name = "OBRITEC",
        KmlPreset = "OBRITEC",
        NewPoleFormat = "{FDTPREFIX}.P{N}",
    };

    /// <summary>
    /// A pole name from a format: {N} the number padded to <see cref="PoleNumberDigits"/>,
    /// {FDTID} the FDT's ID, {FDTPREFIX} that ID before its last dot, {FDT} the FDT number and
    /// {S} the segment (LINE), both two digits.
    /// </summary>
    public string FormatPole(string format, int n, int fdtNum, int segment, string fdtId) => format
        .Replace("{FDTPREFIX}", IdParser.ExtractFdtPrefix(fdtId))
        .Replace("{FDTID}", fdtId)
        .Replace("{FDT}", fdtNum.ToString("00", CultureInfo.InvariantCulture))
        .Replace("{S}", segment.ToString("00", CultureInfo.InvariantCulture))
        .Replace("{N}", n.ToString("D" + PoleNumberDigits, CultureInfo.InvariantCulture));

    /// <summary>
    /// A stored NEW pole format brought up to the current placeholders. The formats this code
    /// knows are all current, so it comes back as it is.
    /// </summary>
    public static string UpgradePoleFormat(string format) => format;
}
