/*
 * Immutable record pairing a string Label with an integer Core, compared by value.
 */
namespace JalteRo.Core.Abd;

public sealed record SheetFat(string Label, int Core);
