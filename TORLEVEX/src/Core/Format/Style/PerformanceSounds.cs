namespace TORLEVEX.Core.Format.Style;

/// <summary>One keyboard part's voice, decoded from standard MIDI bank select (CC0/CC32), Program Change and volume.</summary>
public sealed record PerformanceTrackSound(
    string Track,
    int Msb,
    int Lsb,
    int Program,
    int Volume)
{
    public int VolumeOffset { get; init; } = -1; // workspace position of the volume value byte, via the sibling reader

    public bool Muted { get; init; }        // bit 0x04 of the byte five before the bank MSB

    public int RouteBits { get; init; } = -1; // bits 0..1 of the byte six before the bank MSB

    public int KeyLow { get; init; } = 0;     // note-range low key

    public int KeyHigh { get; init; } = 127;  // note-range high key

    public int VelocityLow { get; init; } // velocity range low

    public int VelocityHigh { get; init; } = 127; // velocity range high
}

/// <summary>
/// Pa-series keyboard sound settings, read from the sound rows and, when those cannot be read, by a pattern search.
/// </summary>
public static class PerformanceSounds
{
    /// <summary>The keyboard part names, Upper 1 to Lower.</summary>
    public static readonly string[] KeyboardTracks = ["Upper 1", "Upper 2", "Upper 3", "Lower"];

    // The record each part of KeyboardTracks sits in: Lower comes first.
    private static readonly int[] RecordOf = [1, 2, 3, 0];

    /// <summary>Keyboard parts by the structural read, falling back to the pattern search when that fails.</summary>
    public static IReadOnlyList<PerformanceTrackSound> Read(byte[] d) =>
        TryReadStructural(d, out var structural, out _) ? structural : ReadByPattern(d);

    /// <summary>The newest group's keyboard parts; a value out of range is reported as doubt.</summary>
    public static bool TryReadStructural(byte[] d, out IReadOnlyList<PerformanceTrackSound> tracks, out string? doubt) =>
        TryReadStructural(d, -1, out tracks, out doubt);

    /// <summary>As <see cref="TryReadStructural(byte[], out IReadOnlyList{PerformanceTrackSound}, out string?)"/>, for the given group; -1 is the newest.</summary>
    public static bool TryReadStructural(
        byte[] d,
        int group,
        out IReadOnlyList<PerformanceTrackSound> tracks,
        out string? doubt)
    {
        tracks = [];
        doubt = null;
        // Style rows are not in this list, so a block with style rows only, or with zero keyboard
        // groups, fails here and Read falls back to the pattern search.
        if (!SettingsSoundRows.TryReadKeyboardRows(d, out var all) || all.Count == 0)
            return false;
        if (group < 0)
            group = all.Max(r => r.Group); // the newest voice, which the editor shows

        var rows = all.Where(r => r.Group == group).OrderBy(r => r.Index).ToList();
        // RowOffset >= 2 keeps the velocity-low byte at RowOffset - 1 inside the data, and
        // RowOffset + 8 <= length keeps the volume byte at RowOffset + 7 inside; At reads both
        // without checks.
        if (rows.Count != KeyboardTracks.Length || rows.Any(r => r.RowOffset < 2 || r.RowOffset + 8 > d.Length))
            return false; // four keyboard parts are what this group is; anything else is guess work

        var list = new List<PerformanceTrackSound>();
        for (var t = 0; t < KeyboardTracks.Length; t++)
        {
            var o = rows[RecordOf[t]].RowOffset + 3; // the part's bank MSB
            var sound = At(d, o, KeyboardTracks[t]);
            // Only the first doubt is kept, and a doubt never fails the read: all four parts are
            // still returned.
            if (sound.Msb > 127 || sound.Lsb > 127 || sound.Program > 127 || sound.Volume > 127)
                doubt ??= $"{sound.Track}: a sound value above 127";
            else if (sound.KeyLow > sound.KeyHigh || sound.KeyHigh > 127 || sound.VelocityLow > sound.VelocityHigh || sound.VelocityHigh > 127)
                doubt ??= $"{sound.Track}: key or velocity range not valid";
            else
            {
                var flag = d[o + 2]; // the byte between the bank LSB and the program
                // The flag byte is looked at only when values and ranges passed, so each part
                // yields at most one doubt.
                if (flag != 0 && flag != 2)
                    doubt ??= $"{sound.Track}: unknown byte {flag:X2} before the program";
            }
            list.Add(sound);
        }
        tracks = list;
        return true;
    }

    // Byte o is the bank MSB; LSB, Program and Volume follow, the flags and the note and velocity ranges sit before it.
    private static PerformanceTrackSound At(byte[] d, int o, string track) =>
        new(track, d[o + 0], d[o + 1], d[o + 3], d[o + 4])
        {
            VolumeOffset = o + 4,
            Muted = o >= 5 && (d[o - 5] & 4) != 0,
            RouteBits = o >= 6 ? d[o - 6] & 3 : -1,
            KeyLow = d[o - 2],
            KeyHigh = d[o - 1],
            VelocityLow = d[o - 4],
            VelocityHigh = d[o - 3],
        };

    // Fallback: four sound records at a steady stride of at least 24 bytes; later starts are tried first.
    private static IReadOnlyList<PerformanceTrackSound> ReadByPattern(byte[] d)
    {
        var starts = new List<int>();
        // A candidate bank MSB: velocity 0 and 127 four and three bytes before it, MSB 0, 120 or
        // 121, a zero flag byte, and the other values in MIDI range. Starting at 4 and stopping at
        // o + 4 keeps every unguarded read in At inside the data.
        for (int o = 4; o + 5 <= d.Length; o++)
            if (d[o - 4] == 0 && d[o - 3] == 127 && (d[o] == 0 || d[o] is 120 or 121) &&
                d[o + 1] <= 127 && d[o + 2] == 0 && d[o + 3] <= 127 && d[o + 4] <= 127)
                starts.Add(o);
        // starts stays ascending, so the Skip below yields only later starts and every stride is
        // positive.
        var present = new HashSet<int>(starts);

        // Later starts are tried first, and for each the nearest next start, so the smallest
        // stride of 24 or more wins. Example: start 100, stride 40 puts Lower at 100 and Upper 1
        // to 3 at 140, 180 and 220.
        for (int i = starts.Count - 1; i >= 0; i--)
            foreach (var end in starts.Skip(i + 1))
            {
                var start = starts[i];
                var stride = end - start;
                // start + stride is present by construction; the third and fourth records must be
                // too.
                if (stride >= 24 && present.Contains(start + 2 * stride) && present.Contains(start + 3 * stride))
                    return Enumerable.Range(0, 4).Select(k => At(d, start + RecordOf[k] * stride, KeyboardTracks[k])).ToList();
            }
        // No steady run of four records gives no parts at all.
        return [];
    }
}
