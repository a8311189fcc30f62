/*
 * Positional record holding a Name, a BuiltIn flag, an Id and an optional Saved time, compared by
 * value.
 */
using System;

namespace JalteRo.Cad;

/// <summary>
/// When omitted, Id is an empty string and Saved is null.
/// </summary>
public sealed record KopStyleInfo(string Name, bool BuiltIn, string Id = "", DateTime? Saved = null);
