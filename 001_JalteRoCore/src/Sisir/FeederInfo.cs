using System;
using System.Linq;

namespace JalteRo.Core.Sisir;

/// <summary>What the engineer supplies per feeder: the trunk, the planned length to the
/// fiber distributor point, and the PON/OTB numbering.</summary>
public sealed class FeederInfo
{
    public string OltName { get; set; } = "";
    public string OltCode { get; set; } = "";
    public string PopCode { get; set; } = "";
    public string Feeder { get; set; } = "F01";
    public int FeederCores { get; set; } = 288;
    /// <summary>Optional joint box in between.</summary>
    public string JointBox { get; set; } = "";
    /// <summary>OLT → joint box length (m). Zero when there is no joint box.</summary>
    public double OltToJb { get; set; }

    /// <summary>Joint box → fiber distributor point (m).</summary>
    public double JbToFdt { get; set; }

    /// <summary>Total planned feeder length — what the engineer drew on the station map.</summary>
    public double FeederLength => OltToJb + JbToFdt;
    /// <summary>
    /// Core count of the branch cable; it also appears in the generated sub-feeder name.
    /// </summary>
    public int BranchCores { get; set; } = 144;
    /// <summary>ADSS branch cable name, e.g. S03 (S01–S04 per Release 10).</summary>
    public string SfCable { get; set; } = "";
    public int OtbStart { get; set; } = 1;
    public string PonStart { get; set; } = "0/1/0";
    public string City { get; set; } = "";
    public string Cluster { get; set; } = "";

    /// <summary>
    /// Whitespace-only counts as no joint box.
    /// </summary>
    public bool HasJointBox => JointBox.Trim().Length > 0;

    /// <summary>SF cable name: the given SF cable, otherwise PoP-feeder-cores-C??.</summary>
    public string SubFeederName => SfCable.Trim().Length > 0
        ? SfCable.Trim()
        : string.Join("-",
            new[] { PopCode, Feeder, BranchCores.ToString(System.Globalization.CultureInfo.InvariantCulture), "C??" }
                .Select(p => p.Trim()).Where(p => p.Length > 0));

    /// <summary>
    /// Shallow copy; every field is a string, int or double, so the clone shares nothing that can
    /// be mutated.
    /// </summary>
    public FeederInfo Clone() => (FeederInfo)MemberwiseClone();
}
