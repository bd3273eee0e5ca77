namespace TORLEVEX.Core.Sampling;

/// <summary>
/// One line on the beat grid: the archive frame where it stands and what its place in the bar is —
/// a new measure is counted at the first beat.
/// </summary>
public readonly record struct BeatLine(double Frame, int Measure, int Beat)
{
    /// <summary>What the line reads as on screen: the measure and the beat inside it, point separated.</summary>
    public string Label => $"{Measure}.{Beat}";
}

/// <summary>
/// The beat grid drawn over a sample from a tempo and a time signature, running from the start to
/// the end of the range. 1/1 through 1/16 are the supported note lengths; what is not among them
/// has no beat length.
/// </summary>
public static class TimeSliceGrid
{
    /// <summary>The note lengths that are drawn, from the whole note down to the sixteenth.</summary>
    public static readonly int[] Denominators = [1, 2, 4, 8, 16];

    /// <summary>The slowest and the quickest tempo, in beats per minute.</summary>
    public const double MinTempo = 20, MaxTempo = 400;

    /// <summary>At most this many lines a grid is drawn as.</summary>
    public const int MaxLines = 4096;

    /// <summary>Whether the time signature is one that is drawn.</summary>
    public static bool IsValidMeter(int numerator, int denominator)
        => numerator is >= 1 and <= 32 && Array.IndexOf(Denominators, denominator) >= 0;

    /// <summary>
    /// A time signature from text, given as beats and note length — "4/4", "6/8", "3/4": beats in
    /// the measure over the note length, separated with a slash — or <c>null</c> when it is not
    /// one of them.
    /// </summary>
    public static (int Numerator, int Denominator)? ParseMeter(string? text)
    {
        // Splitting into at most two parts makes "4/4/4" fail, because its second part "4/4" is
        // not a number. Spaces around either number are allowed.
        var parts = (text ?? "").Split('/', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2
            || !int.TryParse(parts[0], out var n)
            || !int.TryParse(parts[1], out var d)
            || !IsValidMeter(n, d))
            return null;
        return (n, d);
    }

    /// <summary>
    /// What the tempo would have to be for a sample of <paramref name="frames"/> frames at
    /// <paramref name="rate"/> Hz to be exactly <paramref name="measures"/> measures of the time
    /// signature, in beats per minute — the tempo of a loop. <c>null</c> when the sample has no
    /// length, the time signature is not one of the supported ones or the tempo falls outside
    /// <see cref="MinTempo"/>..<see cref="MaxTempo"/>.
    /// </summary>
    public static double? EstimateTempo(long frames, int rate, int numerator, int denominator, int measures)
    {
        if (frames <= 0 || rate <= 0 || measures < 1 || !IsValidMeter(numerator, denominator))
            return null;
        // Tempo counts quarter notes per minute, and a measure holds numerator × 4 / denominator
        // of them. Two measures of 4/4 in 176400 frames at 44100 Hz give 8 × 60 × 44100 / 176400 =
        // 120 bpm.
        var bpm = measures * (double)numerator * 4 / denominator * 60 * rate / frames;
        // A tempo outside the range gives null rather than being clamped.
        return bpm >= MinTempo && bpm <= MaxTempo ? bpm : null;
    }

    /// <summary>One beat of the note length in archive frames — zero when the parameters are unusable.</summary>
    public static double BeatFrames(int rate, double tempo, int denominator)
        => rate > 0 && tempo is >= MinTempo and <= MaxTempo && Array.IndexOf(Denominators, denominator) >= 0
            ? rate * 60d / tempo * 4 / denominator
            : 0;

    /// <summary>
    /// The grid lines inside <paramref name="start"/>..<paramref name="end"/>, starting at
    /// <paramref name="start"/> and stepping by the beat length; the beat number restarts at 1 on
    /// the first beat of each measure. Never more than <see cref="MaxLines"/>.
    /// </summary>
    public static IReadOnlyList<BeatLine> Lines(int start, int end, int rate, double tempo, int numerator, int denominator)
    {
        var step = BeatFrames(rate, tempo, denominator);
        // A numerator below 1 would make the division and remainder below fail.
        if (step <= 0 || end <= start || numerator < 1) return [];

        var lines = new List<BeatLine>();
        // A long range at a short beat is cut off after MaxLines lines.
        for (var n = 0; lines.Count < MaxLines; n++)
        {
            // The frame is multiplied from the index rather than added up step by step, so
            // rounding does not build up along the grid.
            var frame = start + n * step;
            if (frame >= end) break;
            // With 3/4 the lines read 1.1, 1.2, 1.3, 2.1, 2.2 and so on.
            lines.Add(new BeatLine(frame, n / numerator + 1, n % numerator + 1));
        }
        return lines;
    }
}
