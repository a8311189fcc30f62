using System.Collections.Generic;
using JalteRo.Core.Export;

namespace JalteRo.Core.Abd;

/// <summary>
/// テーブル行情報。
/// </summary>
public sealed record TableRow(IReadOnlyList<string> Cells, bool Title = false, bool Header = false);
