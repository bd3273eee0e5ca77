/*
 * Immutable record holding a set of unreferenced integers, two flags and a reason.
 */
using System.Collections.Generic;

namespace TORLEVEX.Core.Catalog;

public sealed record SampleRefs(
    IReadOnlySet<int> Unreferenced,
    bool Known,
    bool Exact,
    string Why);
