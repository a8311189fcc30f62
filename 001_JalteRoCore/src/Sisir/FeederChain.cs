using System.Collections.Generic;
using System.Linq;

namespace JalteRo.Core.Sisir;

/// <summary>
/// The feeder/JB header is single-valued per workbook, so propagating across an
/// OLT's FDT blocks must preserve it — then can only renumber the per-FDT fields.
/// </summary>
public static class FeederChain
{
    /// <summary>Copy everything except the per-start fields (OTB / PON).</summary>
    public static void CopyShared(FeederInfo from, FeederInfo to)
    {
        to.OltName = from.OltName;
        to.OltCode = from.OltCode;
        to.PopCode = from.PopCode;
        to.Feeder = from.Feeder;
        to.FeederCores = from.FeederCores;
        to.JointBox = from.JointBox;
        to.BranchCores = from.BranchCores;
        to.OltToJb = from.OltToJb;
        to.JbToFdt = from.JbToFdt;
        to.City = from.City;
        to.Cluster = from.Cluster;
    }

    /// <summary>Splitter count = largest split ratio among the FDT's FATs.</summary>
    public static int Splitters(SisirFdt fdt) =>
        fdt.Fats.Select(f => f.Splitter).DefaultIfEmpty(0).Max();

    /// <summary>Installed fibre cores the optical path of this FDT needs.</summary>
    public static int FeederCores(SisirFdt fdt, SisirRules? rules) =>
        Splitters(fdt) + (rules?.SpareFeederCores.Count ?? 0);

    /// <summary>
    /// Re-stamp an OLT's FDT blocks: shared header from the typical block; only
    /// the optical start renumbers, chaining from the previous block's tail.
    /// Blocks must be in sheet order.
    /// </summary>
    public static void Apply(
        IReadOnlyList<(SisirFdt Fdt, FeederInfo Info)> list,
        FeederInfo typical,
        SisirRules? rules = null)
    {
        for (var i = 0; i < list.Count; i++)
        {
            var (fdt, info) = list[i];
            // The typical block is itself left alone; every other block gets its shared fields
            // overwritten.
            if (!ReferenceEquals(info, typical)) CopyShared(typical, info);
            if (i == 0)
            {
                info.OtbStart = typical.OtbStart;
                info.PonStart = typical.PonStart;
            }
            else
            {
                var (pf, pi) = list[i - 1];
                // Each block's OTB start follows on from the previous one, e.g. a start of 1 with
                // 8 splitters plus 2 spare cores gives 11 for the next block.
                info.OtbStart = pi.OtbStart + FeederCores(pf, rules);
                // PON numbering continues one port past the previous block's splitter count.
                info.PonStart = ManagementCore.PonPort(pi, Splitters(pf) + 1);
            }
        }
    }

    /// <summary>True when every block already carries identical feeder/JB fields.</summary>
    public static bool AllSame(IEnumerable<FeederInfo> feeders)
    {
        // Only the shared header fields form the key, so OTB and PON differences are ignored.
        string Key(FeederInfo f) => string.Join("|",
            f.OltName, f.OltCode, f.PopCode, f.Feeder, f.FeederCores, f.JointBox,
            f.BranchCores, f.OltToJb, f.JbToFdt, f.City, f.Cluster);
        var list = feeders.ToList();
        // Zero or one block is always treated as uniform.
        if (list.Count < 2) return true;
        return list.Select(Key).Distinct().Count() == 1;
    }
}
