namespace JalteRo.Profiles;

/// <summary>
/// The scheme used for cable placement: automatic, or forced plain / MTI mode.
/// </summary>
public enum SchemeChoice
{
    Auto,
    /// <summary>
    /// Std forces plain mode and Mti forces MTI mode.
    /// </summary>
    Std,
    Mti
}

/// <summary>
/// Where a profile's settings come from.
/// </summary>
public enum ProfileSource
{
    Drawing,
    User
}
