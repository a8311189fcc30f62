using System.Collections.Generic;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;

namespace JalteRo.Core.FatArea;

/// <summary>
/// Настройки автоматического планирования стрелок.
/// </summary>
public sealed class AutoArrowOptions
{
    /// <summary>Максимум домов на один FAT.</summary>
    public int MaxHomepassPerFat { get; set; } = 16;

    /// <summary>Максимальная длина стрелки, м.</summary>
    public double MaxDrop { get; set; } = 150;

    /// <summary>Максимальное расстояние от опоры до дома, м.</summary>
    public double MaxPoleToHomepass { get; set; } = 40;

    /// <summary>Длина проверки стрелки, м.</summary>
    public double CheckDrop { get; set; } = 120;

    /// <summary>Максимальный пролёт, м.</summary>
    public double MaxSpan { get; set; } = 60;

    /// <summary>Допустимое расстояние до дороги, м.</summary>
    public double RoadReach { get; set; } = 9;

    /// <summary>Допустимое расстояние до перекрёстка, м.</summary>
    public double JunctionReach { get; set; } = 30;

    /// <summary>Базовая стоимость FAT.</summary>
    public double FatCost { get; set; } = 450;

    /// <summary>Допуск, м.</summary>
    public double Tolerance { get; set; } = 1;

    /// <summary>Допуск присоединения, м.</summary>
    public double JoinTolerance { get; set; } = 2;

    /// <summary>Радиус FAT, м.</summary>
    public double FatRadius { get; set; } = 6;

    /// <summary>Расстояние, на котором опора считается стоящей на линии, м.</summary>
    public double PoleOnLine { get; set; } = 10;
}

/// <summary>
/// Входные данные планирования.
/// </summary>
public sealed class AutoArrowInput
{
    /// <summary>Контур области.</summary>
    public IReadOnlyList<XY> Area { get; init; }

    /// <summary>Опоры.</summary>
    public IReadOnlyList<XY> Poles { get; init; } = [];

    /// <summary>Блоки FAT.</summary>
    public IReadOnlyList<FatBlock> Fats { get; init; } = [];

    /// <summary>Дома.</summary>
    public IReadOnlyList<PointText> Homepass { get; init; } = [];

    /// <summary>Существующие стрелки.</summary>
    public IReadOnlyList<Segment> Arrows { get; init; } = [];

    /// <summary>Зоны FAT.</summary>
    public IReadOnlyList<FatAreaRing> FatAreas { get; init; } = [];

    /// <summary>Дороги.</summary>
    public IReadOnlyList<IReadOnlyList<XY>> Roads { get; init; } = [];

    /// <summary>Контуры плана.</summary>
    public IReadOnlyList<IReadOnlyList<XY>> Denah { get; init; } = [];

    /// <summary>Кабели.</summary>
    public IReadOnlyList<IReadOnlyList<XY>> Cables { get; init; } = [];
}

/// <summary>
/// Запланированная стрелка: откуда она идёт, к какому дому, её длина и отметка.
/// </summary>
public sealed record PlannedArrow(XY From, PointText Homepass, double Drop, double Straight, ArrowMark Mark);

/// <summary>
/// Запланированный FAT: точка, число домов и сколько из них добавлено.
/// </summary>
public sealed record PlannedFat(XY Point, int Homepass, int Added, bool Existing, string? FatId);

/// <summary>
/// Место для недостающей опоры и дома, которые она обслуживает.
/// </summary>
public sealed record MissingPolePlace(XY Suggested, List<PointText> Homepass, double Farthest, bool NoArrow, bool NoRoadPole = false);

/// <summary>
/// Результат планирования стрелок в одной зоне FAT.
/// </summary>
public sealed class AutoArrowPlan
{
    /// <summary>Запланированные стрелки.</summary>
    public List<PlannedArrow> Arrows { get; } = [];

    /// <summary>Запланированные FAT.</summary>
    public List<PlannedFat> Fats { get; } = [];

    /// <summary>Предупреждения.</summary>
    public List<FatAreaWarning> Warnings { get; } = [];

    /// <summary>Дома, до которых стрелку провести не удалось.</summary>
    public List<PointText> NoArrow { get; } = [];

    /// <summary>Число неразмещённых домов.</summary>
    public int Skipped { get; set; }
}

/// <summary>
/// Планирование стрелок в одной зоне FAT.
/// </summary>
public static class AutoArrowPlanner
{
    /// <summary>
    /// Drop length weighs a quarter of straight length: straight 40 and drop 100 score 40 + 25 =
    /// 65.
    /// </summary>
    private const double DropWeight = 0.25;

    /// <summary>
    /// Must exceed any real score so the flow leaves a home unplaced only when no variant has spare
    /// capacity.
    /// </summary>
    private const double Unplaced = 1_000_000;

    /// <summary>
    /// Готовит данные для планирования.
    /// </summary>
    public static AutoArrowSetup Prepare(AutoArrowInput input, AutoArrowOptions o)
    {
        return new AutoArrowSetup(input, o);
    }

    /// <summary>
    /// Оценка варианта: прямая длина плюс взвешенная длина стрелки.
    /// </summary>
    internal static double Score(double straight, double drop)
    {
        return straight + (DropWeight * drop);
    }

    internal static double UnplacedCost => Unplaced;
}
