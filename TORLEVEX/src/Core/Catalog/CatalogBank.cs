/*
 * Keeps one bank's catalog entries by slot in a sorted dictionary, together with its path, an
 * upper-case key, read issues and index format. Exists and IsFolderBank ask the file system on
 * every read, so they change once the path is removed.
 */
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Core.Catalog;

public sealed record CatalogEntry(int Slot, string Name, byte Kind, string FilePath);

public sealed class CatalogBank
{
    public CatalogBank(
        SetCategory category,
        string filePath,
        IReadOnlyDictionary<int, CatalogEntry> entries,
        IReadOnlyList<string> issues,
        KorfIndexFormat format = KorfIndexFormat.Unknown)
    {
        Category = category;
        FilePath = filePath;
        FileName = Path.GetFileName(filePath);
        Key = Path.GetFileNameWithoutExtension(filePath).ToUpperInvariant();
        // Copying into a new sorted dictionary detaches the bank from the caller's map and makes
        // slots enumerate in ascending order.
        Entries = new SortedDictionary<int, CatalogEntry>(entries.ToDictionary(pair => pair.Key, pair => pair.Value));
        Issues = issues;
        Format = format;
    }

    /// <summary>
    /// How this bank's index resolved.
    /// </summary>
    public KorfIndexFormat Format { get; }

    /// <summary>
    /// False for a bank in the list that has since been removed from disk.
    /// </summary>
    public bool Exists => File.Exists(FilePath) || Directory.Exists(FilePath);

    public bool IsFolderBank => Directory.Exists(FilePath);
    public SetCategory Category { get; }
    public string FilePath { get; }
    public string FileName { get; }
    public string Key { get; }
    public IReadOnlyDictionary<int, CatalogEntry> Entries { get; }
    public IReadOnlyList<string> Issues { get; }
    public bool IsValid => Issues.Count == 0;

    /// <summary>
    /// Highest slot plus one, not the count: slots 0, 3 and 7 give 8. The empty check avoids Max
    /// throwing on no entries.
    /// </summary>
    public int UsedSlotSpan => Entries.Count == 0 ? 0 : Entries.Keys.Max() + 1;

    public CatalogEntry? Get(int slot) => Entries.TryGetValue(slot, out var entry) ? entry : null;
}
