/*
 * Immutable records describing catalog entries found as duplicates, each located by bank and slot,
 * and the groups of them that share a key.
 */
using System.Collections.Generic;

namespace TORLEVEX.Core.Catalog
{
    public sealed record DuplicateEntry(
        SetCategory Category,
        int BankIndex,
        string BankFile,
        int Slot,
        string Name,
        string? ContentHash = null);

    public sealed record DuplicateEntryGroup(
        SetCategory Category,
        string Key,
        IReadOnlyList<DuplicateEntry> Members);
}
