using System;
using System.Globalization;
using System.IO;

namespace TORLEVEX.Core.Explorer;

/// <summary>
/// Immutable view model for a file or folder row shown in the Explorer view.
/// Network-free, pure data; UI binds to instances and never inspects
/// <see cref="FileSystemInfo"/> directly.
/// </summary>
public record ExplorerItem(
    string Name,
    string FullPath,
    bool IsDirectory,
    string Extension,
    long SizeBytes,
    DateTime LastWriteTime,
    DateTime CreationTime,
    FileAttributes Attributes,
    string TypeName)
{
    /// <summary>Returns true if this folder is a KORG SET folder.</summary>
    public bool IsSetFolder =>
        IsDirectory && Name.EndsWith(".SET", StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns true if this folder is a SOLMEREX (karaoke sound) folder.</summary>
    public bool IsSolmerexFolder =>
        IsDirectory && Name.EndsWith(".SOLMEREX", StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns true if this item is a .STY file.</summary>
    public bool IsStyFile =>
        !IsDirectory && Extension.Equals(".STY", StringComparison.OrdinalIgnoreCase);

    public bool IsPcgFile =>
        !IsDirectory && Extension.Equals(".PCG", StringComparison.OrdinalIgnoreCase);

    public bool IsPcmFile =>
        !IsDirectory && Extension.Equals(".PCM", StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns true for .KMP multisample files.</summary>
    public bool IsKmpFile =>
        !IsDirectory && Extension.Equals(".KMP", StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns true for .PAD pad files.</summary>
    public bool IsPadFile =>
        !IsDirectory && Extension.Equals(".PAD", StringComparison.OrdinalIgnoreCase);

    /// <summary>Returns true for .PRF performance files.</summary>
    public bool IsPrfFile =>
        !IsDirectory && Extension.Equals(".PRF", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true if this item is any recognized KORG file
    /// (.STY, .PCG, .PCM, .KMP, .PAD, .PRF).
    /// </summary>
    public bool IsKnownKorgFile =>
        IsStyFile || IsPcgFile || IsPcmFile || IsKmpFile || IsPadFile || IsPrfFile;

    /// <summary>
    /// Formatted size string for display: "1.2 MB", "456 KB", or "&lt;DIR&gt;" for folders.
    /// </summary>
    public string FormattedSize
    {
        get
        {
            // Folder rows never show a byte count, whatever SizeBytes holds.
            if (IsDirectory)
            {
                return "<DIR>";
            }
            return FormatBytes(SizeBytes);
        }
    }

    /// <summary>
    /// Format a byte count as a compact human-readable string.
    /// Uses binary (1024-based) units.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        // Negative sizes show as a dash. FromFileSystemInfo uses -1 for anything that is not a
        // file.
        if (bytes < 0)
            return "-";
        // Below 1 KiB the exact count is shown with grouping, e.g. 1023 -> "1,023 B".
        if (bytes < 1024)
            return bytes.ToString("#,##0 B", CultureInfo.InvariantCulture);
        // One decimal place for KB, e.g. 1536 -> "1.5 KB".
        if (bytes < 1_048_576)
            return (bytes / 1024.0).ToString("F1", CultureInfo.InvariantCulture) + " KB";
        // Two decimal places from MB up, e.g. 1572864 -> "1.50 MB".
        if (bytes < 1_073_741_824)
            return (bytes / 1_048_576.0).ToString("F2", CultureInfo.InvariantCulture) + " MB";
        // GB is the largest unit, so bigger sizes just grow the GB figure.
        return (bytes / 1_073_741_824.0).ToString("F2", CultureInfo.InvariantCulture) + " GB";
    }

    /// <summary>
    /// Build a friendly "Type" label from the on-disk item.
    /// Folders produce "Folder" or "KORG SET Folder"; files map common KORG
    /// extensions to a short family label.
    /// </summary>
    public static string ResolveTypeName(string name, bool isDirectory, string extension)
    {
        if (isDirectory)
        {
            // These suffix tests must stay in step with IsSetFolder and IsSolmerexFolder so the label
            // and the flags agree.
            if (name.EndsWith(".SET", StringComparison.OrdinalIgnoreCase))
                return "KORG SET Folder";
            if (name.EndsWith(".SOLMEREX", StringComparison.OrdinalIgnoreCase))
                return "KORG SOLMEREX Folder";
            return "Folder";
        }

        // The extension keeps its leading dot and case is ignored, so an unmapped ".txt" becomes
        // ".TXT File". An empty extension falls through to plain "File".
        return extension.ToUpperInvariant() switch
        {
            ".STY"  => "KORG Style (.STY)",
            ".PCG"  => "KORG Sound (.PCG)",
            ".PCM"  => "KORG Sample (.PCM)",
            ".KMP"  => "KORG Multisample (.KMP)",
            ".PAD"  => "KORG Pad (.PAD)",
            ".PRF"  => "KORG Performance (.PRF)",
            _       when !string.IsNullOrEmpty(extension) => extension.ToUpperInvariant() + " File",
            _       => "File",
        };
    }

    /// <summary>
    /// Construct an <see cref="ExplorerItem"/> from a <see cref="FileSystemInfo"/>
    /// (either a <see cref="FileInfo"/> or <see cref="DirectoryInfo"/>).
    /// </summary>
    public static ExplorerItem FromFileSystemInfo(FileSystemInfo info)
    {
        // Whether the item is a folder comes from the attribute flag, not from whether info is a
        // DirectoryInfo or a FileInfo.
        bool isDir = (info.Attributes & FileAttributes.Directory) != 0;
        // Folders, and anything that is not a FileInfo, get -1, which FormatBytes renders as "-".
        long sizeBytes = isDir ? -1L : (info as FileInfo)?.Length ?? -1L;
        // Folders get an empty extension, so a dotted folder name such as "X.SET" is never taken
        // for a file type.
        string ext = isDir ? string.Empty : info.Extension ?? string.Empty;
        string typeName = ResolveTypeName(info.Name, isDir, ext);
        return new ExplorerItem(
            Name: info.Name,
            FullPath: info.FullName,
            IsDirectory: isDir,
            Extension: ext,
            SizeBytes: sizeBytes,
            LastWriteTime: info.LastWriteTime,
            CreationTime: info.CreationTime,
            Attributes: info.Attributes,
            TypeName: typeName);
    }
}
