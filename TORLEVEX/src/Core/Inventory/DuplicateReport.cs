using TORLEVEX.Core.Explorer;
using System;
using System.Collections.Generic;

namespace TORLEVEX.Core.Inventory;

/// <summary>
/// Represents a group of files that have the identical size and identical SHA-256 hash.
/// </summary>
/// <param name="Sha256Hash">The SHA-256 cryptographic hash of the file bytes.</param>
/// <param name="SizeBytes">The size of the duplicated file in bytes.</param>
/// <param name="Files">The collection of duplicate inventory file entries.</param>
public record DuplicateGroup(
    string Sha256Hash,
    long SizeBytes,
    IReadOnlyList<InventoryFileEntry> Files)
{
    /// <summary>Gets the total number of duplicated file instances in this group.</summary>
    public int FileCount => Files.Count;

    /// <summary>
    /// Gets the theoretical reclaimable space in bytes (assumes keeping only one copy and deleting the rest).
    /// This is a theoretical estimate and must not be used to trigger automated file deletions.
    /// </summary>
    public long TheoreticalReclaimableBytes => SizeBytes * Math.Max(0, FileCount - 1);

    /// <summary>Gets a user-friendly string representation of the group file size.</summary>
    public string FormattedSize => ExplorerItem.FormatBytes(SizeBytes);

    /// <summary>Gets a user-friendly string representation of the theoretical reclaimable space.</summary>
    public string FormattedReclaimableBytes => ExplorerItem.FormatBytes(TheoreticalReclaimableBytes);
}

/// <summary>
/// Consolidated summary of exact duplicate analysis across the local Explorer index.
/// </summary>
/// <param name="Groups">The list of detected duplicated file groups.</param>
/// <param name="TotalDuplicateFiles">Total number of file instances involved in duplication groups.</param>
/// <param name="TotalTheoreticalReclaimableBytes">Total theoretical space gained if all duplicate copies were consolidated to a single copy.</param>
/// <param name="UnstableOrSkippedFiles">Count of files skipped due to changes during file system stabilization checks.</param>
public record DuplicateSummary(
    IReadOnlyList<DuplicateGroup> Groups,
    int TotalDuplicateFiles,
    long TotalTheoreticalReclaimableBytes,
    int UnstableOrSkippedFiles)
{
    /// <summary>
    /// Standard disclaimer about theoretical space reclaimable and read-only nature of this analysis.
    /// </summary>
    public const string Disclaimer = "Exact Duplicate Analysis is based on byte size and SHA-256 streaming hash comparison. "
        + "Theoretical reclaimable space assumes removing all but one copy per duplicate group. "
        + "This tool is strictly read-only and never deletes, moves, or merges files. "
        + "Duplicate files do NOT necessarily imply they are unused, redundant, or safe to remove, as separate KORG sets or banks may reference them independently.";

    /// <summary>Gets a user-friendly string representation of the total theoretical reclaimable space.</summary>
    public string FormattedTotalReclaimableBytes => ExplorerItem.FormatBytes(TotalTheoreticalReclaimableBytes);
}
