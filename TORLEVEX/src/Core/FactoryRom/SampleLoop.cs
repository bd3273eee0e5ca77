namespace TORLEVEX.Core.FactoryRom;

/// <summary>
/// The loop inside a recorded sound: a stretch of the mono sum that repeats the material just
/// before its end. Both points are rising zero-crossings and every frame between them is known audio.
/// </summary>
public static class SampleLoop
{
    /// <summary>
    /// The loop's start and end frames. Null when nothing steady was held: a falling
    /// amplitude has no loop anywhere in it, and a poor match has no period worth keeping.
    /// </summary>
    public static (int Start, int Finish)? Find(short[] left, short[] right, int sampleRate, int heldFrames)
    {
        // At 44100 Hz with 220500 held frames, limit is 220500 - 4410 = 216090.
        int limit = Math.Min(left.Length, heldFrames) - sampleRate / 10;   // the snap-off transient is not material
        int attackEnd = sampleRate / 2;                                    // the first half second is attack, not sustain
        int minLength = sampleRate * 3 / 10;                               // loops shorter than 0.3 s are not kept
        const int Window = 256;
        // Room is needed after the attack for a minimum loop plus a comparison window. At 44100
        // Hz, limit must reach 22050 + 13230 + 256 = 35536.
        if (limit - attackEnd < minLength + Window) return null;

        var mix = new float[limit];
        // A float holds the sum of two shorts exactly. right must be at least limit frames long.
        for (int f = 0; f < limit; f++) mix[f] = left[f] + right[f];       // the M of M/S

        double Rms(int from, int len)
        {
            double e = 0;
            for (int f = from; f < from + len; f++) e += (double)mix[f] * mix[f];
            return Math.Sqrt(e / len);
        }
        int span = sampleRate / 10;                                          // a tenth of a second each
        double head = Rms(attackEnd, span), tail = Rms(limit - span, span);
        // The last tenth must keep at least 70% of the RMS just after the attack. A head RMS under
        // 1 counts as silence.
        if (head < 1 || tail < 0.7 * head) return null;                     // not sustaining - leave untagged

        int end = -1;                                                        // last rising crossing with material after it
        // The bound leaves room for a start at least minLength earlier, with a full window before
        // it.
        for (int f = limit - 1; f > attackEnd + minLength + Window && end < 0; f--)
            if (mix[f - 1] < 0 && mix[f] >= 0) end = f;
        if (end < 0) return null;

        double bestError = double.MaxValue, endEnergy = 0;
        int best = -1;
        // The energy of the window before the end normalises the match error below.
        for (int i = 0; i < Window; i++) endEnergy += (double)mix[end - Window + i] * mix[end - Window + i];
        for (int f = attackEnd + Window; f <= end - minLength; f++)
        {
            if (mix[f - 1] >= 0 || mix[f] < 0) continue;                     // not a rising crossing
            double err = 0;
            // Stopping once err passes bestError only prunes. The chosen start is the same.
            for (int i = 0; i < Window && err < bestError; i++)
            {
                double d = mix[f - Window + i] - mix[end - Window + i];
                err += d * d;
            }
            // A strict comparison, so the earliest of equally good crossings wins.
            if (err < bestError) { bestError = err; best = f; }
        }
        // The window mismatch must stay under 5% of the end window's energy.
        if (best < 0 || endEnergy <= 0 || bestError / endEnergy >= 0.05) return null;
        return (best, end);
    }
}
