namespace TORLEVEX.Core.FactoryRom;

/// <summary>
/// Silence-trimming for recorded takes: our samples carry only the sound, with the silence
/// before and after it cut away.
/// </summary>
public static class SampleTrim
{
    /// <summary>The loudest sample in <paramref name="pcm"/>, 0 for all-silence.</summary>
    public static double Peak(ReadOnlySpan<short> pcm)
    {
        int peak = 0;
        // Widened to int before Abs, because Math.Abs(short.MinValue) throws.
        foreach (short s in pcm) peak = Math.Max(peak, Math.Abs((int)s));
        // Dividing by 32768 maps -32768 to exactly 1.0.
        return peak / 32768.0;
    }

    /// <summary>
    /// <paramref name="interleaved"/> with silence removed at both ends: a short pre-roll before the sound
    /// leaves the noise floor — a soft attack must not be clipped — through the last moment above
    /// half the start threshold (about -48 dBFS by default).
    /// </summary>
    public static short[] Trim(short[] interleaved, int channels, double startThreshold = 0.008, int preRollFrames = 256)
    {
        static bool Above(short[] data, int frame, int channels, int level)
        {
            // A frame counts as sound when any one channel reaches the level.
            for (int c = 0; c < channels; c++) if (Math.Abs((int)data[frame * channels + c]) >= level) return true;
            return false;
        }
        // A trailing partial frame is ignored.
        int frames = interleaved.Length / channels;
        // With the default, 32767 * 0.008 gives a start level of 262 and a stop level of 131.
        int start = (int)(short.MaxValue * startThreshold);   // 0.8 % of full scale - about -42 dBFS
        int stop = start / 2;                                 // -6 dB of hysteresis so the tail fades further before the cut
        int first = 0;
        while (first < frames && !Above(interleaved, first, channels, start)) first++;
        if (first == frames) return [];                       // all silence
        int last = frames - 1;
        while (last > first && !Above(interleaved, last, channels, stop)) last--;
        // Pre-roll is applied after the tail search and clamped at the first frame.
        first = Math.Max(0, first - preRollFrames);
        return interleaved[(first * channels)..((last + 1) * channels)];
    }
}
