/*
 * Holds a plan for copying sound items from a source root and bank to a target root and bank, with
 * the errors, warnings and sample totals that decide whether it can be applied.
 */
namespace TORLEVEX.Core.Editing;

public sealed record Pa5xSoundItem(int SourceSlot, string Name, int TargetSlot, string Overwrites, int Multisamples, int DrumSamples, int NewSamples);

public sealed class Pa5xSoundPlan
{
    public string SourceRoot { get; init; } = "";
    public string SourceBank { get; init; } = "";
    public string TargetRoot { get; init; } = "";
    public string TargetBank { get; init; } = "";
    public List<Pa5xSoundItem> Items { get; } = new();
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    internal List<int> SourceSlots { get; } = new();
    public int NewSamples { get; internal set; }
    public long NewSampleBytes { get; internal set; }
    public int ReusedSamples { get; internal set; }
    /// <summary>
    /// Roots are compared ordinally and ignoring case, so paths differing only in letter case count
    /// as equal.
    /// </summary>
    public bool SameSolmerex => string.Equals(SourceRoot, TargetRoot, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// An empty item list blocks applying even when there are no errors.
    /// </summary>
    public bool CanApply => Errors.Count == 0 && Items.Count > 0;
    public bool CreatesBank { get; internal set; }
    public bool CreatesKmp { get; internal set; }
}
