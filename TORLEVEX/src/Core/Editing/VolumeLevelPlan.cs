namespace TORLEVEX.Core.Editing;

/// <summary>One sound's measured loudness and the gain that would bring it to target.</summary>
public sealed record LevelItem(
    string BankRel,
    int Slot,
    string Name,
    double MeasuredDb,
    double GainDb,
    string? Skipped,
    string Note = "")
{
    /// <summary>Whether this sound would actually change.</summary>
    public bool Changes => Skipped is null && Math.Abs(GainDb) >= 0.05;
}

/// <summary>The whole job. Nothing here touches disk.</summary>
public sealed class VolumeLevelPlan
{
    /// <summary>The pack being levelled.</summary>
    public string Root { get; init; } = "";

    /// <summary>The loudness every sound is taken to.</summary>
    public double TargetDb { get; init; }

    /// <summary>Every sound considered, changed or not, each one's facts and decision.</summary>
    public IReadOnlyList<LevelItem> Items { get; init; } = Array.Empty<LevelItem>();

    /// <summary>A reason the pack cannot be levelled at all, or null to proceed.</summary>
    public string? Refused { get; init; }

    /// <summary>How many sounds were actually measured — the rest were skipped with a reason.</summary>
    public int Measured => Items.Count(i => i.Skipped is null);

    /// <summary>How many sounds would change.</summary>
    public int Changing => Items.Count(i => i.Changes);

    /// <summary>Whether there is anything to do and nothing blocking it.</summary>
    public bool CanApply => Refused is null && Changing > 0;
}
