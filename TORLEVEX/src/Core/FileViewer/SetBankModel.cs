using System;
using TORLEVEX.Core.Catalog;

namespace TORLEVEX.Core.FileViewer;

/// <summary>
/// Един банков файл в SET контент.
/// </summary>
public sealed record SetBankFile(
    string Group,
    string Label,
    string FullPath,
    SetBankKind Kind,
    long? SizeBytes,
    int EntryCount,
    string? Problem,
    CatalogBank? Bank = null)
{
    /// <summary>
    /// A null size shows "-", unlike 0, which is still formatted as a byte count.
    /// </summary>
    public string SizeText => SizeBytes is long size ? Explorer.ExplorerItem.FormatBytes(size) : "-";
}

/// <summary>
/// Една записка вътре в SET файл.
/// Съдържа вътрешни метаданни (Version, Type) и размер.
/// </summary>
public sealed record SetContentRow(
    int Id,
    string Name,
    string Version,
    string Type,
    long? SizeBytes)
{
    /// <summary>
    /// Null means no size is known and prints "-"; a zero size still goes through FormatBytes.
    /// </summary>
    public string SizeText => SizeBytes is long size ? Explorer.ExplorerItem.FormatBytes(size) : "-";
}
