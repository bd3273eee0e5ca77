using TORLEVEX.Core.Editing;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Engine;

/// <summary>
/// Fix sounds: one sound replaced by another across the open SET's styles, keyboard sets and pads, written as a
/// new SET beside it (<see cref="SoundRemap"/> for an <see cref="OpenedSet"/>).
/// </summary>
public static class RemapService
{
    /// <summary>Why this SET cannot be remapped, or null when it can.</summary>
    public static string? Refusal(OpenedSet set) => SoundRemap.Refusal(set.Root);

    /// <summary>How many places in the chosen scopes play each sound.</summary>
    public static Dictionary<SoundRef, int> Usage(OpenedSet set, RemapScopes scopes) => SoundRemap.Usage(set.Root, scopes);

    /// <summary>The changes the pairs would make; nothing is written. A style scope limits the plan to those
    /// style slots (bank file relative to the SET, slot).</summary>
    public static SoundRemapPlan Plan(OpenedSet set, IReadOnlyList<RemapPair> pairs, RemapScopes scopes,
        IReadOnlyCollection<(string File, int Slot)>? styleScope = null)
        => SoundRemap.Plan(set.Root, pairs, scopes, styleScope);

    /// <summary>Writes the plan as a new SET in <paramref name="outputParent"/>, never in place, under the
    /// destination rules of every write.</summary>
    public static CopyResult Apply(OpenedSet set, SoundRemapPlan plan, string outputParent)
    {
        LicenceGate.EnsureLicensed();
        if (!string.Equals(Path.GetFullPath(plan.Root), Path.GetFullPath(set.Root), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The plan was made for another SET.");
        return WriteGuard.Run(o => SoundRemap.Apply(plan, o), outputParent, null, new[] { set.Root });
    }
}
