/*
 * Holds what the transfer planner found: slots to copy, errors, warnings, per-sound comparisons
 * and program moves, which the apply step reads and writes out.
 */
using TORLEVEX.Core.Catalog;

namespace TORLEVEX.Core.Editing;

public sealed record SolmerexPlanItem(
    int SourceSlot,
    string Name,
    int TargetSlot,
    string SourceFile,
    string TargetRel,
    string Overwrites,
    string OverwrittenRel,
    IReadOnlyList<string> Warnings);

public sealed class SolmerexTransferPlan
{
    public SetCategory Category { get; init; }
    public string SourceRoot { get; init; } = "";
    public string TargetRoot { get; init; } = "";
    public string TargetBank { get; init; } = "";
    public bool CopySoundLibrary { get; init; }
    public bool BringSounds { get; init; }
    public List<SolmerexPlanItem> Items { get; } = new();
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<SolmerexSoundCheck> Sounds { get; } = new();
    public List<SolmerexSoundMove> Moves { get; } = new();
    internal List<Pa5xSoundPlan> SoundPlans { get; } = new();
    /// <summary>
    /// Any error, or no item left (every chosen slot empty or already in place), makes the apply
    /// step throw.
    /// </summary>
    public bool CanApply => Errors.Count == 0 && Items.Count > 0;
}

/// <summary>
/// To differs from From when the program was taken; Copy is false when an identical record in the
/// target bank is reused.
/// </summary>
public sealed record SolmerexSoundMove(string Bank, int From, int To, string Name, bool Copy);

public sealed record SolmerexSoundCheck(
    string Bank,
    int Program,
    string SourceName,
    string TargetName,
    bool Same,
    IReadOnlyList<string> UsedBy);
