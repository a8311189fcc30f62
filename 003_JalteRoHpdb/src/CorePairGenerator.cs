using System.Collections.Generic;
using JalteRo.Core.Hpdb;

namespace JalteRo.Hpdb;

/// <summary>
/// Per-cable open/close core-pair allocator: pairs start at (1,2) and advance
/// by two, skipping pairs that open on 11, 23 or 35.
/// </summary>
public sealed class CorePairGenerator
{
    /// <summary>
    /// Pairs opening on 11, 23 or 35 are never issued: after (9,10) comes (13,14).
    /// </summary>
    private static readonly HashSet<int> Skip = new() { 11, 23, 35 };
    private int _next = 1;

    public (int Open, int Close) Next()
    {
        while (Skip.Contains(_next)) _next += 2;
        var pair = (_next, _next + 1);
        _next += 2;
        return pair;
    }
}
