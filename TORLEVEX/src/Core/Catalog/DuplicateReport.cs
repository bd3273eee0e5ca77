namespace TORLEVEX.Core.Catalog;

// NameGroups compare entries by trimmed name (ordinal case-insensitive) and are sorted by
// name within each category; ContentGroups compare by content hash and are sorted by their
// first member's bank/slot. Kinds holds the per-category counts.
public sealed record DuplicateReport(
    IReadOnlyList<DuplicateEntryGroup> NameGroups,
    IReadOnlyList<DuplicateEntryGroup> ContentGroups,
    IReadOnlyList<DuplicateKindStatus> Kinds);
