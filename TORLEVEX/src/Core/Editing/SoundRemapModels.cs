/*
 * Data for a sound remap: each place a sound sits, each planned change or skip, and a plan that
 * gathers pairs, changes, errors and per-scope counts and predicts counts after the remap.
 */
namespace TORLEVEX.Core.Editing;

public sealed record SoundPlace(
    string Label,
    int MsbOffset,
    int LsbOffset,
    int ProgramOffset,
    SoundRef Sound);

public sealed record SoundRemapChange(
    RemapScopes Scope,
    string File,
    int Slot,
    byte BlockKind,
    string ItemName,
    SoundPlace Place,
    SoundRef To)
{
    /// <summary>
    /// Taken from the place, so the original sound cannot drift from where it was found.
    /// </summary>
    public SoundRef From => Place.Sound;
}

public sealed record SoundRemapSkip(
    RemapScopes Scope,
    string File,
    int Slot,
    string ItemName,
    string Reason);

public sealed class SoundRemapPlan
{
    public RemapScopes Scopes { get; init; }
    public string Root { get; init; } = "";

    public List<RemapPair> Pairs { get; } = [];
    public List<SoundRemapChange> Changes { get; } = [];
    public List<SoundRemapSkip> Skipped { get; } = [];
    public List<string> Errors { get; } = [];
    public List<string> Warnings { get; } = [];

    public Dictionary<(RemapScopes Scope, SoundRef Sound), int> Before { get; } = [];

    public Dictionary<RemapScopes, int> SequenceSoundEvents { get; } = [];
    public int SequenceUnread { get; set; }

    /// <summary>
    /// Any error, or having no changes, blocks applying.
    /// </summary>
    public bool CanApply => Errors.Count == 0 && Changes.Count > 0;

    public int CountBefore(RemapScopes scope, SoundRef sound)
        => Before.GetValueOrDefault((scope, sound));

    public int CountAfter(RemapScopes scope, SoundRef sound)
    {
        // A sound that is remapped away counts zero, then gains every source mapped to it; with
        // A=3, B=2 and A→B, B gives 5 and A gives 0.
        int after = Pairs.Any(p => p.From == sound) ? 0 : CountBefore(scope, sound);
        foreach (RemapPair pair in Pairs.Where(p => p.To == sound))
            after += CountBefore(scope, pair.From);
        return after;
    }
}
