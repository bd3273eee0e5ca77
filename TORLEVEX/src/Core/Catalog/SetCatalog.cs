using System.Text.RegularExpressions;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Core.Catalog;

/// <summary>
/// An index of every bank of a style SET: name, entry count, per-entry names.
/// Bank files are read through the shared-access reader; PCM files are only
/// counted and sized, never read.
///
/// The listed categories and their folders are given by <see cref="Layout"/>.
/// </summary>
public sealed class SetCatalog
{
    /// <summary>The numbered file name convention — "001 Real-Time Category" etc.</summary>
    private static readonly Regex Numbered =
        new(@"^(?<n>\d{1,3})\s+(?<name>.*)$");

    /// <summary>Case-insensitive compare that reads like a console listing:
    /// embedded digit runs compare numerically, so PC4_001 comes before
    /// PC4_019E instead of after it.</summary>
    private static readonly IComparer<string> NaturalNameComparer =
        Comparer<string>.Create(CompareNaturalNames);

    private static int CompareNaturalNames(string? left, string? right)
    {
        // Identical references, including two nulls, compare equal; a null name sorts before any
        // non-null one.
        if (ReferenceEquals(left, right)) return 0;
        if (left is null) return -1;
        if (right is null) return 1;

        // Consume digit runs numerically (leading zeros insignificant);
        // compare one name character at a time otherwise, case-insensitively.
        int i = 0, j = 0;
        // Each pass consumes either one whole digit run from both names or one character from
        // each.
        while (i < left.Length && j < right.Length)
        {
            if (char.IsAsciiDigit(left[i]) && char.IsAsciiDigit(right[j]))
            {
                // The run starts are kept so the leading zeros skipped below can still break a
                // tie.
                int runStart = i;
                int runRightStart = j;
                while (i < left.Length && left[i] == '0') i++;       // skip leading zeros
                while (j < right.Length && right[j] == '0') j++;
                int iStart = i, jStart = j;
                while (i < left.Length && char.IsAsciiDigit(left[i])) i++;
                while (j < right.Length && char.IsAsciiDigit(right[j])) j++;
                // Once leading zeros are dropped, a longer run is a larger number: "019" against
                // "1" leaves runs of 2 and 1 digits, so 19 sorts after 1.
                int iLength = i - iStart, jLength = j - jStart;
                if (iLength != jLength) return iLength.CompareTo(jLength);
                for (int k = 0; k < iLength; k++)
                {
                    // Runs of equal length compare digit by digit, which matches numeric order.
                    int byDigit = left[iStart + k].CompareTo(right[jStart + k]);
                    if (byDigit != 0) return byDigit;
                }
                // 007 vs 7 are equal numerically; fewer leading zeros sort first
                int runCompare = (iStart - runStart).CompareTo(jStart - runRightStart);
                if (runCompare != 0) return runCompare;
            }
            else
            {
                // A digit meeting a non-digit also lands here, so digits sort before letters by
                // character code.
                int byChar = char.ToUpperInvariant(left[i]).CompareTo(char.ToUpperInvariant(right[j]));
                if (byChar != 0) return byChar;
                i++; j++;
            }
        }
        // The consumed parts were equally long, so the shorter name is a prefix and sorts first
        // ("PC4" before "PC4E"); names of equal length fall back to ordinal case-insensitive
        // order.
        int byLength = left.Length.CompareTo(right.Length);
        return byLength != 0 ? byLength : StringComparer.OrdinalIgnoreCase.Compare(left, right);
    }

    /// <summary>
    /// Performance banks may sit in any of three folders; banks from every existing folder go into
    /// one list, in folder order. Sound has no SOLMEREX extension, so sound banks are only read as
    /// files.
    /// </summary>
    public static readonly IReadOnlyDictionary<SetCategory, (string[] Folders, string Ext)> Layout =
        new Dictionary<SetCategory, (string[], string)>
        {
            [SetCategory.Style]       = (["STYLE"], ".STY"),
            [SetCategory.Performance] = (["PERFORM", "PERFORMANCE", "KEYBOARDSET"], ".PRF"),
            [SetCategory.Pad]         = (["PAD"], ".PAD"),
            [SetCategory.Sound]       = (["SOUND"], ".PCG"),
        };

    /// <summary>
    /// SOLMEREX variants store a bank as a FOLDER of per-slot files with these
    /// extensions instead of one KORF file.
    /// </summary>
    public static readonly IReadOnlyDictionary<SetCategory, string> SolmerexExtensions =
        new Dictionary<SetCategory, string>
        {
            [SetCategory.Style]       = ".STG",
            [SetCategory.Pad]         = ".PDC",
            [SetCategory.Performance] = ".KSC",
        };

