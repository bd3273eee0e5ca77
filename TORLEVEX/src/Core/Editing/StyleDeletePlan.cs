/*
 * Holds a deletion plan: the init-only properties describe what to remove, while the lists,
 * counters and internal sets start empty or zero and are filled in by code in the same assembly.
 */
using TORLEVEX.Core.Catalog;

namespace TORLEVEX.Core.Editing;

/// <summary>A sound slot to remove, tagged with the sample bank file it lives in.</summary>
public sealed record DeleteSound(string BankFile, int Slot, string Name);

public sealed class StyleDeletePlan
{
    public string Root { get; init; } = "";
    public string BankRel { get; init; } = "";
    public SetCategory Category { get; init; }
    public IReadOnlyList<int> Slots { get; init; } = Array.Empty<int>();
    public bool WithSounds { get; init; }
    public bool IsSolmerex { get; init; }

    public List<string> Entries { get; } = new();
    public List<DeleteSound> Sounds { get; } = new();
    public List<DeleteSound> Shared { get; } = new();
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// True only when no error was recorded and at least one entry was queued; warnings never block
    /// applying.
    /// </summary>
    public bool CanApply => Errors.Count == 0 && Entries.Count > 0;

    /// <summary>
    /// Internal setters let only code in this assembly set these counters; outside callers can only
    /// read them.
    /// </summary>
    public int Multisamples { get; internal set; }
    public int DrumSamples { get; internal set; }
    public int Samples { get; internal set; }
    public long SampleBytes { get; internal set; }
    public int OrphanedSamples { get; internal set; }

    internal List<string> EntryFiles { get; } = new();
    internal HashSet<int> DeleteRows { get; } = new();
    internal HashSet<int> DeleteMultis { get; } = new();
    internal HashSet<int> DeleteDrums { get; } = new();
    /// <summary>
    /// Names are compared ignoring case, so two names differing only in letter case count once.
    /// </summary>
    internal HashSet<string> RemovedPcm { get; } = new(StringComparer.OrdinalIgnoreCase);
}
