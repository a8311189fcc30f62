namespace JalteRo.Profiles;

/// <summary>
/// How a pole's Number / Size / Type texts are placed relative to the cable line.
/// </summary>
public enum PoleTextPlacement
{
    /// <summary>Texts placed beside the cable line.</summary>
    BesideCable,
    /// <summary>Texts placed beneath the pole symbol.</summary>
    BelowPole,
}
