/*
 * Audits a SET folder on disk and builds a sound memory report from it. Analyze counts and sizes
 * the PCM sample files in its PCM subfolder and lists the PCG banks in its SOUND subfolder as
 * SoundMemoryBankInfo records. It pairs these disk figures with labels taken from a keyboard
 * profile: the one passed in, or the active one. A missing folder gives a report with zero
 * measurements, and Analyze always leaves FillPercentage null.
 */
using System.Text.RegularExpressions;
using TORLEVEX.Core.Explorer;
using TORLEVEX.Core.KeyboardModel;

namespace TORLEVEX.Core.SoundMemory;

/// <summary>
/// Describes an individual .PCG sound bank file discovered inside the SET /SOUND directory.
/// </summary>
public sealed record SoundMemoryBankInfo(
    string BankName,
    string FileName,
    string RelativePath,
    long FileSizeBytes,
    int? AssignedSoundCount,
    int? MaxSlotCapacity,
    bool IsDrumKit)
{
    public string FormattedSize => ExplorerItem.FormatBytes(FileSizeBytes);
    /// <summary>
    /// Has three cases: a count of 5 with a capacity of 128 gives "5 / 128", a missing count with a
    /// capacity of 64 gives "0 / 64", and a missing capacity gives the not-measured text. Banks
    /// from Analyze never carry a count, so they show "0 / N".
    /// </summary>
    public string SlotSummary
    {
        get
        {
            if (AssignedSoundCount.HasValue && MaxSlotCapacity.HasValue)
                return $"{AssignedSoundCount.Value} / {MaxSlotCapacity.Value}";
            if (MaxSlotCapacity.HasValue)
                return $"0 / {MaxSlotCapacity.Value}"; // Unmeasured binary, assumed empty for reference
            return "Не е измерено";
        }
    }
}

/// <summary>
/// Comprehensive, additive memory report model combining structural directory findings
/// with the hardware-verified board of the loaded keyboard workstation profile.
/// </summary>
public sealed record SoundMemoryReport(
    string? SetFolderPath,
    KeyboardModelProfile ModelProfile,
    IReadOnlyList<SoundMemoryBankInfo> SoundBanks,
    int PcmFileCount,
    long PcmTotalBytes,
    int PcgFileCount,
    long PcgTotalBytes,
    bool HasPcmFolder,
    bool HasSoundFolder,
    string MemoryCategoryLabel,
    string DocumentedCapacityLabel,
    string MeasuredUsageLabel,
    string RemainingCapacityLabel,
    double? FillPercentage = null,
    string? DisputedNotes = null)
{
    public string FormattedPcmSize => ExplorerItem.FormatBytes(PcmTotalBytes);
    public string FormattedPcgSize => ExplorerItem.FormatBytes(PcgTotalBytes);

    /// <summary>
    /// A PCM folder that holds only empty files, or files whose sizes could not be read, counts as
    /// unmeasured.
    /// </summary>
    public bool HasMeasuredPcmSamples => HasPcmFolder && PcmFileCount > 0 && PcmTotalBytes > 0;
    public bool HasMeasuredSoundBanks => HasSoundFolder && SoundBanks.Count > 0;
}

