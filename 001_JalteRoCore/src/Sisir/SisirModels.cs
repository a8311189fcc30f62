/*
 * Holds the drawing records for table cells and shapes, plus the sheet data that gives each cable
 * a cluster name, falling back to Area, and joins the distinct names into a title.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteRo.Core.Sisir;

public sealed record PCell(string Text, string? Fill = null, bool Bold = false, int Span = 1);

public sealed record PShape(PKind Kind, long X, long Y, long W = 0, long H = 0, string Text = "", double Size = 7, string Color = "000000",
    bool Bold = false, bool Dash = false, double Rotation = 0, bool Border = false, bool Wrap = false, PAlign Align = PAlign.Left,
    long X2 = 0, long Y2 = 0, IReadOnlyList<long>? Columns = null, IReadOnlyList<IReadOnlyList<PCell>>? Rows = null, long RowHeight = 0);

public sealed class SisirSheetData
{
    /// <summary>
    /// Title dereferences Fdt.Cables, so this must be set before Title is read.
    /// </summary>
    public SisirFdt Fdt { get; init; } = null!;
    public FeederInfo Feeder { get; init; } = new();
    /// <summary>
    /// Keyed by cable Number; a whitespace-only value counts as missing, so that cable gets Area.
    /// In Title, names differing only by case are merged, keeping the first spelling in cable
    /// order.
    /// </summary>
    public IReadOnlyDictionary<int, string> Clusters { get; init; } = new Dictionary<int, string>();
    /// <summary>Fallback Area untuk kabel tanpa cluster.</summary>
    public string Area { get; init; } = "";

    /// <summary>Cluster kabel (Area); fallback ke Area.</summary>
    public string ClusterOf(SisirCable c) =>
        Clusters.TryGetValue(c.Number, out var a) && a.Trim().Length > 0 ? a.Trim() : Area;
    /// <summary>Judul gambar: cluster unik, dipisah "Dan".</summary>
    public string Title => string.Join(" Dan ",
        Fdt.Cables.Select(ClusterOf).Distinct(StringComparer.OrdinalIgnoreCase));
}
