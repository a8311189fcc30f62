using System.Text.Json.Nodes;

namespace JalteRo.Core.Licensing;

/// <summary>
/// A licence server answer: Ok, or an error code with its message. Body holds the whole JSON
/// reply; IsTransient marks a failure worth retrying later (no network, server busy).
/// </summary>
public sealed class ApiResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string Message { get; init; } = "";
    public bool IsTransient { get; init; }
    public JsonObject Body { get; init; } = new();

    /// <summary>A string field of the body, or null.</summary>
    public string? Get(string key) =>
        Body[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>A whole-number field of the body, or 0.</summary>
    public int GetInt(string key) =>
        Body[key] is JsonValue v && v.TryGetValue(out int n) ? n : 0;
}
