using TORLEVEX.Core.Explorer;

namespace TORLEVEX.Core.Inventory;

/// <summary>Represents a scanned file entry with metadata and classification.</summary>
public record InventoryFileEntry(
    string RelativePath,
    string FullPath,
    string FileName,
    string Extension,
    long SizeBytes,
    DateTime LastWriteTime,
    FileAttributes Attributes,
    KorgResourceType ResourceType,
    string? Sha256Hash = null,
    bool HashFailedOrUnstable = false
)
{
    /// <summary>
    /// Computed on each read rather than stored, so a with-copy that changes SizeBytes shows the
    /// new size, and it has no backing field to affect record equality.
    /// </summary>
    public string FormattedSize => ExplorerItem.FormatBytes(SizeBytes);
    /// <summary>
    /// Derived from ResourceType on every read, so the label always follows the current
    /// classification.
    /// </summary>
    public string ResourceTypeName => KorgResourceClassifier.GetDisplayName(ResourceType);
}

/// <summary>Represents a scanned directory entry with recursive aggregated counts.</summary>
public record InventoryDirectoryEntry(
    string RelativePath,
    string FullPath,
    string DirectoryName,
    int FileCount,
    long TotalBytes,
    bool IsEmpty
);

/// <summary>Represents scanner information notices (inaccessible directories, skipped reparse points, etc.).</summary>
public record InventoryNotice(
    string Path,
    string Message,
    bool IsSkippedJunction
);

/// <summary>Represents aggregated inventory indices and distributions.</summary>
public record InventorySummary(
    int TotalFiles,
    long TotalBytes,
    int TotalDirectories,
    int EmptyDirectoriesCount,
    int NonEmptyDirectoriesCount,
    IReadOnlyDictionary<KorgResourceType, (int Count, long Bytes)> ResourceTypeDistribution,
    IReadOnlyDictionary<string, (int Count, long Bytes)> ExtensionDistribution,
    IReadOnlyDictionary<string, (int Count, long Bytes)> DirectoryDistribution,
    int UnrecognizedFilesCount,
    int InaccessibleOrSkippedLocationsCount
)
{
    /// <summary>
    /// Uses the same formatter as ExplorerItem so totals read like file sizes.
    /// </summary>
    public string FormattedTotalBytes => ExplorerItem.FormatBytes(TotalBytes);
}
