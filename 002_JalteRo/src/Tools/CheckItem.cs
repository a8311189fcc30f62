using JalteRo.Core.Export;

namespace JalteRo.Tools;

/// <summary>点検結果 1 件。</summary>
public sealed record CheckItem(
    Severity Severity,
    string Category,
    string Message,
    XY? Location = null);
