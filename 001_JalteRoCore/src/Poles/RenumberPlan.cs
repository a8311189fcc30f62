/*
 * Records for a renumbering plan: each pole block and FAT gets a new name or ID with its segment
 * and number, and the plan also keeps the order in which poles were walked.
 */
using System.Collections.Generic;

namespace JalteRo.Core.Poles;

/// <summary>一個纖箱：原物件鍵、編號、位置。</summary>
public sealed record FatInfo(object Key, string Id, Export.XY Point);

/// <summary>一個要改名的電桿：電桿圖塊、新名稱、段號、號數。</summary>
public sealed record RenumberedPole(PoleBlockInfo Block, string Name, int Segment, int Number);

/// <summary>一個要改名的纖箱：纖箱、新編號、段號、號數。</summary>
public sealed record RenumberedFat(FatInfo Fat, string NewId, int Segment, int Number);

/// <summary>
/// 改名計畫：要改名的電桿與纖箱，以及電桿的走訪順序。
/// </summary>
public sealed class RenumberPlan
{
    public List<RenumberedPole> Poles { get; } = new();
    public List<RenumberedFat> Fats { get; } = new();
    /// <summary>電桿的走訪順序。</summary>
    public List<PoleBlockInfo> Walked { get; } = new();
}
