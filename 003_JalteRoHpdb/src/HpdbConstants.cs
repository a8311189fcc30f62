/*
 * Holds the fixed layout of the HPDB workbook: 62 header names in column order, a header fill
 * colour for each 1-based column, tube colours, column widths, and literal values whose names
 * match some of those headers. HeaderColor, ColumnHeaders and ColumnWidths line up by position.
 * Header index i belongs to column i+1, and its width is the i-th tuple. For example, Province
 * (index 12) is column 13, letter M, with width 12 and colour #CC3300. A column number outside 1
 * to 62 falls through to the yellow default.
 */
using System.Collections.Generic;
using Polyfills;

namespace JalteRo.Hpdb;

/// <summary>
/// Column layout, fixed values and cell styling of the "DataSet HPDB" workbook.
/// </summary>
public static class HpdbConstants
{
    /// <summary>
    /// Title text kept as a constant; it is not one of the 62 column headers.
    /// </summary>
    public const string HeaderTitle = "FIBER CORE ASSIGNMENT";

    // Fixed literal values.
    public const string DistanceFromOlt = "m";
    /// <summary>
    /// Each literal from here down shares its name with a header in ColumnHeaders. For example,
    /// RollOutId matches Roll_Out_ID (column 18, R) and NetworkPresence matches network_presence
    /// (column 60, BH). DistanceFromOlt above has no matching header. All values are strings, so
    /// "3" and "31" stay text.
    /// </summary>
    public const string RollOutId = "-";
    public const string AcquisitionClass = "C";
    public const string AcquisitionTier = "3";
    public const string Competition = "FTTH";
    public const string ProjectId = "2";
    public const string ProjectName = "General Retail";
    public const string ClusterId = "-";
    /// <summary>
    /// The prefix is spelled out in full here, while FormatRoadName abbreviates a leading JALAN in
    /// road names to JLN.
    /// </summary>
    public const string AddressPrefix = "JALAN";
    public const string Block = "-";
    public const string DwellingType = "Single Dwelling Unit";
    public const string HomepassSource = "-";
    public const string OltHostname = "-";
    public const string Installation = "AE";
    public const string Classification = "RFS";
    public const string NetworkPresence = "31";

    /// <summary>Header background colour for a column, 1-based. Unlisted columns are yellow.</summary>
    public static string HeaderColor(int column)
        => HeaderColors.GetValueOrDefault(column, "#FFFF00");

    /// <summary>
    /// There are 62 names in column order, from A (FDT Tray (Front)) to BJ (publish). Header i goes
    /// to 1-based column i+1, the same numbering HeaderColor uses. A header added past 62 gets the
    /// yellow default colour and has no entry in ColumnWidths.
    /// </summary>
    public static readonly string[] ColumnHeaders =
    {
        "FDT Tray (Front)", "FDT Port", "Line", "Capacity", "Tube Colour", "Core Number",
        "FAT ID (Upstream)", "FAT Port (Output)", "Pole ID", "Pole Latitude", "Pole Longitude",
        "FAT Road Name", "Province", "regency_city", "district", "subdistrict", "postalcode",
        "Roll_Out_ID", "acquisition_class", "acquisition_tier", "competition", "project_id",
        "projectName", "Complex_name", "ClusterId", "Clustername", "Commercial_name", "Rw", "Rt",
        "address_prefix", "street", "address_suffix", "sub_address_prefix", "sub_address",
        "sub_address_suffix", "block", "homenumber", "dwelling_type", "building_type",
        "building_property_name", "building_property_location", "floor", "unit",
        "homepass_source", "oltcode", "olthostname", "fdtcode", "fatcode (Downstream)", "RFSDate",
        "Latitude_homepass", "Longitude_homepass", "vendor_homepass_id", "residential_service_ready",
        "sme_service_ready", "enterprise_service_ready", "installation", "availability",
        "classification", "business_case", "network_presence", "wallplate_installation", "publish",
    };

    // Header background colours by column, 1-based.
    private static readonly Dictionary<int, string> HeaderColors = new()
    {
        [1] = "#FFFF00", [2] = "#FFFF00", [3] = "#FFFF00", [4] = "#FFFF00",
        [5] = "#FFFF00", [6] = "#FFFF00", [7] = "#FFFF00", [8] = "#FFFF00",
        [9] = "#FFFF00", [10] = "#FFFF00", [11] = "#FFFF00", [12] = "#FFFF00",
        [13] = "#CC3300", [14] = "#CC3300",
        [15] = "#009900", [16] = "#009900", [17] = "#008000",
        [18] = "#993300", [19] = "#008000", [20] = "#993300",
        [21] = "#008000", [22] = "#993300", [23] = "#993300",
        [24] = "#008000", [25] = "#993300", [26] = "#993300", [27] = "#993300",
        [28] = "#339933", [29] = "#339933",
        [30] = "#008000", [31] = "#008000", [32] = "#969696", [33] = "#969696", [34] = "#969696",
        [35] = "#969696", [36] = "#008000", [37] = "#008000", [38] = "#008000", [39] = "#969696",
        [40] = "#969696", [41] = "#969696", [42] = "#969696", [43] = "#969696",
        [44] = "#008000", [45] = "#008000",
        [46] = "#4472C4",
        [47] = "#993300", [48] = "#993300",
        [49] = "#008000",
        [50] = "#C00000",
        [51] = "#C00000", [52] = "#00B050",
        [53] = "#969696", [54] = "#969696", [55] = "#969696", [56] = "#969696",
        [57] = "#969696", [58] = "#969696", [59] = "#969696", [60] = "#969696",
        [61] = "#969696",
        [62] = "#969696",
    };

    /// <summary>Colours assigned to cable tubes, by tube number.</summary>
    public static readonly Dictionary<int, string> TubeColors = new()
    {
        [1] = "#0070C0", [2] = "#FFC000", [3] = "#00B050", [4] = "#C65911", [5] = "#92D050", [6] = "#00B0F0",
    };

    /// <summary>
    /// Widths by column letter for A through BJ, one per header. Most later columns share 12, while
    /// L, the FAT Road Name column, is the widest at 31.71.
    /// </summary>
    public static readonly (string Column, double Width)[] ColumnWidths =
    {
        ("A", 10.29), ("B", 7.29), ("C", 7.14), ("D", 8.86), ("E", 8.86), ("F", 8.43),
        ("G", 14.57), ("H", 6.86), ("I", 24.14), ("J", 13.29), ("K", 14.71), ("L", 31.71),
        ("M", 12), ("N", 12), ("O", 12), ("P", 12), ("Q", 10), ("R", 10), ("S", 12),
        ("T", 12), ("U", 12), ("V", 12), ("W", 12), ("X", 12), ("Y", 12), ("Z", 12),
        ("AA", 12), ("AB", 12), ("AC", 12), ("AD", 12), ("AE", 12), ("AF", 12), ("AG", 12),
        ("AH", 12), ("AI", 12), ("AJ", 12), ("AK", 15), ("AL", 12), ("AM", 12), ("AN", 12),
        ("AO", 12), ("AP", 12), ("AQ", 12), ("AR", 12), ("AS", 12), ("AT", 12), ("AU", 12),
        ("AV", 12), ("AW", 12), ("AX", 12), ("AY", 12), ("AZ", 12), ("BA", 12), ("BB", 12),
        ("BC", 12), ("BD", 12), ("BE", 12), ("BF", 12), ("BG", 12), ("BH", 12), ("BI", 12),
        ("BJ", 12),
    };
}
