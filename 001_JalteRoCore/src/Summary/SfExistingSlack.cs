using JalteRo.Core.Export;

namespace JalteRo.Core.Summary;

/// <summary>
/// An existing slack the engine found: the handle of the SLACK entity, its name, its default
/// numbered name, and where it sits.
/// </summary>
public sealed record SfExistingSlack(string Handle, string Name, string Numbered, XY Point)
{
    /// <summary>Named ahead of time, against the site's numbering.</summary>
    public bool Named => Name != Numbered;
}