/// <summary>
/// Pure, safe service for structural sound memory inspection and honesty-controlled reporting.
/// Explicitly separates measured directory facts from unverified hardware capacities.
/// </summary>
public static class SoundMemoryService
{
    /// <summary>
    /// Matches USER, an optional zero and then 1 to 99, ignoring case, and captures the number
    /// without the leading zero. "user07.pcg" captures "7" and "USER010.PCG" captures "10", while
    /// "USER00.PCG" and "USER100.PCG" do not match.
    /// </summary>
    private static readonly Regex UserBankRegex = new(
        @"^USER0?([1-9][0-9]?)\.PCG$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Works the same way as UserBankRegex, with a DK after USER, so "USERDK3.PCG" captures "3".
    /// </summary>
    private static readonly Regex UserDkBankRegex = new(
        @"^USERDK0?([1-9][0-9]?)\.PCG$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Performs a structural, non-destructive audit of a local SET directory,
    /// combining measured directory contents with the active keyboard based profile.
    /// </summary>
    public static SoundMemoryReport Analyze(string? setFolderPath, KeyboardModelProfile? profile = null)
    {
        // After this line profile is the active profile whenever the caller passed none, and the
        // code below reads it without a null check.
        profile ??= ActiveKeyboardModelManager.CurrentProfile;

        // Any RamKind not listed here, including NoneOrUnknown, gets the label for no user sample
        // RAM, meaning ROM only.
        string memoryCategory = profile.RamKind switch
        {
            KeyboardRamKind.Expandable => "Разширяема физическа Sample RAM",
            KeyboardRamKind.StandardOnboard => "Вградена стандартна Sample RAM",
            KeyboardRamKind.CompressedCapable => "EDS-X компресирана PCM памет",
            _ => "Няма потребителска Sample RAM / ROM само"
        };

        // The documented capacity comes only from the profile and never from what is measured on
        // disk.
        string documentedCap = profile.FormatMemorySummary();

        // Default structural state if path is invalid or missing
        if (string.IsNullOrWhiteSpace(setFolderPath) || !Directory.Exists(setFolderPath))
        {
            // A blank path and a path that does not exist give the same report, with SetFolderPath
            // set to null. The profile's conflict note is still passed through.
            return new SoundMemoryReport(
                SetFolderPath: null,
                ModelProfile: profile,
                SoundBanks: Array.Empty<SoundMemoryBankInfo>(),
                PcmFileCount: 0,
                PcmTotalBytes: 0L,
                PcgFileCount: 0,
                PcgTotalBytes: 0L,
                HasPcmFolder: false,
                HasSoundFolder: false,
                MemoryCategoryLabel: memoryCategory,
                DocumentedCapacityLabel: documentedCap,
                MeasuredUsageLabel: "Няма зареден SET",
                RemainingCapacityLabel: "Неизвестна / Не е измерена",
                FillPercentage: null,
                DisputedNotes: profile.IsDisputedOrConflictNoted ? profile.DocumentationConflictNote : null
            );
        }

        // 1. Measure PCM folder on disk
        int pcmCount = 0;
        long pcmBytes = 0L;
        bool hasPcm = false;
        string pcmPath = Path.Combine(setFolderPath, "PCM");
        if (Directory.Exists(pcmPath))
        {
            // The folder is marked present before it is listed, so a listing that throws still
            // reports a PCM folder with zero files.
            hasPcm = true;
            try
            {
                var pcmFiles = Directory.GetFiles(pcmPath, "*.PCM", Fs.Ci);
                // Every listed file is counted here, even if its size cannot be read later.
                pcmCount = pcmFiles.Length;
                foreach (var f in pcmFiles)
                {
                    // A file whose length cannot be read adds no bytes but stays in pcmCount.
                    try { pcmBytes += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
        }

        // 2. Measure SOUND folder banks
        var banks = new List<SoundMemoryBankInfo>();
        int pcgCount = 0;
        long pcgBytes = 0L;
        bool hasSound = false;
        string soundPath = Path.Combine(setFolderPath, "SOUND");
        if (Directory.Exists(soundPath))
        {
            hasSound = true;
            try
            {
                // Sorting by file name, ignoring case, gives the bank list a fixed order between
                // runs.
                var pcgFiles = Directory.GetFiles(soundPath, "*.PCG", Fs.Ci)
                    .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                pcgCount = pcgFiles.Count;
                foreach (var f in pcgFiles)
                {
                    string fileName = Path.GetFileName(f);
                    long bytes = 0L;
                    // An unreadable size is recorded as 0 and the bank is still added.
                    try { bytes = new FileInfo(f).Length; } catch { }
                    pcgBytes += bytes;

                    string label;
                    bool isDrumKit = false;
                    // Names that match neither pattern keep this default of 128 slots and are not
                    // treated as drum kits.
                    int? maxSlots = 128; // Reference default for standard USER setup

                    var matchDk = UserDkBankRegex.Match(fileName);
                    if (matchDk.Success)
                    {
                        // Puts a literal "0" before the captured number, so USERDK3.PCG becomes
                        // "User DK03" and USERDK12.PCG becomes "User DK012".
                        label = $"User DK0{matchDk.Groups[1].Value}";
                        isDrumKit = true;
                        maxSlots = 64; // Drum kit slot convention
                    }
                    else
                    {
                        var matchUser = UserBankRegex.Match(fileName);
                        if (matchUser.Success)
                        {
                            // The captured number has no leading zero, so USER05.PCG becomes "User
                            // 5".
                            label = $"User {matchUser.Groups[1].Value}";
                            isDrumKit = false;
                            maxSlots = 128;
                        }
                        else
                        {
                            // Other files keep their base name, so PIANO.PCG becomes "PIANO".
                            label = Path.GetFileNameWithoutExtension(fileName);
                        }
                    }

                    banks.Add(new SoundMemoryBankInfo(
                        BankName: label,
                        FileName: fileName,
                        RelativePath: Path.Combine("SOUND", fileName),
                        FileSizeBytes: bytes,
                        AssignedSoundCount: null, // Binary internals unverified, assume empty
                        MaxSlotCapacity: maxSlots,
                        IsDrumKit: isDrumKit
                    ));
                }
            }
            catch { }
        }

        // 3. Compile honesty-controlled texts
        string measuredUsage;
        // Three cases: files found gives their formatted size and count, a PCM folder with no
        // files (or a listing that failed) gives zero, and no PCM folder gives not measured.
        if (pcmCount > 0)
        {
            measuredUsage = $"{ExplorerItem.FormatBytes(pcmBytes)} ({pcmCount} PCM файла на диска)";
        }
        else if (hasPcm)
        {
            measuredUsage = "0 bytes (0 PCM файла)";
        }
        else
        {
            measuredUsage = "Не е измерено (няма PCM папка)";
        }

        string remainingCapacity;
        // The remaining-capacity text depends only on RamKind and never on the bytes measured.
        // Only NoneOrUnknown is reported as having no RAM.
        if (profile.RamKind == KeyboardRamKind.NoneOrUnknown)
        {
            remainingCapacity = "Не е налична (ROM инструмент)";
        }
        else
        {
            remainingCapacity = "Не е измерена (физическата свободна RAM изисква хардуерно зареждане)";
        }

        // No fill percentage is reported from disk measurements
        double? fillPercent = null;

        // Unlike the early return, this report keeps the path exactly as it was passed in.
        return new SoundMemoryReport(
            SetFolderPath: setFolderPath,
            ModelProfile: profile,
            SoundBanks: banks,
            PcmFileCount: pcmCount,
            PcmTotalBytes: pcmBytes,
            PcgFileCount: pcgCount,
            PcgTotalBytes: pcgBytes,
            HasPcmFolder: hasPcm,
            HasSoundFolder: hasSound,
            MemoryCategoryLabel: memoryCategory,
            DocumentedCapacityLabel: documentedCap,
            MeasuredUsageLabel: measuredUsage,
            RemainingCapacityLabel: remainingCapacity,
            FillPercentage: fillPercent,
            DisputedNotes: profile.IsDisputedOrConflictNoted ? profile.DocumentationConflictNote : null
        );
    }
}
