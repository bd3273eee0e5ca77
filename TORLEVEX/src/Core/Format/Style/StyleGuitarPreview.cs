/*
 * Turns guitar pattern notes into pitches on six strings tuned to CMajorStrings. Notes are handled
 * in tick order, and each string note rings until endTick. A note is shortened when its string
 * plays again or key 42 mutes every string, with last tracking each string's latest note. Keys 48
 * and up are transposed or passed through, while lower keys pick strings or strum chords. Notes
 * cut to zero length are dropped.
 */
namespace TORLEVEX.Core.Format.Style;

internal static class StyleGuitarPreview
{
    private static readonly int[] CMajorStrings = [43, 48, 52, 55, 60, 64];

    public static List<StyleSequence.Note> Expand(List<StyleSequence.Note> input, StylePattern pattern, int endTick)
    {
        var output = new List<StyleSequence.Note>();
        // Holds the index in output of each string's latest note, or -1 when the string has not
        // sounded.
        var last = Enumerable.Repeat(-1, 6).ToArray();
        void Cut(int s, int tick)
        {
            if (last[s] < 0) return;
            var n = output[last[s]];
            // Only ever shortens: a note at tick 10 with length 50, cut at 30, becomes length 20.
            if (n.Tick + n.Length > tick) output[last[s]] = n with { Length = Math.Max(0, tick - n.Tick) };
        }

        foreach (var note in input.OrderBy(n => n.Tick).ToList())
        {
            void Emit(int s, int pitch, int offset = 0, bool palmMute = false) // a string's note from this grid event to the end
            {
                // A start at or past endTick emits nothing; for example, tick 90 with offset 8 and
                // endTick 96 gives length -2, which is skipped.
                var len = endTick - note.Tick - offset;
                if (len <= 0) return;
                var at = note.Tick + offset;
                Cut(s, at);
                last[s] = output.Count;
                // Palm-muted notes last at most 32 ticks.
                output.Add(note with { Tick = at, Key = pitch, Fixed = false, Length = palmMute ? Math.Min(len, 32) : len });
            }

            var k = note.Key;
            if (k >= 96) { output.Add(note); continue; }
            if (k >= 48)
            {
                var up = StyleSequence.ToCMajor(k, pattern.ChordType, pattern.ChordRoot) - 12;
                // The shifted key is lowered an octave and clamped to MIDI range 0-127.
                output.Add(note with { Key = Math.Clamp(up, 0, 127), Fixed = false });
                continue;
            }

            if (k == 42)
            {
                for (var s = 0; s < 6; s++) Cut(s, note.Tick);
                continue;
            }

            var single = k switch { 36 => 0, 38 => 1, 40 => 2, 41 => 3, 43 => 4, 45 => 5, _ => -1 };
            if (single >= 0) Emit(single, CMajorStrings[single]);
            else if (k == 37) Emit(1, 48);
            else if (k == 39) Emit(0, 43);
            else if (k == 44) { Emit(1, 48); Emit(2, 55); }
            else if (k is >= 24 and <= 47)
            {
                var ascending = k is 26 or 27 or 31 or 32 or 35;
                var arpeggio = k is 25 or 27 or 28 or 30 or 32 or 34;
                var count = k is >= 32 and <= 35 || k == 47 ? 4 : 6;
                var rolling = k is >= 29 and <= 31;
                // Sets the gap between strings: 12 ticks for keys 29-31 and 4 otherwise, shrunk so
                // the strum fits inside the note. A length of 13 with 6 strings gives (13-1)/6 =
                // 2.
                var spacing = Math.Min(rolling ? 12 : 4, (note.Length - 1) / count);
                for (var i = 0; i < count; i++)
                {
                    // An ascending strum runs down from string 5. Otherwise the strum uses the top
                    // count strings, so count 4 gives strings 2 to 5.
                    var s = ascending ? 5 - i : 6 - count + i;
                    Emit(s, CMajorStrings[s], i * spacing, arpeggio);
                }

                // Keys 46 and 47 add a second strum from string 5 downward at half the note's
                // length.
                if (k is 46 or 47 && note.Length > 1)
                    for (var i = 0; i < count; i++) Emit(5 - i, CMajorStrings[5 - i], note.Length / 2 + i * spacing);
            }
        }

        output.RemoveAll(n => n.Length == 0);
        return output;
    }
}
