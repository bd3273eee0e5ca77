namespace TORLEVEX.Core.Format.Conversion;

/// <summary>
/// A variation of a clip: its events (delta and body), its length in ticks, its chord
/// (type and root, or <c>null</c> when it has none) and the controller values at its start.
/// </summary>
internal sealed record ClipVariation(
    IReadOnlyList<(int delta, byte[] body)> Events,
    int Length,
    (int type, int root)? Chord)
{
    /// <summary>
    /// Defaults to an empty map, so a variation built without it never yields null here.
    /// </summary>
    public IReadOnlyDictionary<int, int> StartControllers { get; init; } = new Dictionary<int, int>();
}
