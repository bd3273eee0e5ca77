using TORLEVEX.Core.Format.Conversion;

namespace TORLEVEX.Core.Format.Style;

/// <summary>How a style's chord sequence could be read.</summary>
public enum StyleChordSequenceReadState
{
    /// <summary>The sequence was read. Any unavailable information is reported separately.</summary>
    Available,
    /// <summary>The settings layout stores the sequence, but none of its known reading rules found one.</summary>
    Absent,
    /// <summary>The settings layout has not been compared, or its reading rules reported why no sequence was found.</summary>
    Unchecked = 3,
    /// <summary>The settings block could not be obtained from the file.</summary>
    SettingsUnavailable = 2
}

/// <summary>
/// One chord from a style's chord sequence, in the chunk's order. When the name is unknown the
/// chord is still shown by its raw fields.
/// </summary>
public sealed record StyleChordSequenceEvent(
    int Tick,
    int Type,
    int Bass,
    int Root,
    int Tension,
    string? Name,
    IReadOnlyList<string> NameCaveats)
{
    /// <summary>
    /// The name, or a clearly marked description of the raw fields when <see cref="Name"/> is unknown.
    /// </summary>
    public string DisplayName => Name
        ?? $"Unknown chord (type {Type}, root {Root}, bass {Bass}, tension {Tension})";

    /// <summary>
    /// True when the name is known and carries no <see cref="NameCaveats"/>.
    /// </summary>
    public bool NameIsFullyObserved => Name is not null && NameCaveats.Count == 0;
}

/// <summary>
/// The observable outcome of reading a style's chord sequence, with warnings as texts.
/// </summary>
/// <param name="EndTick">Tick after the last chord, or null when no sequence was read.</param>
public sealed record StyleChordSequenceReadResult(
    StyleChordSequenceReadState State,
    IReadOnlyList<StyleChordSequenceEvent> Events,
    int? EndTick,
    IReadOnlyList<string> Warnings)
{
    /// <summary>True when a chord sequence was read.</summary>
    public bool HasSequence => State == StyleChordSequenceReadState.Available;
}

/// <summary>
/// Reads a style's chord sequence from its settings block through the format's own reading
/// rules (<see cref="StyleChordSequence"/>). When no sequence is found the read yields no events
/// and explains why.
/// </summary>
public static class StyleChordSequenceReader
{
    /// <summary>Ticks per quarter note of chord events and durations.</summary>
    public const int TicksPerQuarter = 384;

    /// <summary>Reads the chord sequence of a settings block, or explains why it cannot be read.</summary>
    /// <param name="settingsBlockType">The block's big-endian type identifier.</param>
    /// <param name="settings">The block's complete payload, or null when it could not be obtained.</param>
    public static StyleChordSequenceReadResult Read(uint settingsBlockType, byte[]? settings)
    {
        // A missing payload is reported before any parsing; this is the only path that yields
        // SettingsUnavailable.
        if (settings is null)
            return new StyleChordSequenceReadResult(StyleChordSequenceReadState.SettingsUnavailable, [], null,
                ["The style settings block was not available; its chord sequence could not be read."]);

        List<string> reasons = [];
        // The reading rules may add reasons to this list. They decide the state below and are
        // returned as warnings.
        StyleChordSequence.Sequence? sequence = StyleChordSequence.Read(settingsBlockType, settings, reasons);
        if (sequence is null)
        {
            // Layouts whose upper three bytes are 090201 count as compared. Any other layout
            // without a reason gets one, so only a compared layout with no reasons yields Absent.
            if (reasons.Count == 0 && settingsBlockType >> 8 != 0x090201u)
                reasons.Add($"No chord sequence was found in settings layout {settingsBlockType:X8}, "
                    + "which has not been compared.");
            return new StyleChordSequenceReadResult(
                reasons.Count == 0 ? StyleChordSequenceReadState.Absent : StyleChordSequenceReadState.Unchecked,
                [], null, [.. reasons]);
        }

        List<StyleChordSequenceEvent> events = new(sequence.Chords.Count);
        // Ordinal sorting drops duplicate caveats across chords and keeps the joined warning in a
        // fixed, culture-independent order.
        SortedSet<string> shownCaveats = new(StringComparer.Ordinal);
        foreach (StyleChordSequence.Chord chord in sequence.Chords)
        {
            // A fresh set per chord limits each event's caveats to its own name.
            SortedSet<string> caveats = new(StringComparer.Ordinal);
            // A null name stays null so DisplayName falls back to the raw fields.
            string? name = StyleChordSequence.Name(chord, caveats)?.TrimEnd();
            shownCaveats.UnionWith(caveats);
            events.Add(new StyleChordSequenceEvent(
                chord.Tick, chord.Type, chord.Bass, chord.Root, chord.Tension,
                name, [.. caveats]));
        }

        // A single summary warning is appended after any reasons from reading.
        if (shownCaveats.Count > 0)
            reasons.Add("Some chord names use spellings or slash-chord forms not shown by the saved "
                + "sequences: " + string.Join("; ", shownCaveats));

        // Only this path carries an EndTick; every other path returns null.
        return new StyleChordSequenceReadResult(
            StyleChordSequenceReadState.Available, [.. events], sequence.EndTick, [.. reasons]);
    }
}
