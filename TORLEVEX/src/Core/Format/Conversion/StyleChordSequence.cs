using System.Buffers.Binary;
using System.Text;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Core.Format.Conversion;

/// <summary>
/// Reads the chord sequence of a style and builds the clip of its chord track.
/// </summary>
internal static class StyleChordSequence
{
    /// <summary>
    /// Only this chunk id in the style rows marks a chord sequence; a style without one has none,
    /// and no warning is given.
    /// </summary>
    private const uint SequenceChunk = 0x1F00_0000;
    private const uint EventsChunk = 8;
    private const uint RowsChunk = 0x0501_0000;
    private const uint KnownLayout = 0x09_0201;
    private const int TimeEvent = 0x58;
    private const int ChordEvent = 0x7E;
    private const int EndEvent = 0x2F;
    private const int NoChord = 0xFF;
    private const int Major = 0x00;
    private const int Minor = 0x07;
    private const int MaxTick = 0xFF_FFFF;
    /// <summary>
    /// Bit set for each root and bass byte seen in a chord of the two known sequences;
    /// C#, Eb, E, F#, B were not seen.
    /// </summary>
    private const int RootsSeen = 0b111_1010_0101;
    /// <summary>
    /// The track a style's chord sequence is written into.
    /// </summary>
    internal const int Track = 25;

    /// <summary>
    /// Reads a style's chord sequence from its settings block. When it has none, gives the
    /// reason and returns <c>null</c>.
    /// </summary>
    internal static Sequence? Read(uint setBlockType, byte[] setPlain, List<string> warnings)
    {
        var (rowsChunk, style) = StyleLinks.StyleRows(setPlain);
        // Only the compared layout warns about missing or damaged rows. Other layouts fall through
        // and warn below only if a sequence chunk is found. The low byte of the block type is
        // ignored, so 0x09020107 still matches.
        if ((setBlockType >> 8) == KnownLayout
            && (style is null || !Tiles(style)))
        {
            warnings?.Add("chord sequence of the style not known: " + (style is null
                ? "the style rows chunk of its settings block was not found"
                : "the style rows chunk of its settings block is damaged (its chunks do not fill it exactly)"));
            return null;
        }
        // With no rows chunk, the list is empty and the next check returns null without a warning.
        var rowChunks = style is null ? [] : KeyboardSetParams.Chunks(style).ToList();
        if (!rowChunks.Any(c => c.Id == SequenceChunk))
        {
            return null;
        }
        Sequence? sequence = null;
        string? why;
        if ((setBlockType >> 8) != KnownLayout || rowsChunk != RowsChunk)
        {
            why = $"settings layout {setBlockType:X8} with style rows chunk {rowsChunk:X8} was not compared (only 090201 with 05010000 was)";
        }
        else if (rowChunks[^1].Id != SequenceChunk || rowChunks.Count(c => c.Id == SequenceChunk) != 1)
        {
            why = "its chunk is not the one last chunk of the style rows (unknown layout)";
        }
        else
        {
            sequence = Parse(rowChunks[^1].Data, out why);
        }
        if (sequence is null)
        {
            warnings?.Add("chord sequence of the style not written: " + why);
        }
        return sequence;
    }

