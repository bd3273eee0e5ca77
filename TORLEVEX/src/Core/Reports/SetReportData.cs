namespace TORLEVEX.Core.Reports;

/// <summary>
/// Polyphony sample layout summary. Populated from a sound-bank XML parse
/// when one is available. <see cref="Unused"/> and <see cref="UnusedBytes"/>
/// are nullable: null means "not yet verified"
/// and the report renders them as "—".
/// </summary>
/// <param name="Count">Number of samples declared.</param>
/// <param name="Unused">Number of samples not referenced anywhere, or null when unknown.</param>
/// <param name="UnusedBytes">Bytes consumed by unused samples, or null when unknown.</param>
/// <param name="UnusedIsUpperBound">When true, <see cref="Unused"/> is a best-effort count that may under-count because the scanner couldn't confirm specific sample indices; the report marks the value as an upper bound.</param>
public sealed record SetReportSamples(
    int Count,
    int? Unused,
    long? UnusedBytes,
    bool UnusedIsUpperBound);

/// <summary>
/// Inputs for <see cref="SetReportWriter"/>. Strings are plain (not
/// <see cref="System.Windows.Documents.Run"/> collections) so the
/// report is framework-agnostic and unit-testable.
/// </summary>
/// <param name="SetName">Display name. Passed separately from <see cref="Model"/> because the AV set's internal .set name can differ from the dominant model letter.</param>
/// <param name="Model">Model letter or identifier, e.g. "D". Rendered in the report footer.</param>
/// <param name="GeneratedAt">UTC timestamp of the report.</param>
/// <param name="Program">Short tool identifier, e.g. "AV Set Maker v3.7 (GUI)".</param>
/// <param name="FileCount">Total files in the set after replacements.</param>
/// <param name="TotalBytes">Total set size in bytes.</param>
/// <param name="PcmFileCount">Count of .wav (PCM) files in the set.</param>
/// <param name="PcmBytes">Sum of .wav file sizes.</param>
/// <param name="RamMb">Required RAM in MB, or null if <paramref name="RamIsUserChoice"/> is true and no value has been entered.</param>
/// <param name="Samples">Sample layout, or null when no polyphony data is available.</param>
/// <param name="Sections">Album sections in display order. <see cref="SetReportSection"/>.</param>
/// <param name="Issues">Non-blocking compatibility or dedup warnings. Each string is one bullet.</param>
/// <param name="SoundBankLayout">Optional sound-bank layout text, or null when none is available.</param>
/// <param name="SoundMappingVerified">Whether the sound mapping has been verified.</param>
/// <param name="Notes">Optional free-form notes. Each non-blank item is one bullet under a Notes heading. Line breaks within an item are preserved (used for soundcard / connection diagrams).</param>
/// <param name="RamIsUserChoice">When true, the report footer shows "XXX MB — X.X GB" if <paramref name="RamMb"/> is non-null, or "XXX - set based on your needs" if null.</param>
public sealed record SetReportData(
    string SetName,
    string Model,
    DateTime GeneratedAt,
    string Program,
    int FileCount,
    long TotalBytes,
    int PcmFileCount,
    long PcmBytes,
    double? RamMb,
    SetReportSamples? Samples,
    IReadOnlyList<SetReportSection> Sections,
    IReadOnlyList<string> Issues,
    string? SoundBankLayout = null,
    bool SoundMappingVerified = true,
    IReadOnlyList<string>? Notes = null,
    bool RamIsUserChoice = false);

/// <summary>One item of a report section: its bank, its slot counted from one, its name and what is said about it.</summary>
public sealed record SetReportItem(string Bank, int Slot, string Name, string? Status, IReadOnlyList<string>? Notes);

/// <summary>One kind of item in a report (styles, sounds…): its title, how many banks hold it, and the items.</summary>
public sealed record SetReportSection(string Title, int BankCount, IReadOnlyList<SetReportItem> Items);
