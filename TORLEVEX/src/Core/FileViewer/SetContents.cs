/*
 * Lists what a sound set holds, in two steps. BankFiles turns a catalog into one SetBankFile per
 * bank, in Styles, Performances, Pads, Sounds order, then adds the PCM and MULTISMP sample folders
 * when they exist. ReadRows takes one of those files and returns numbered, typed, sized rows. It
 * lists sample folders from disk, sizes each entry file of a folder bank, and for a KORF bank
 * loads the document and sums chunk sizes per entry. Filter narrows rows by a typed query. Read
 * failures become null sizes or a note, and only cancellation and out-of-memory are allowed to
 * escape.
 */
namespace TORLEVEX.Core.FileViewer;

using System.Globalization;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;

/// <summary>
/// The rows of one set file, with a note on why the listing is short or empty.
/// </summary>
public sealed record SetBankRows(
    IReadOnlyList<SetContentRow> Rows, string? Note, bool Truncated = false);

/// <summary>
/// What a file in a sound set contains, named as the PA800 names it: Styles,
/// Performances, Pads, Sounds, with the keyboard sets among the performances.
/// </summary>
public static class SetContents
{
    public const string None = "-";

    /// <summary>
    /// Past this a listing stops being browsable.
    /// </summary>
    public const int MaxSampleFiles = 2000;

    /// <summary>
    /// The order of this array sets the order in which BankFiles lists the banks, and each heading
    /// becomes the label shown for its files.
    /// </summary>
    static readonly (SetCategory Category, string Heading)[] Groups =
    [
        (SetCategory.Style, "Styles"),
        (SetCategory.Performance, "Performances"),
        (SetCategory.Pad, "Pads"),
        (SetCategory.Sound, "Sounds"),
    ];

    /// <summary>
    /// Every file the set owns, sized. The bank files are sized by measuring
    /// them rather than by reading them.
    /// </summary>
    public static IReadOnlyList<SetBankFile> BankFiles(
        SetCatalog catalog, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        var files = new List<SetBankFile>();
        foreach (var (category, heading) in Groups)
        {
            foreach (var bank in catalog.GetBanks(category))
            {
                ct.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(catalog.RootPath, bank.FilePath);
                // A missing file takes priority over any damage. Only the first two issues are
                // joined, so issues "a", "b" and "c" give "Damaged: a; b".
                var problem = !bank.Exists
                    ? "The file is not in the SET."
                    : bank.Issues.Count > 0
                        ? "Damaged: " + string.Join("; ", bank.Issues.Take(2))
                        : null;
                files.Add(new SetBankFile(
                    heading, relative, bank.FilePath,
                    bank.IsFolderBank ? SetBankKind.FolderBank : SetBankKind.KorfBank,
                    bank.Exists ? SizeOf(bank) : null,
                    bank.Entries.Count, problem, bank));
            }
        }

        // The PCM folder uses the byte and file counts the catalog already holds, while MULTISMP
        // is counted here from its top level by CountFiles.
        var pcm = Path.Combine(catalog.RootPath, "PCM");
        if (Directory.Exists(pcm))
        {
            files.Add(new SetBankFile(
                "Samples", "PCM", pcm, SetBankKind.SampleFolder,
                catalog.PcmBytes, catalog.PcmFileCount, null, null));
        }
        var multi = Path.Combine(catalog.RootPath, "MULTISMP");
        if (Directory.Exists(multi))
        {
            var (count, bytes) = CountFiles(multi, ct);
            files.Add(new SetBankFile(
                "Samples", "MULTISMP", multi, SetBankKind.SampleFolder, bytes, count,
                null, null));
        }
        return files;
    }

