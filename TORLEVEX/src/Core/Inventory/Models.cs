using System;
using System.Collections.Generic;

namespace TORLEVEX.Core.Inventory;

/// <summary>
/// Complete read-only inventory scan result of a KORG SET / Pack directory.
/// </summary>
/// <param name="RootPath">Path of the scanned SET / Pack root.</param>
/// <param name="RootName">Name of the scanned SET / Pack.</param>
/// <param name="ScannedAt">Timestamp of the scan result.</param>
/// <param name="Elapsed">Processing time elapsed during scanning.</param>
/// <param name="IsCompleted">True if the scan ran to completion.</param>
/// <param name="CancellationOrErrorMessage">Cancellation or error reason, if any.</param>
/// <param name="Files">List of files found.</param>
/// <param name="Directories">List of directories visited.</param>
/// <param name="Notices">List of notices and warnings during reading.</param>
/// <param name="Summary">Compiled metrics and sizes of the scan.</param>
/// <param name="Duplicates">Duplicate analysis result.</param>
public record SetInventoryResult(
    string RootPath,
    string RootName,
    DateTime ScannedAt,
    TimeSpan Elapsed,
    bool IsCompleted,
    string? CancellationOrErrorMessage,
    IReadOnlyList<InventoryFileEntry> Files,
    IReadOnlyList<InventoryDirectoryEntry> Directories,
    IReadOnlyList<InventoryNotice> Notices,
    InventorySummary Summary,
    DuplicateSummary? Duplicates)
{
    /// <summary>Explicit warning string stating the exclusively read-only inventory scope limitations.</summary>
    public const string ScopeNote = "Read-Only SET Inventory & Duplicate Analysis: Discovers nested files, observed extensions, and optional SHA-256 duplicate content. Does not modify any files or verify KORG internal semantics or model compatibility.";
}

/// <summary>
/// Computed grouping semantics of a file based on its observed extension. Classification is heuristic and non-exhaustive.
/// </summary>
public enum KorgResourceType
{
    /// <summary>Unrecognized file.</summary>
    Unknown = 0,
    /// <summary>Styles (.STY).</summary>
    Style = 1,
    /// <summary>Sounds / Programs (.PCG).</summary>
    SoundPcg = 2,
    /// <summary>Samples (.PCM).</summary>
    SamplePcm = 3,
    /// <summary>Multisamples (.KMP).</summary>
    MultisampleKmp = 4,
    /// <summary>Pads (.PAD).</summary>
    Pad = 5,
    /// <summary>Performances (.PRF).</summary>
    PerformancePrf = 6,
    /// <summary>SongBooks (.SBD / .SBL).</summary>
    Songbook = 7,
    /// <summary>Global settings (.GLB).</summary>
    Global = 8,
    /// <summary>KORG sample files (.KSF).</summary>
    SampleKsf = 9,
    /// <summary>Standard MIDI files (.MID, .KAR).</summary>
    Midi = 10,
    /// <summary>Documentation and text files (.PDF, .TXT, .DOC).</summary>
    TextDocument = 11,
    /// <summary>Known auxiliary support files (.INF, .BIN, .BAK, .INI).</summary>
    OtherKnown = 12
}

/// <summary>
/// Helper utility for mapping file extensions to their grouping type and display label.
/// </summary>
public static class KorgResourceClassifier
{
    /// <summary>
    /// Maps a file extension (e.g., ".STY") to its KorgResourceType category.
    /// </summary>
    public static KorgResourceType Classify(string? extension)
    {
        // Null, empty or whitespace-only input returns Unknown instead of throwing, so a file with
        // no extension still gets classified.
        if (string.IsNullOrWhiteSpace(extension))
            return KorgResourceType.Unknown;

        var ext = extension.Trim().ToUpperInvariant();
        // Input is accepted with or without the leading dot, so "kmp" becomes ".KMP". Only one dot
        // is ever added and none are removed, so "..sty" stays "..STY" and falls through to
        // Unknown.
        if (!ext.StartsWith('.'))
            ext = "." + ext;

        // Matching is exact on the whole normalized string, so any extension not listed ends up as
        // Unknown, including compound ones such as ".BAK.OLD". Some types cover several extensions
        // (SBD/SBL, MID/KAR), so a type does not map back to one extension. A new type added here
        // also needs a label in GetDisplayName, or its enum name is shown instead.
        return ext switch
        {
            ".STY" => KorgResourceType.Style,
            ".PCG" => KorgResourceType.SoundPcg,
            ".PCM" => KorgResourceType.SamplePcm,
            ".KMP" => KorgResourceType.MultisampleKmp,
            ".PAD" => KorgResourceType.Pad,
            ".PRF" => KorgResourceType.PerformancePrf,
            ".SBD" or ".SBL" => KorgResourceType.Songbook,
            ".GLB" => KorgResourceType.Global,
            ".KSF" => KorgResourceType.SampleKsf,
            ".MID" or ".KAR" => KorgResourceType.Midi,
            ".PDF" or ".TXT" or ".DOC" => KorgResourceType.TextDocument,
            ".INF" or ".BIN" or ".BAK" or ".INI" => KorgResourceType.OtherKnown,
            _ => KorgResourceType.Unknown
        };
    }

    /// <summary>
    /// Returns the user-friendly display name for a classification type.
    /// </summary>
    public static string GetDisplayName(KorgResourceType type) => type switch
    {
        KorgResourceType.Style => "KORG Style (.STY)",
        KorgResourceType.SoundPcg => "KORG Sound / Program (.PCG)",
        KorgResourceType.SamplePcm => "KORG Sample (.PCM)",
        KorgResourceType.MultisampleKmp => "KORG Multisample (.KMP)",
        KorgResourceType.Pad => "KORG Pad (.PAD)",
        KorgResourceType.PerformancePrf => "KORG Performance (.PRF)",
        KorgResourceType.Songbook => "KORG SongBook (.SBD/.SBL)",
        KorgResourceType.Global => "KORG Global Settings (.GLB)",
        KorgResourceType.SampleKsf => "KORG Sample File (.KSF)",
        KorgResourceType.Midi => "Standard MIDI (.MID/.KAR)",
        KorgResourceType.TextDocument => "Document / Text",
        KorgResourceType.OtherKnown => "Auxiliary File",
        KorgResourceType.Unknown => "Unrecognized File",
        _ => type.ToString()
    };
}

/// <summary>
/// Progress details reported during a scan.
/// </summary>
/// <param name="CurrentPath">Path of the file or directory under active evaluation.</param>
/// <param name="FilesFound">Number of files found so far.</param>
/// <param name="DirectoriesScanned">Number of directories scanned so far.</param>
/// <param name="FilesHashed">Number of files hashed so far.</param>
/// <param name="TotalToHash">Total number of files to hash.</param>
/// <param name="Phase">Textual status of the active scan stage.</param>
public record ScanProgress(
    string CurrentPath,
    int FilesFound,
    int DirectoriesScanned,
    int FilesHashed,
    int TotalToHash,
    string Phase);

/// <summary>
/// Configuration applied to the inventory scanner.
/// </summary>
/// <param name="DetectDuplicates">If true, duplicate content detection is performed.</param>
/// <param name="BufferSizeBytes">Read buffer size in bytes (default 64 KB).</param>
public record InventoryScanOptions(
    bool DetectDuplicates = true,
    int BufferSizeBytes = 65536);
