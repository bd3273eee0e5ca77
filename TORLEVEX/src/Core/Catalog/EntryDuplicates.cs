/*
 * Finds duplicate entries in the Style, Sound, Performance and Pad categories in two passes.
 * ListEntries takes each slot of each bank, with its trimmed name, from a bank-lookup delegate.
 * ReadContent lists those entries again and adds a SHA-256 hex digest to each one, hashing each
 * bank once through HashBank. Analyze then groups the entries within each category by name and by
 * digest, keeps only groups with more than one member, and counts how many entries could be
 * compared. Scan runs ReadContent and then Analyze over a catalog's banks.
 */
using System.Security.Cryptography;
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Core.Catalog;

public static class EntryDuplicates
{
    // Display/scan order.
    public static readonly SetCategory[] Kinds =
    [
        SetCategory.Style, SetCategory.Sound, SetCategory.Performance, SetCategory.Pad
    ];

    // Phase 1: every registered entry, with its trimmed name.
    public static List<DuplicateEntry> ListEntries(Func<SetCategory, IReadOnlyList<CatalogBank>> banksOf)
    {
        var entries = new List<DuplicateEntry>();
        foreach (var category in Kinds)
        {
            var banks = banksOf(category);
            // BankIndex is the position in the list that banksOf returns. ReadContent later
            // indexes a second banksOf call with it, so the delegate must return the banks in the
            // same order on both calls.
            for (var bank = 0; bank < banks.Count; bank++)
                foreach (var (slot, entry) in banks[bank].Entries)
                    entries.Add(new DuplicateEntry(category, bank, banks[bank].FilePath, slot, entry.Name.Trim()));
        }
        return entries;
    }

    public static List<DuplicateEntry> ListEntries(SetCatalog catalog)
        => ListEntries(catalog.GetBanks);

    // Phase 2: reads each bank's item bytes in one pass and hashes per entry, setting
    // ContentHash. An entry keeps a null hash when its bank cannot be read or hashed.
    public static List<DuplicateEntry> ReadContent(
        Func<SetCategory, IReadOnlyList<CatalogBank>> banksOf,
        IProgress<DuplicateProgress>? progress = null, CancellationToken ct = default)
    {
        var entries = ListEntries(banksOf);
        var result = new List<DuplicateEntry>(entries.Count);
        var done = 0;

        foreach (var category in Kinds)
        {
            foreach (var bankGroup in entries
                .Where(e => e.Category == category)
                .GroupBy(e => e.BankIndex)
                .OrderBy(g => g.Key))
            {
                ct.ThrowIfCancellationRequested();
                // A bank with no entries forms no group, so it is never opened.
                var hashes = HashBank(banksOf(category)[bankGroup.Key], bankGroup.Select(e => e.Slot).ToHashSet(), ct);
                foreach (var entry in bankGroup)
                {
                    // A slot that has no digest keeps a null ContentHash, and Analyze counts it as
                    // NotRead.
                    result.Add(entry with
                        { ContentHash = hashes.TryGetValue(entry.Slot, out var hash) ? hash : null });
                    // Progress counts entries, not banks. For example, a bank of 3 entries out of
                    // 10 is hashed once and then reports 1/10, 2/10 and 3/10 straight after.
                    progress?.Report(new DuplicateProgress(++done, entries.Count));
                }
            }
        }
        return result;
    }

    public static DuplicateReport Scan(SetCatalog catalog,
        IProgress<DuplicateProgress>? progress = null, CancellationToken ct = default)
        => Analyze(ReadContent(catalog.GetBanks, progress, ct));

    public static DuplicateReport Analyze(IEnumerable<DuplicateEntry> entries)
    {
        // The entries are materialized once because they are filtered again for every category.
        var all = entries.ToList();
        var nameGroups = new List<DuplicateEntryGroup>();
        var contentGroups = new List<DuplicateEntryGroup>();
        var kinds = new List<DuplicateKindStatus>();

        // GroupBy keeps the order of first appearance and the source order within each group.
        // Because the input is sorted by bank and then slot, Members[0] is the lowest bank/slot.
        // With the case-insensitive comparer, the group key keeps the casing of that first member.
        IEnumerable<DuplicateEntryGroup> Groups(
            IEnumerable<DuplicateEntry> source, Func<DuplicateEntry, string> key,
            StringComparer comparer, SetCategory category)
            => source
                .GroupBy(key, comparer)
                .Where(g => g.Count() > 1)
                .Select(g => new DuplicateEntryGroup(category, g.Key, g.ToList()));

        foreach (var category in Kinds)
        {
            var categoryEntries = all
                .Where(e => e.Category == category)
                .OrderBy(e => e.BankIndex).ThenBy(e => e.Slot)
                .ToList();

            // Blank names are excluded, so unnamed slots never group together as duplicates.
            nameGroups.AddRange(Groups(
                    categoryEntries.Where(e => e.Name.Trim().Length > 0), e => e.Name.Trim(),
                    StringComparer.OrdinalIgnoreCase, category)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase));

            contentGroups.AddRange(Groups(
                    categoryEntries.Where(e => e.ContentHash is not null), e => e.ContentHash!,
                    StringComparer.Ordinal, category)
                .OrderBy(g => g.Members[0].BankIndex)
                .ThenBy(g => g.Members[0].Slot));

            // For example, 10 entries with 7 digests give Compared 7 and NotRead 3. With 0
            // digests, the category reports NotChecked.
            var compared = categoryEntries.Count(e => e.ContentHash is not null);
            kinds.Add(new DuplicateKindStatus(
                category, categoryEntries.Count, compared, categoryEntries.Count - compared));
        }

        return new DuplicateReport(nameGroups, contentGroups, kinds);
    }

    // SHA-256 per entry of one bank. A folder bank hashes each entry file's full content;
    // a single-file bank feeds, per item in kind order, the kind byte, the decoded frame's
    // length and the frame itself. A bank that cannot be read simply yields no digests,
    // so its entries keep a null ContentHash.
    private static Dictionary<int, string> HashBank(CatalogBank bank, HashSet<int> slots, CancellationToken ct)
    {
        var hashes = new Dictionary<int, string>();
        try
        {
            // A folder bank hashes the raw file bytes. A failure on one file leaves only that slot
            // without a digest.
            if (bank.IsFolderBank)
            {
                foreach (var slot in slots)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!bank.Entries.TryGetValue(slot, out var entry)) continue;
                    try
                    {
                        hashes[slot] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(entry.FilePath)));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                    }
                }
                return hashes;
            }

            // If loading fails, the outer catch leaves the dictionary empty. Cancellation is never
            // swallowed by the exception filters.
            var doc = KorfDocument.Load(bank.FilePath);
            foreach (var group in doc.Items.GroupBy(i => i.Slot).Where(g => slots.Contains(g.Key)))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    // Sorting by kind makes the digest independent of the order in which items are
                    // stored. The length written before each frame keeps frame boundaries
                    // distinct, so different splits of the same bytes do not produce the same
                    // digest.
                    foreach (var item in group.OrderBy(i => i.Kind))
                    {
                        var frame = item.Decode();
                        hash.AppendData([item.Kind]);
                        hash.AppendData(BitConverter.GetBytes(frame.Length));
                        hash.AppendData(frame);
                    }
                    hashes[group.Key] = Convert.ToHexString(hash.GetHashAndReset());
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
        return hashes;
    }
}
