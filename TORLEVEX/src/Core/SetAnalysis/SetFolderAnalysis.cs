/*
 * Records holding the results of a read-only scan of a .SET folder: each SubfolderOverview gives
 * one subdirectory's presence, file count, byte total and per-extension counts. SetFolderAnalysis
 * groups these into standard and extra lists alongside global totals and extension counts, and
 * derives display strings and present/missing tallies from them.
 */
using TORLEVEX.Core.Explorer;

namespace TORLEVEX.Core.SetAnalysis;

/// <summary>
/// Read-only folder and extension analysis for a .SET container.
/// </summary>
public record SubfolderOverview(
    string Name,
    bool IsStandard,
    bool IsPresent,
    int FileCount,
    long TotalBytes,
    IReadOnlyDictionary<string, int> ExtensionCounts)
{
    public string FormattedSize => ExplorerItem.FormatBytes(TotalBytes);

    /// <summary>
    /// Lists extensions by descending count, so {".sty": 3, ".pcm": 5} gives "5 .pcm, 3 .sty";
    /// equal counts keep dictionary order because OrderByDescending is stable, and an empty
    /// dictionary yields "No files".
    /// </summary>
    public string ExtensionSummary => ExtensionCounts.Count > 0
        ? string.Join(", ", ExtensionCounts.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Value} {kv.Key}"))
        : "No files";
}

public record SetFolderAnalysis(
    string SetPath,
    string SetName,
    DateTime AnalyzedAt,
    int TotalFiles,
    long TotalBytes,
    IReadOnlyList<SubfolderOverview> StandardSubfolders,
    IReadOnlyList<SubfolderOverview> ExtraSubfolders,
    IReadOnlyDictionary<string, int> GlobalExtensionCounts,
    string ScopeNote)
{
    public const string CanonicalScopeNote =
        "Folder-layout observation only: describes observed immediate subdirectories and extension distributions in this folder. " +
        "It does not verify internal KORG file semantics, model compatibility, sound dependencies, or validity.";

    public string FormattedTotalSize => ExplorerItem.FormatBytes(TotalBytes);

    /// <summary>
    /// Both tallies read the same IsPresent flag, so they always sum to StandardSubfolders.Count.
    /// </summary>
    public int PresentStandardCount => StandardSubfolders.Count(s => s.IsPresent);
    public int MissingStandardCount => StandardSubfolders.Count(s => !s.IsPresent);
}
