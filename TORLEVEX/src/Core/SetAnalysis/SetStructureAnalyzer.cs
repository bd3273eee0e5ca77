using System.IO;

namespace TORLEVEX.Core.SetAnalysis;

/// <summary>
/// Observational analyzer for the standard Set folder layout and arbitrary
/// subfolders. It inspects only immediate child directories and files of the
/// given folder. It does not recurse, parse, validate, or infer semantics from
/// file contents.
/// </summary>
public static class SetStructureAnalyzer
{
    /// <summary>Standard KORG Set folder names recognized by this observer.</summary>
    public static readonly IReadOnlyList<string> StandardFolderNames =
        ["GLOBAL", "PERF", "SOUND", "PROGRAM", "STYLE", "PAD", "PCM", "MULTISMP", "SAMPLE", "SONGBOOK"];

    /// <summary>
    /// Inspects the immediate children of <paramref name="folderPath"/>.
    /// Standard folder names are reported explicitly (with presence/absence);
    /// any other child directories are enumerated as additional subfolders.
    /// </summary>
    public static SetFolderAnalysis Analyze(string folderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        var root = new DirectoryInfo(folderPath);
        if (!root.Exists)
            throw new DirectoryNotFoundException($"Directory not found: {folderPath}");

        var folderName = root.Name;
        // Local time, not UTC.
        var generatedAt = DateTime.Now;

        DirectoryInfo[] immediateDirs;
        try
        {
            immediateDirs = root.GetDirectories();
        }
        catch (Exception ex)
        {
            // Any failure while listing subdirectories aborts the analysis, with the path
            // attached.
            throw new IOException($"Failed to inspect subdirectories of '{folderPath}': {ex.Message}", ex);
        }

        // Names match ignoring case, so "pcm" is reported as PCM. If several folders differ from a
        // standard name only in case, the last listed one is inspected and the others appear in
        // neither list.
        var childByName = new Dictionary<string, DirectoryInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in immediateDirs)
            childByName[child.Name] = child;

        // Standard folders — always represented in list order.
        var standardOverviews = new List<SubfolderOverview>();
        var matchedStandardNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var standardName in StandardFolderNames)
        {
            if (childByName.TryGetValue(standardName, out var child))
            {
                // Keeps the on-disk spelling, which is what excludes the folder from the
                // additional list.
                matchedStandardNames.Add(child.Name);
                standardOverviews.Add(InspectSubfolder(child, isStandard: true));
            }
            else
            {
                // Absent standard folders are still listed with zero totals, so the list always
                // holds every standard name in fixed order.
                standardOverviews.Add(new SubfolderOverview(
                    standardName,
                    IsStandard: true,
                    IsPresent: false,
                    FileCount: 0,
                    TotalBytes: 0,
                    ExtensionCounts: new Dictionary<string, int>()));
            }
        }

        // Additional (non-standard) subfolders, newly inspected only.
        var additionalOverviews = new List<SubfolderOverview>();
        foreach (var child in immediateDirs)
        {
            if (matchedStandardNames.Contains(child.Name))
                continue;
            additionalOverviews.Add(InspectSubfolder(child, isStandard: false));
        }

        // Aggregate extension counts across the root folder's immediate files
        // AND every observed immediate subfolder's files (reused values only).
        var aggregateExtensions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int aggregateFileCount = 0;
        long aggregateTotalBytes = 0L;

        // Root files counted before a failure stay in the totals, and the rest are skipped.
        try
        {
            foreach (var f in root.GetFiles())
            {
                aggregateFileCount++;
                aggregateTotalBytes += f.Length;
                // Extensions include the dot and are upper-cased, so ".wav" and ".WAV" count
                // together. Files without one count as "(no ext)".
                var ext = string.IsNullOrEmpty(f.Extension) ? "(no ext)" : f.Extension.ToUpperInvariant();
                aggregateExtensions[ext] = aggregateExtensions.GetValueOrDefault(ext) + 1;
            }
        }
        catch { /* Non-fatal: root file listing failure does not invalidate structure report. */ }

        // Only present folders contribute; absent standard entries hold zeros anyway.
        foreach (var overview in standardOverviews.Where(s => s.IsPresent).Concat(additionalOverviews))
        {
            aggregateFileCount += overview.FileCount;
            aggregateTotalBytes += overview.TotalBytes;
            foreach (var kv in overview.ExtensionCounts)
                aggregateExtensions[kv.Key] = aggregateExtensions.GetValueOrDefault(kv.Key) + kv.Value;
        }

        return new SetFolderAnalysis(
            root.FullName,
            folderName,
            generatedAt,
            aggregateFileCount,
            aggregateTotalBytes,
            standardOverviews.AsReadOnly(),
            additionalOverviews.AsReadOnly(),
            aggregateExtensions,
            ScopeNote: SetFolderAnalysis.CanonicalScopeNote);
    }

    // ── Private helpers ──────────────────────────────────────────────────

    private static SubfolderOverview InspectSubfolder(DirectoryInfo dir, bool isStandard)
    {
        // Counts only the folder's immediate files.
        int fileCount = 0;
        long totalBytes = 0L;
        var extensionCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var files = dir.GetFiles();
            // The count comes from the listing before sizes are read. A failure while reading
            // sizes keeps the full count with partial bytes and extensions, while a failure
            // listing files leaves everything at zero.
            fileCount = files.Length;

            foreach (var f in files)
            {
                totalBytes += f.Length;
                var ext = string.IsNullOrEmpty(f.Extension) ? "(no ext)" : f.Extension.ToUpperInvariant();
                extensionCounts[ext] = extensionCounts.GetValueOrDefault(ext) + 1;
            }
        }
        catch
        {
            // Non-fatal: an unreadable subfolder stays present but with zero-file totals.
        }

        return new SubfolderOverview(
            dir.Name,
            isStandard,
            IsPresent: true,
            FileCount: fileCount,
            TotalBytes: totalBytes,
            ExtensionCounts: extensionCounts);
    }
}