    /// <summary>
    /// Each chunk is a 4-byte id and a 4-byte big-endian length, then that many bytes. A long
    /// position keeps a length near uint.MaxValue from wrapping. Fewer than 8 leftover bytes, or a
    /// chunk running past the end, give false.
    /// </summary>
    private static bool Tiles(byte[] b)
    {
        long pos = 0;
        while (pos + 8 <= b.Length)
        {
            pos += 8 + BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan((int)pos + 4));
        }
        return pos == b.Length;
    }

    private static Sequence? Parse(byte[] chunk, out string? problem)
    {
        problem = null;
        // Outer header: id 8, then a length that must equal exactly the bytes after the header.
        if (chunk.Length < 8
            || BinaryPrimitives.ReadUInt32BigEndian(chunk) != EventsChunk
            || BinaryPrimitives.ReadUInt32BigEndian(chunk.AsSpan(4)) != chunk.Length - 8)
        {
            problem = "its chunk is not one event list (unknown layout)";
            return null;
        }
        // The first event sits at bytes 8..13: tick 0, id 58, then 23. Reading resumes at byte 14.
        if (chunk.Length < 14 || BinaryPrimitives.ReadUInt32BigEndian(chunk.AsSpan(8)) != 0
            || chunk[12] != TimeEvent || chunk[13] != 0x23)
        {
            problem = "its event list does not start with the event 58 23 at tick 0 of the known sequences";
            return null;
        }
        var chords = new List<Chord>();
        int pos = 14;
        uint tick = 0;
        while (true)
        {
            // Each event starts with a 4-byte big-endian tick and a 1-byte id, so 5 bytes must
            // remain.
            if (pos + 5 > chunk.Length)
            {
                problem = "its event list has no end event";
                return null;
            }
            uint dt = BinaryPrimitives.ReadUInt32BigEndian(chunk.AsSpan(pos));
            int id = chunk[pos + 4];
            pos += 5;
            // Ticks are absolute, not deltas: equal ticks are allowed, going back is not. The cap
            // keeps the later int cast from overflowing.
            if (dt > MaxTick || dt < tick)
            {
                problem = $"an event has tick {dt} (ticks must not go back or pass {MaxTick})";
                return null;
            }
            tick = dt;
            if (id == EndEvent)
            {
                if (pos != chunk.Length)
                {
                    problem = "bytes follow its end event";
                    return null;
                }
                // Clip relies on this, since it reads Chords[0] without a check.
                if (chords.Count == 0)
                {
                    problem = "it holds no chord";
                    return null;
                }
                return new Sequence(chords, (int)tick);
            }
            if (id != ChordEvent)
            {
                problem = $"an event (byte {id:X2}) is not one of the events of the known sequences";
                return null;
            }
            // A chord event body has 6 bytes: a byte in 40..6F, 00, then type, bass, root,
            // tension. Chord takes them in that order.
            if (pos + 6 > chunk.Length)
            {
                problem = "its last chord event is cut off";
                return null;
            }
            var constant = chunk[pos];
            if (constant is < 0x40 or > 0x6F || chunk[pos + 1] != 0x00)
            {
                problem = $"chord {chords.Count + 1} has the bytes {chunk[pos]:X2} {chunk[pos + 1]:X2} after 7E (the known sequences have 40..6F and 00)";
                return null;
            }
            chords.Add(new Chord((int)tick, chunk[pos + 2], chunk[pos + 3], chunk[pos + 4], chunk[pos + 5]));
            pos += 6;
        }
    }

    private static readonly string[] RootNames = ["C", "C#", "D", "Eb", "E", "F", "F#", "G", "G#", "A", "Bb", "B"];

    /// <summary>
    /// Spells a chord as Korg's converter names it: <c>A m7 / F</c> for an A-minor7 chord over
    /// an F bass. Returns <c>null</c> when the chord has no name in the compared converter
    /// output. Adds to <paramref name="unproven"/> the spellings whose root or kind the two
    /// saved chord sequences do not show.
    /// </summary>
    internal static string? Name(Chord c, ISet<string> unproven)
    {
        if (c.Type == NoChord)
        {
            // No-chord is named only when bass, root and tension are all zero. Any other bytes
            // give null.
            return c is { Bass: 0, Root: 0, Tension: 0 } ? "N.C." : null;
        }
        // Roots and basses index RootNames and the fifths grids, so only 0..11 is accepted.
        if (c.Root is < 0 or >= 12 || c.Bass is < 0 or >= 12)
        {
            return null;
        }
        var kind = (c.Type, c.Tension) switch
        {
            (Major, 0) => "",
            (Minor, 0) => "m",
            (9, 0) => "m7",
            (14, 2) => "9sus",
            (15, 0) => "dim",
            _ => null,
        };
        var slash = c.Bass != c.Root;
        // A 9sus chord over a different bass has no compared spelling.
        if (kind is null || (slash && kind == "9sus"))
        {
            return null;
        }
        // Both root and bass bits must be set. For A over F, bits 9 and 5 are set, so nothing is
        // added.
        if (((RootsSeen >> c.Root) & (RootsSeen >> c.Bass) & 1) == 0)
        {
            unproven.Add("the root names C#, Eb, E, F#, B (spelled as in the Intro 1 / Ending 1 chord tracks of Korg's converter)");
        }
        if (slash && kind.Length > 0)
        {
            unproven.Add("a slash chord that is not major (laid out as in the Intro 1 / Ending 1 chord tracks of Korg's converter)");
        }
        var name = RootNames[c.Root] + " " + kind;
        if (!slash)
        {
            return name;
        }
        // A major slash chord uses the bare root, giving C / G. Other kinds keep the kind, giving
        // A m7 / F.
        return (kind.Length == 0 ? RootNames[c.Root] : name) + " / " + RootNames[c.Bass];
    }

    /// <summary>
    /// Builds the clip of a style's chord track: the chords of <paramref name="sequence"/>,
    /// named and moved one measure later, over the fifths grid of the first chord's key,
    /// with its clip description. Returns <c>null</c> (and gives the reason in
    /// <paramref name="warnings"/>) when a chord has no name, the first chord is neither
    /// major nor minor, or the time signatures of the scenes are not ones Korg's converter
    /// is known to write: one for all scenes, or 8/8 in the first scene with 4/4 or 8/8 in
    /// the others.
    /// </summary>
    internal static Pa5xNode? Clip(string nodeName, Sequence sequence, IReadOnlyList<(int numerator, int power)> sceneSignatures, List<string> warnings)
    {
        Pa5xNode? notWritten(string why)
        {
            warnings?.Add("chord sequence of the style not written: " + why);
            return null;
        }
        var unproven = new SortedSet<string>(StringComparer.Ordinal);
        var chords = new List<(int tick, string name)>();
        foreach (var chord in sequence.Chords)
        {
            var name = Name(chord, unproven);
            if (name is null)
            {
                return notWritten($"chord type {chord.Type} tension {chord.Tension} root {chord.Root} bass {chord.Bass} has no name in Korg's converter output that was compared");
            }
            chords.Add((chord.Tick, name));
        }
        // Parse never returns a sequence with no chords.
        var first = sequence.Chords[0];
        if (first.Type is not (Major or Minor))
        {
            return notWritten($"its first chord has type {first.Type}; the key Korg writes is known only for a first chord that is major or minor");
        }
        if (sceneSignatures.Count == 0)
        {
            return notWritten("the style has no scene to take the time signature from");
        }
        var (numerator, power) = sceneSignatures[0];
        // Denominators above 64 (power over 6) are refused.
        if (numerator < 1 || power > 6)
        {
            return notWritten($"time signature {numerator}/{1 << power} of the first scene");
        }
        // Mixed signatures pass only when the first scene is 8/8 and every scene is 4/4 or 8/8.
        // The first scene's signature is then used throughout.
        if (sceneSignatures.Any(s => s != (numerator, power))
            && (numerator != 8 || power != 3 || !sceneSignatures.All(s => s is (4, 2) or (8, 3))))
        {
            return notWritten($"its scenes have more than one time signature ({string.Join(", ", sceneSignatures.Select(s => $"{s.numerator}/{1 << s.power}").Distinct())}); which one Korg writes is known only for 8/8 in the first scene with 4/4 or 8/8 in the others");
        }
        var minor = first.Type == Minor;
        // 4/4 and 8/8 give the same measure length, so the one-measure shift is confirmed only for
        // them.
        if ((numerator, power) is not ((4, 2) or (8, 3)))
        {
            unproven.Add($"the chords one {numerator}/{1 << power} measure later (seen for 4/4 and 8/8 only, which are the same length)");
        }
        if ((first.Root, minor) is not ((0, false) or (2, true)))
        {
            unproven.Add("the key of the first chord (seen for D minor and C major only; taken from the key table of the style clips)");
        }
        if (first.Bass != first.Root)
        {
            unproven.Add("the key of a first chord that is a slash chord (taken from its root, not its bass; no such first chord in the saved sequences)");
        }
        if (unproven.Count > 0)
        {
            warnings?.Add("chord sequence written with what the saved chord sequences in Korg's converter output do not show (unproven): " + string.Join("; ", unproven));
        }
        // Every chord tick and the end tick move one measure later. An end at tick 3840 is written
        // at 3840 plus measure.
        var measure = SmfWriter.MeasureTicks(numerator, power);
        // Name has already bounded Root to 0..11, so indexing the grid by it stays in range.
        var grid = (minor ? StyleClipEvents.MinorFifths : StyleClipEvents.MajorFifths)[first.Root];
        return new Pa5xNode(nodeName, false, null)
        {
            Children =
            {
                new Pa5xNode("Main.mid", true, SmfWriter.WriteChordClip(numerator, power, grid, minor,
                    chords.Select(t => (t.tick + measure, t.name)), sequence.EndTick + measure)),
                new Pa5xNode("ClipDescription.xml", true, Encoding.UTF8.GetBytes(Pa4xToSolmerexXml.ChordClipXml(first.Root, minor))),
            },
        };
    }

    /// <summary>
    /// Warns about the chord tracks left out of the Intro 1 and Ending 1 scenes whose tracks all have
    /// NTT 3 or one that could not be read: Korg's converter derives such a chord track from
    /// the notes with its own chord recognition, which is not reproduced here.
    /// </summary>
    internal static void WarnChordTracksLeftOut(IEnumerable<(int role, byte[] records, byte[] elementHeader)> writtenScenes, List<string> warnings)
    {
        var listed = new List<string>();
        var unknown = new List<string>();
        // Only the Intro 1 and Ending 1 scenes (roles 4 and 8) are considered.
        foreach (var scene in writtenScenes.Where(s => s.role is 4 or 8))
        {
            var ntts = Enumerable.Range(0, StyleSequence.TrackNames.Length)
                .Select(t => StyleTrackParams.NttNtr(scene.records, scene.elementHeader, t, null)?.Ntt)
                .ToList();
            // A scene is skipped as soon as one readable track has an NTT other than 3. An unread
            // NTT (null) does not skip it.
            if (ntts.Any(n => n is not (null or 3)))
            {
                continue;
            }
            (ntts.Contains(null) ? unknown : listed).Add(StyleSequence.ElementName(scene.role));
        }
        if (listed.Count > 0)
        {
            warnings?.Add("chord track of " + string.Join(" and ", listed)
                + " not written: Korg's converter derives it from the notes with its own chord recognition, which is not reproduced here");
        }
        if (unknown.Count > 0)
        {
            warnings?.Add("chord track of " + string.Join(" and ", unknown)
                + ": not known whether Korg's converter writes one (the NTT of a track could not be read); none is written");
        }
    }

    /// <summary>
    /// A chord of a style's chord sequence, as the bytes after its <c>7E</c>.
    /// </summary>
    internal sealed record Chord(int Tick, int Type, int Bass, int Root, int Tension);

    /// <summary>
    /// A style's chord sequence: its chords and the tick its end event is on.
    /// </summary>
    internal sealed record Sequence(IReadOnlyList<Chord> Chords, int EndTick);
}
