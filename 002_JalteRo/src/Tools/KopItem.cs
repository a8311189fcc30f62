using System;
using System.Windows;
using System.Windows.Controls;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;

namespace JalteRo.Tools;

// One entry of the KOP list: the thumbnail, the name and a badge that says where it is.
public sealed class KopItem
{
    public KopKind Kind { get; init; }
    public KopPreview Preview { get; init; }
    public string Name { get; init; } = "";
    public DateTime? Saved { get; init; }
    public bool OnSheets { get; init; }
    /// <summary>
    /// Derived from Kind, so it can never disagree with the badge.
    /// </summary>
    public bool BuiltIn => Kind == KopKind.BuiltIn;

    public string Badge
    {
        get
        {
            // Any kind other than BuiltIn or Mine counts as living in this drawing only.
            var place = Kind switch
            {
                KopKind.BuiltIn => L.T("Built in", "Bawaan"),
                KopKind.Mine => L.T("This PC", "PC ini"),
                _ => L.T("In this drawing only", "Hanya di drawing ini"),
            };
            // The sheet note is appended to the place, e.g. "This PC · on the sheets".
            return place + (OnSheets ? L.T(" · on the sheets", " · di sheet") : "");
        }
    }

    /// <summary>
    /// Settable, unlike the rest, so the thumbnail can be filled after the entry is made.
    /// </summary>
    public object Picture { get; set; }

    public Visibility NoPicture => Picture == null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>When it was saved; empty when it has no date.</summary>
    public string Info => Saved is { } s ? L.T($"Saved {s:yyyy-MM-dd HH:mm}", $"Disimpan {s:yyyy-MM-dd HH:mm}") : "";

    /// <summary>
    /// The list and its accessibility text show the name when no template applies.
    /// </summary>
    public override string ToString() => Name;
}
