using System;

namespace JalteRo.Core.Text;

/// <summary>
/// User-facing text: English by default (alias / non-Indonesian users, per the
/// project translation policy), Indonesian on demand. Identifier text — ids,
/// names, layer keys — is deliberately NOT routed through here; those are data.
///
/// Why static rather than an instance: the screens already fork language at the
/// view level (<c>Language == "id" ? … : …</c>), and the Core code reporting one-off
/// warnings has no window to ask. A static read also lets a Settings change re-render
/// the static menu titles in place instead of rebuilding the window.
/// </summary>
public static class L
{
    public const string English = "en";
    public const string Indonesian = "id";

    public static bool Id { get; private set; }

    /// <summary>
    /// Any code other than "id" (case-insensitive), including null, falls back to English.
    /// </summary>
    public static string Code => Id ? Indonesian : English;

    public static string T(string english, string indonesian) => Id ? indonesian : english;

    public static void Set(string? code)
    {
        bool id = string.Equals(code, Indonesian, StringComparison.OrdinalIgnoreCase);
        // Only a real switch raises Changed, so setting the same language twice never re-renders.
        if (id == Id) return;
        Id = id;
        Changed?.Invoke();
    }

    public static event Action? Changed;
}
