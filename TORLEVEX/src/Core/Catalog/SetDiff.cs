namespace TORLEVEX.Core.Catalog;

/// <summary>One named slot, joined across banks by (bank name, slot).</summary>
public sealed record SetDiffItem(string Bank, int Slot, string? NameA, string? NameB)
{
    /// <summary>Both names joined by an arrow when both sides exist,
    /// otherwise whichever side exists.</summary>
    public string Display => NameA is not null
        ? NameB is not null ? $"{NameA}  →  {NameB}" : NameA
        : NameB!;
}

public sealed class CategoryDiff
{
    public CategoryDiff(SetCategory category, IReadOnlyList<SetDiffItem> added,
                        IReadOnlyList<SetDiffItem> removed, IReadOnlyList<SetDiffItem> changed, int same)
    {
        Category = category;
        Added = added;
        Removed = removed;
        Changed = changed;
        Same = same;
    }

    public SetCategory Category { get; }
    public IReadOnlyList<SetDiffItem> Added { get; }    // B has, A does not
    public IReadOnlyList<SetDiffItem> Removed { get; }  // A has, B does not
    public IReadOnlyList<SetDiffItem> Changed { get; } // same slot, different name
    public int Same { get; }

    public bool HasDifferences => Added.Count + Removed.Count + Changed.Count > 0;
}

/// <summary>
/// Set A vs Set B: a clean join over the index-only catalogs. Entries are
/// matched by (bank, slot) so the join is deterministic — never by name.
/// </summary>
public static class SetDiff
{
    /// <summary>
    /// Only these four categories are compared.
    /// </summary>
    public static readonly SetCategory[] Categories =
        [SetCategory.Style, SetCategory.Sound, SetCategory.Pad, SetCategory.Performance];

    /// <summary>Folder banks are keyed by their file name, file banks by
    /// their key, both upper-cased.</summary>
    private static string BankKey(CatalogBank c)
        => (c.IsFolderBank ? c.FileName : c.Key).ToUpperInvariant();

    public static IReadOnlyList<CategoryDiff> Compare(SetCatalog a, SetCatalog b)
        => Categories.Select(c => Compare(a, b, c)).ToList();

    public static CategoryDiff Compare(SetCatalog a, SetCatalog b, SetCategory category)
    {
        static List<SetDiffItem> Sorted(List<SetDiffItem> u)
            => u.OrderBy(v => v.Bank, StringComparer.OrdinalIgnoreCase).ThenBy(w => w.Slot).ToList();

        var aSlots = Flatten(a, category);
        var bSlots = Flatten(b, category);

        var added = new List<SetDiffItem>();
        var removed = new List<SetDiffItem>();
        var changed = new List<SetDiffItem>();
        int same = 0;

        // Slots of A missing from B count as removed. Names compare case-insensitively, so a
        // change of case alone counts as same.
        foreach (var ((bank, slot), aName) in aSlots)
        {
            if (!bSlots.TryGetValue((bank, slot), out var bName))
            {
                removed.Add(new SetDiffItem(bank, slot, aName, null));
                continue;
            }
            if (string.Equals(aName, bName, StringComparison.OrdinalIgnoreCase))
                same++;
            else
                changed.Add(new SetDiffItem(bank, slot, aName, bName));
        }
        // A second pass over B finds the added slots. Slots present in both were already counted
        // above.
        foreach (var ((bank, slot), bName) in bSlots)
            if (!aSlots.ContainsKey((bank, slot)))
                added.Add(new SetDiffItem(bank, slot, null, bName));

        // Each list is sorted by bank, ignoring case, then by slot, so output order does not
        // depend on dictionary order.
        return new CategoryDiff(category, Sorted(added), Sorted(removed), Sorted(changed), same);
    }

    private static Dictionary<(string Bank, int Slot), string> Flatten(SetCatalog c, SetCategory category)
    {
        var map = new Dictionary<(string, int), string>();
        foreach (var bank in c.GetBanks(category))
        {
            var b = BankKey(bank);
            foreach (var (slot, e) in bank.Entries)
                map[(b, slot)] = e.Name;
        }
        return map;
    }
}
