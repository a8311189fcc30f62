using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Geo;
using JalteRo.Core.Semantics;
using JalteRo.Core.Text;

namespace JalteRo.Core.Export;

/// <summary>
/// Warnings grouped for a person working in Civil 3D: one title, one first action,
/// and a flag when that mistake silently drops rows from the SG export.
/// Plain data with no AutoCAD types, so it is unit-tested on its own.
/// </summary>
public sealed record WarningGroup(
    string Title,
    string Fix,
    bool Severe,
    IReadOnlyList<ExportWarning> Items);

/// <summary>
/// Turns a flat list of warnings into ordered cleanup groups for display.
/// </summary>
public static class WarningGroups
{
    /// <summary>Case-insensitive "contains any of" over a warning's own message.</summary>
    private static bool Has(ExportWarning w, params string[] parts) =>
        parts.Any(p => w.Message.Contains(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>Title, first action and severity of a group, and which warnings it claims.</summary>
    private sealed record Kind(
        Func<string> Title, Func<string> Fix, bool Severe, Func<ExportWarning, bool> Match);

    /// <summary>
    /// Groups in the order a person should work through them: the mistakes that
    /// change every other number go first, and the wrap-up values last.
    /// Anything no group claims lands in "Other" so nothing is ever hidden.
    /// </summary>
    private static readonly Kind[] Kinds =
    {
        new(() => L.T("Design selected twice", "Desain terpilih dua kali"),
            () => L.T("Select only the MASTER copy (Boundary / Draw polygon), not the ANNOTATION copy too.",
                      "Pilih salinan MASTER saja (Boundary / Draw polygon), jangan ikut salinan ANNOTATION."), true,
            w => Has(w, "in the selection twice")),
        // Before the structure groups: a wrong ID changes the FAT numbering and the
        // cable ends, so fixing it first saves chasing problems it caused.
        new(() => L.T("Wrong or duplicate IDs", "ID salah atau ganda"),
            () => L.T("Correct the ID attribute of these FDT / FAT blocks and pole labels, then Re-scan. Fix these first: wrong IDs also cause warnings in the groups below.",
                      "Betulkan atribut ID blok FDT / FAT dan label tiang ini, lalu Baca ulang. Perbaiki ini dulu: ID yang salah juga menimbulkan peringatan di kelompok di bawahnya."), true,
            w => Has(w, "FDT ID", "Duplicate", "Unknown pole ID", "no such FDT")),
        // Before the connection group: a wrong LINE label reads as a broken joint.
        new(() => L.T("Pole numbers and LINEs", "Nomor tiang dan LINE"),
            () => L.T("Check the pole numbering (missing numbers) and that each pole ID names the LINE it is on.",
                      "Cek penomoran tiang (nomor yang hilang) dan bahwa setiap ID tiang menyebut LINE tempatnya."), false,
            w => Has(w, "Missing P", "ID says", "ID points", "feeder pole")),
        // Before "cable does not end at a FAT": a FAT that skips a number is usually
        // also what is keeping a cable from reaching its end, so fix it first.
        new(() => L.T("FAT numbering does not start at 01", "Nomor FAT tidak mulai dari 01"),
            () => L.T("The first FAT of each LINE is 01 (A01, S01-A01). Renumber the FATs of these LINEs, or add the missing first FATs.",
                      "FAT pertama setiap LINE adalah 01 (A01, S01-A01). Nomori ulang FAT di LINE ini, atau tambahkan FAT pertama yang hilang."), false,
            w => Has(w, "FAT numbering starts at")),
        // A cable that stops short is real groundwork SG never collects; before the
        // stub warning, since a cable that ends at the wrong place also reads as a stub.
        new(() => L.T("Cable does not end at a FAT", "Kabel tidak berakhir di FAT"),
            () => L.T("A distribution cable ends at its last FAT. Shorten the cable to the last FAT, or put a FAT at its end.",
                      "Kabel distribusi berakhir di FAT terakhirnya. Pendekkan kabel sampai FAT terakhir, atau taruh FAT di ujungnya."), false,
            w => Has(w, "Cable end at")),
        // A designed pole with nothing attached.
        new(() => L.T("Pole with no cable or sling", "Tiang tanpa kabel atau sling"),
            () => L.T("These pole labels (NEW / EXT) have no cable or sling near them. Delete the extra pole, or draw the cable / sling to it.",
                      "Label tiang ini (NEW / EXT) tidak punya kabel atau sling di dekatnya. Hapus tiang yang lebih, atau gambar kabel / sling sampai ke tiang."), false,
            w => Has(w, "stands alone - no cable or sling")),
        new(() => L.T("Cables, slings and poles not connected", "Kabel, sling dan tiang tidak tersambung"),
            () => L.T("Make sure each cable passes through its FATs and every sling, pole, JC and slack touches a cable.",
                      "Pastikan setiap kabel melewati FAT-nya dan setiap sling, tiang, JC dan slack menyentuh kabel."), true,
            w => Has(w, "Cable on layer", "Sling not assigned", "Pole not assigned", "not near any cable", "no SF cable reaches")),
        new(() => L.T("FAT AREA and homepass", "FAT AREA dan homepass"),
            () => L.T("Check the ARROW lines (FAT block -> HOMEPASS text) and that every FAT AREA polygon is closed around its homepass.",
                      "Cek garis ARROW (blok FAT -> teks HOMEPASS) dan bahwa setiap polygon FAT AREA tertutup mengelilingi homepass-nya."), false,
            w => Has(w, "FAT AREA", "HOMEPASS", "BOUNDARY", "HP COVER")),
        new(() => L.T("Too many homepass on a FAT", "Terlalu banyak homepass di satu FAT"),
            () => L.T("Move homepass to another FAT or add a FAT.",
                      "Pindahkan homepass ke FAT lain atau tambah FAT."), false,
            w => w.Kind == WarningKind.HighHp),
    };

    /// <summary>
    /// Groups warnings by the first matching Kind. HighHp warnings always go to the last Kind
    /// regardless of their wording.
    /// </summary>
    public static List<WarningGroup> Group(IEnumerable<ExportWarning> warnings)
    {
        // One list per entry in Kinds, kept index-aligned so bucket i always belongs to Kinds[i]
        // when the groups are built.
        var buckets = Kinds.Select(_ => new List<ExportWarning>()).ToList();
        var rest = new List<ExportWarning>();
        // Each warning lands in exactly one bucket: the first Kind whose Match claims it, so a
        // message matching several groups goes to the earliest one. Reordering Kinds therefore
        // moves warnings between groups.
        foreach (var w in warnings)
        {
            // Count overflows are a headcount, not something fixable on the map, so they
            // never join a cleanup group even though their wording would match one.
            int kind = w.Kind == WarningKind.HighHp
                ? Kinds.Length - 1
                : Array.FindIndex(Kinds, k => k.Match(w));
            (kind >= 0 ? buckets[kind] : rest).Add(w);
        }
        // Titles and fixes are read here, at grouping time, so they come out in whichever language
        // L.T picks for this call. Empty groups are dropped but the rest keep the order of Kinds.
        var groups = Kinds.Select((k, i) => new WarningGroup(k.Title(), k.Fix(), k.Severe, buckets[i]))
                          .Where(g => g.Items.Count > 0)
                          .ToList();
        // Unclaimed warnings are appended last, after every named group. An empty input gives an
        // empty list with no "Other" group.
        if (rest.Count > 0)
            groups.Add(new WarningGroup(L.T("Other", "Lainnya"), L.T("Check each item.", "Cek satu per satu."), false, rest));
        return groups;
    }
}
