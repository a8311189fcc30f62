using System.Collections.Generic;
using System.Linq;

namespace JalteRo.Core.Abd
{
    /// <summary>
    /// 布放图中识别出的一段光缆规格（末字母 + 芯数）。
    /// </summary>
    public sealed record SheetCable(string Letter, int Cores, IReadOnlyList<SheetFat> Fats);

    /// <summary>
    /// 布放图中识别出的一个 FDT。
    /// </summary>
    public sealed record SheetFdt(string Id, IReadOnlyList<SheetCable> Cables)
    {
        /// <summary>该 FDT 上所有纤段的扁平视图。</summary>
        public IEnumerable<SheetFat> Fats => Cables.SelectMany(c => c.Fats);
    }
}
