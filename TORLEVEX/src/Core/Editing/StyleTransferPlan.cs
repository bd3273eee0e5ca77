using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Core.Editing;

/// <summary>One sound of a style being transferred and what is done with it.</summary>
public sealed record SoundStep(
    string Track,
    int SelectionIndex,
    SoundRef Source,
    string PcgFile,
    string SoundName,
    SoundDecision Decision,
    int TargetProgram,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Only the program number is compared: a redirect to the source's own program is not a
    /// redirect, whatever its bank bytes.
    /// </summary>
    public bool Redirects => Decision is SoundDecision.CopyNewSlot or SoundDecision.UseIdenticalSlot
        && TargetProgram != Source.Program;
    /// <summary>
    /// CopyNewSlot counts both as a copy and, when the program changes, as a redirect.
    /// </summary>
    public bool Copies => Decision is SoundDecision.CopySameSlot or SoundDecision.CopyNewSlot;
}

/// <summary>One style to transfer: its source and target slot and its sounds.</summary>
public sealed class StylePlanItem
{
    public string Name { get; init; } = "";
    public int SourceSlot { get; init; }
    public int TargetSlot { get; init; }
    public string? Overwrites { get; init; }
    public List<SoundStep> Sounds { get; } = [];
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// A style is re-encoded only when at least one of its sounds redirects.
    /// </summary>
    public bool NeedsReencode => Sounds.Any(s => s.Redirects);
}

public sealed record StyleTransferOptions(
    bool CopySounds = true,
    bool Overwrite = false,
    bool CreateMissingSoundBanks = false)
{
    /// <summary>Copy the sounds, keep what the target holds, make no missing sound bank.</summary>
    public static StyleTransferOptions Default { get; } = new();
}

/// <summary>A sound copied from one slot of a bank file to another. <c>TargetPcgFile</c> is
/// null when the target is the same file.</summary>
public sealed record SoundCopy(
    string PcgFile,
    int SourceSlot,
    int TargetSlot,
    string Name,
    IReadOnlyList<string> Warnings,
    string? TargetPcgFile = null)
{
    /// <summary>
    /// Falls back to the source file when the copy stays within it.
    /// </summary>
    public string TargetFile => TargetPcgFile ?? PcgFile;
}

/// <summary>A planned transfer of styles from one style set to another.</summary>
public sealed class StyleTransferPlan
{
    public string SourceRoot { get; init; } = "";
    public string SourceBank { get; init; } = "";
    public string TargetRoot { get; init; } = "";
    public string TargetBank { get; init; } = "";
    public bool SameSet { get; init; }
    public KorfIndexFormat Format { get; init; }
    public byte TargetBankByte { get; init; }
    public bool CreatesBankFile { get; init; }
    public StyleTransferOptions Options { get; init; } = new();
    public List<StylePlanItem> Items { get; } = [];
    public List<SoundCopy> SoundCopies { get; } = [];
    public List<string> Errors { get; } = [];
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// Warnings never block applying; an empty plan cannot be applied.
    /// </summary>
    public bool CanApply => Errors.Count == 0 && Items.Count > 0;
}