    private SetCatalog(string rootPath)
    {
        RootPath = rootPath;
        Name = new DirectoryInfo(rootPath).Name;
    }

    public string RootPath { get; }
    public string Name { get; }
    public Dictionary<SetCategory, List<CatalogBank>> Banks { get; } = [];

    public int FileCount { get; private set; }
    public long TotalBytes { get; private set; }
    public int PcmFileCount { get; private set; }
    public long PcmBytes { get; private set; }
    public List<string> Issues { get; } = [];

    public IReadOnlyList<CatalogBank> GetBanks(SetCategory category)
        => Banks.TryGetValue(category, out var list) ? list : Array.Empty<CatalogBank>();

    public int EntryCount(SetCategory category) => GetBanks(category).Sum(b => b.Entries.Count);

    /// <summary>
    /// Accepts the root itself, or a folder ONE level above it — a folder
    /// holding exactly one set root is unambiguous; several candidates
    /// resolve to nothing.
    /// </summary>
    public static string? ResolveRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return null;
        if (LooksLikeSetRoot(path)) return Path.GetFullPath(path);
        // Only immediate subfolders are tried; zero or several matches give null.
        var candidates = Directory.GetDirectories(path).Where(LooksLikeSetRoot).ToList();
        return candidates.Count == 1 ? Path.GetFullPath(candidates[0]) : null;
    }

    /// <summary>
    /// A set root carries at least one of the known category folders.
    /// </summary>
    public static bool LooksLikeSetRoot(string dir)
        => new[] { "STYLE", "SOUND", "PAD", "PCM", "MULTISMP", "KEYBOARDSET",
                   "PERFORM", "GLOBAL", "SONGBOOK" }
           .Any(k => Directory.Exists(Path.Combine(dir, k)));

    public static SetCatalog Load(string path, CancellationToken ct = default)
    {
        // An unresolvable path throws instead of yielding an empty catalog.
        var root = ResolveRoot(path) ?? throw new DirectoryNotFoundException($"Not a SET folder: {path}");
        var catalog = new SetCatalog(root);

        // This pass counts every file under the root, PCM files included, so TotalBytes already
        // contains PcmBytes. Cancellation is checked only here, once per file.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            catalog.FileCount++;
            var info = new FileInfo(file);
            catalog.TotalBytes += info.Length;
            if (string.Equals(Path.GetExtension(file), ".PCM", StringComparison.OrdinalIgnoreCase))
            {
                catalog.PcmFileCount++;
                catalog.PcmBytes += info.Length;
            }
        }

        foreach (var (category, (folders, ext)) in Layout)
        {
            var list = new List<CatalogBank>();
            foreach (var folder in folders)
            {
                var dir = Path.Combine(root, folder);
                if (!Directory.Exists(dir)) continue;
                // Banks are ordered by file stem with the natural comparer, so "PC4_001" comes
                // before "PC4_019E".
                foreach (var file in Directory.EnumerateFiles(dir, "*" + ext, Fs.Ci).OrderBy(Path.GetFileNameWithoutExtension, NaturalNameComparer))
                {
                    var bank = ReadBank(category, file);
                    list.Add(bank);
                    // Issues are prefixed with folder and file name so the flat list still shows
                    // where each came from.
                    catalog.Issues.AddRange(bank.Issues.Select(i => $"{folder}\\{bank.FileName}: {i}"));
                }

                // SOLMEREX banks: a folder per bank holding one file per slot —
                // the folder NAME carries the bank name.
                if (SolmerexExtensions.TryGetValue(category, out var solmerexExt))
                {
                    foreach (var subDir in Directory.EnumerateDirectories(dir)
                                                    .OrderBy(Path.GetFileName, NaturalNameComparer))
                    {
                        // A subfolder counts as a bank only if it holds at least one slot file.
                        // Folders holding only other files are skipped.
                        if (Directory.EnumerateFiles(subDir, "*" + solmerexExt, Fs.Ci).Any())
                        {
                            list.Add(ReadFolderBank(category, subDir, solmerexExt));
                            // Empty bank folders listed below do not set IsSolmerex.
                            catalog.IsSolmerex = true;
                        }
                        else if (IsSolmerexName(root) && !Directory.EnumerateFileSystemEntries(subDir).Any())
                        {
                            // Empty bank folders of a SOLMEREX set are still
                            // listed as banks under their folder names.
                            list.Add(ReadFolderBank(category, subDir, solmerexExt));
                        }
                    }
                }
            }
            // Every Layout category gets a list, empty when none of its folders exist.
            catalog.Banks[category] = list;
        }

        return catalog;
    }

    /// <summary>True when at least one bank was read from a folder of
    /// per-slot SOLMEREX files.</summary>
    public bool IsSolmerex { get; private set; }

    /// <summary>
    /// Trailing separators are trimmed so a root given as "X.SOLMEREX\" still matches.
    /// </summary>
    public static bool IsSolmerexName(string root)
        => root.TrimEnd('\\', '/').EndsWith(".SOLMEREX", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A bank stored as a folder of per-slot SOLMEREX files. A file named with a
    /// leading number ("07 EP in Town") takes that slot and the rest of the
    /// name; the first file for a slot wins.
    /// </summary>
    public static CatalogBank ReadFolderBank(SetCategory category, string folder, string ext)
    {
        var entries = new Dictionary<int, CatalogEntry>();
        var unnumbered = new List<string>();
        // Ordinal case-insensitive order makes "first file for a slot wins" give the same result
        // on every run.
        foreach (var file in Directory.EnumerateFiles(folder, "*" + ext, Fs.Ci)
                                      .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            var m = Numbered.Match(stem);
            // File numbers are 1-based and slots 0-based, so "07 EP in Town" takes slot 6. Number
            // 0, a taken slot, or more than three digits sends the file to the unnumbered list.
            if (m.Success && int.TryParse(m.Groups["n"].Value, out int n) && n >= 1 && !entries.ContainsKey(n - 1))
                entries[n - 1] = new CatalogEntry(n - 1, m.Groups["name"].Value.Trim(), 0, file);
            else unnumbered.Add(file);
        }
        // Unnumbered files: place each into the lowest FREE slot.
        int next = 0;
        // The search never restarts at 0, because slots only fill up. Example: numbered files hold
        // slots 0 and 2, so two unnumbered files take slots 1 and 3.
        foreach (var f in unnumbered)
        {
            while (entries.ContainsKey(next)) next++;
            entries[next] = new CatalogEntry(next, Path.GetFileNameWithoutExtension(f), 0, f);
        }
        // Folder banks carry no issues, an Unknown index format and kind 0 for every entry.
        return new CatalogBank(category, folder, entries, Array.Empty<string>(), KorfIndexFormat.Unknown);
    }

    /// <summary>Parses the KORF container and its index from the bank file;
    /// named records become entries, the first one per slot wins.</summary>
    public static CatalogBank ReadBank(SetCategory category, string file)
    {
        var issues = new List<string>();
        var entries = new Dictionary<int, CatalogEntry>();
        var format = KorfIndexFormat.Unknown;
        try
        {
            var data = ReadShared(file);
            var container = KorfContainer.Parse(data);
            // An invalid container yields a bank with the container's issues and no entries.
            if (!container.IsValid)
            {
                issues.AddRange(container.Issues);
                return new CatalogBank(category, file, entries, issues, KorfIndexFormat.Unknown);
            }

            // The catalog surfaces only NAMED index records.
            var index = KorfIndex.Parse(data, container);
            issues.AddRange(index.Issues);
            format = index.Format;
            // Records with blank names are dropped.
            var records = index.Records.Where(r => !string.IsNullOrWhiteSpace(r.Name));
            if (category == SetCategory.Style)
                // only kind-2 records are listed
                records = records.Where(r => r.Kind == KorfKind.Style);

            // When several records share a slot, the first in index order is kept.
            foreach (var r in records)
                if (!entries.ContainsKey(r.Slot))
                    entries[r.Slot] = new CatalogEntry(r.Slot, r.Name.Trim(), r.Kind, file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become issues; other exceptions reach the caller. After a
            // failed read the format stays Unknown.
            issues.Add(ex.Message);
        }
        return new CatalogBank(category, file, entries, issues, format);
    }

    /// <summary>Reads a whole file with read-only access, opened with
    /// FileShare.Read.</summary>
    internal static byte[] ReadShared(string path)
    {
        // If another process already holds the file open for writing, opening it throws an
        // IOException.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var data = new byte[fs.Length];
        // A file that shrinks while being read makes this throw EndOfStreamException, an
        // IOException.
        fs.ReadExactly(data);
        return data;
    }
}