    /// <summary>
    /// A single-file bank is sized by its length, and a folder bank by the sum of every file in all
    /// its subfolders. An IO or access error yields null, meaning the size is unknown.
    /// </summary>
    static long? SizeOf(CatalogBank bank)
    {
        try
        {
            if (!bank.IsFolderBank)
            {
                return new FileInfo(bank.FilePath).Length;
            }
            return Directory.EnumerateFiles(bank.FilePath, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Names, kinds, and sizes, without decoding a single sample.</summary>
    public static SetBankRows ReadRows(SetBankFile file, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        ct.ThrowIfCancellationRequested();

        // Sample folders carry no Bank, so they are handled before the bank checks below.
        if (file.Kind == SetBankKind.SampleFolder)
        {
            return SampleRows(file, ct);
        }
        var bank = file.Bank;
        if (bank is null)
        {
            return new SetBankRows([], "No bank was read for this file.");
        }
        if (!bank.Exists)
        {
            return new SetBankRows([], file.Problem);
        }

        var type = TypeOfCategory(bank);
        if (bank.IsFolderBank)
        {
            // Slots are zero-based and shown one-based, so slot 0 becomes row 1. Each entry is
            // sized by its own file, and an unreadable file gives a null size without failing the
            // listing.
            return new SetBankRows(
                bank.Entries.Values
                    .Select(e => new SetContentRow(
                        e.Slot + 1, e.Name, None, type, LengthOf(e.FilePath)))
                    .ToList(),
                file.Problem);
        }

        // A decoded bank that names nothing else is worth saying, since the
        // row would otherwise be silent about why it is empty.
        if (bank.Entries.Count == 0)
        {
            return new SetBankRows([], file.Problem ?? "The bank has no named entries.");
        }

        // A named entry owns several chunks once it carries samples or key
        // splits, so its size is the sum of the chunks in its slot and bank.
        try
        {
            var document = KorfDocument.Load(bank.FilePath);
            ct.ThrowIfCancellationRequested();
            var rows = new List<SetContentRow>(bank.Entries.Count);
            foreach (var entry in bank.Entries.Values)
            {
                // The entry's own chunk is the one in its slot with the same kind and name, or
                // failing that the first chunk in the slot. Its size sums only the chunks in that
                // slot that share its bank. For example, chunks of 100 and 40 bytes in that bank
                // give 140.
                var inSlot = document.Items.Where(i => i.Slot == entry.Slot).ToList();
                var own = inSlot.FirstOrDefault(i => i.Kind == entry.Kind && i.Name == entry.Name)
                    ?? inSlot.FirstOrDefault();
                long? bytes = own is null
                    ? null
                    : inSlot.Where(i => i.Bank == own.Bank).Sum(i => (long)i.Block.Length);
                rows.Add(new SetContentRow(
                    entry.Slot + 1, entry.Name, None,
                    own is null ? type : TypeOf(bank, own), bytes));
            }
            return new SetBankRows(rows, file.Problem);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown here, because the general catch below would otherwise turn
            // it into a note.
            throw;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // When the document cannot be loaded, the names still come from the catalog, but with
            // no sizes and the error message as the note.
            return new SetBankRows(
                bank.Entries.Values
                    .Select(x => new SetContentRow(x.Slot + 1, x.Name, None, type, null))
                    .ToList(),
                "Sizes could not be read: " + e.Message);
        }
    }

    public static IReadOnlyList<SetContentRow> Filter(
        IReadOnlyList<SetContentRow> rows, string query)
    {
        // An empty or whitespace query returns the same list unfiltered.
        if (string.IsNullOrWhiteSpace(query))
        {
            return rows;
        }
        // The query is trimmed, then matched case-insensitively as a substring of the name or
        // type, or exactly against the id. So "12" keeps row 12 and also any row whose name
        // contains "12".
        var q = query.Trim();
        return rows
            .Where(r => r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Type.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Id.ToString(CultureInfo.InvariantCulture) == q)
            .ToList();
    }

    /// <summary>
    /// A performance bank whose path contains KEYBOARDSET is labelled as a keyboard set. Any
    /// category not listed falls through to "Sound".
    /// </summary>
    static string TypeOfCategory(CatalogBank bank) => bank.Category switch
    {
        SetCategory.Style => "Style",
        SetCategory.Performance => bank.FilePath.Contains(
            "KEYBOARDSET", StringComparison.OrdinalIgnoreCase)
                ? "Keyboard Set" : "Performance",
        SetCategory.Pad => "Pad",
        _ => "Sound",
    };

    /// <summary>
    /// Only Sound banks tell their chunk kinds apart. Kinds 5 and 6 are matched by number, and a
    /// kind 6 chunk with bit 0x40 set in its BlockType is labelled locked. Any other kind names
    /// itself in hex.
    /// </summary>
    static string TypeOf(CatalogBank bank, KorfItem item)
        => bank.Category == SetCategory.Sound
            ? item.Kind switch
            {
                KorfKind.Sound => "Sound program",
                5 => "Multisample",
                6 => (item.BlockType & 0x40u) != 0
                    ? "PCM sample (locked)" : "PCM sample",
                _ => $"Sound (kind {item.Kind:X2})",
            }
            : TypeOfCategory(bank);

    /// <summary>
    /// Returns null rather than throwing when the file cannot be read.
    /// </summary>
    static long? LengthOf(string path)
    {
        try { return new FileInfo(path).Length; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Counts only the folder's top level. If an IO or access error stops the walk partway, the
    /// totals gathered so far are returned, but cancellation still throws.
    /// </summary>
    static (int Count, long Bytes) CountFiles(string folder, CancellationToken ct)
    {
        int count = 0;
        long bytes = 0;
        try
        {
            var dir = new DirectoryInfo(folder);
            foreach (var f in dir.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
            {
                ct.ThrowIfCancellationRequested();
                count++;
                bytes += f.Length;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Counts whatever could be read.
        }
        return (count, bytes);
    }

    /// <summary>
    /// Files are sorted case-insensitively by name before the cap applies, so the whole folder is
    /// read even when only the first MaxSampleFiles are kept. A folder of exactly 2000 files is not
    /// truncated, but one of 2001 is.
    /// </summary>
    static SetBankRows SampleRows(SetBankFile file, CancellationToken ct)
    {
        if (!Directory.Exists(file.FullPath))
        {
            return new SetBankRows([], "The folder is not in the SET.");
        }
        var listed = new List<FileInfo>();
        bool truncated = false;
        try
        {
            var dir = new DirectoryInfo(file.FullPath);
            var all = dir.EnumerateFiles("*", SearchOption.TopDirectoryOnly)
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var f in all)
            {
                ct.ThrowIfCancellationRequested();
                if (listed.Count >= MaxSampleFiles)
                {
                    truncated = true;
                    break;
                }
                listed.Add(f);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new SetBankRows([], "The folder could not be read: " + e.Message);
        }
        // Any folder not labelled PCM is treated as the MULTISMP folder.
        var type = file.Label.Equals("PCM", StringComparison.OrdinalIgnoreCase)
            ? "Sample file" : "Multisample file";
        var rows = listed
            .Select((f, i) => new SetContentRow(i + 1, f.Name, None, type, f.Length))
            .ToList();
        // The total in the note is the file's EntryCount, taken when BankFiles built the file, not
        // a recount of the folder.
        return new SetBankRows(
            rows, truncated ? $"Showing the first {MaxSampleFiles:N0} of {file.EntryCount:N0} files." : null,
            truncated);
    }
}
