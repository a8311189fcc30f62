/*
 * Immutable value record pairing a column count with a read-only list of rows; nothing checks rows
 * against Columns.
 */
namespace JalteRo.Core.Abd;

public sealed record CellTable(int Columns, System.Collections.Generic.IReadOnlyList<TableRow> Rows);
