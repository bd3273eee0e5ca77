namespace TORLEVEX.Core.Sampling;

/// <summary>Measures ROM probe recordings; the short-loop review uses the same seam search.</summary>
public static class RomSourceAnalysis
{
    /// <summary>
    /// Finds a stereo sustain loop inside the held span, or null when no seam passes the 0.02 error
    /// and 0.75 dB drift gates or the held span comes near the noise floor.
    /// </summary>
    public static RomLoopCandidate? FindLoop(RomProbeSignal signal, CancellationToken cancel = default)
    {
        signal.Validate();
        int rate = signal.Rate;
        // The loop ends 100 ms before the held span ends so no release sound enters it.
        int end = signal.HeldEnd - rate / 10;
        if (end - signal.Onset < rate * 2) return null;
        return Seam([signal.Left, signal.Right], rate, signal.Onset, end, signal.NoisePeak, cancel) is { } seam
               && seam.Error <= .02 && seam.Drift <= .75
            ? new RomLoopCandidate(seam.Start, end, rate / 50, seam.Error, seam.Drift)
            : null;
    }

    /// <summary>
    /// The loop start that best matches the seam at <paramref name="end"/>, searched from half a second
    /// after <paramref name="heardStart"/> to half a second before the end, with its seam error and
    /// level drift; null when no start is searched or the held span comes near the noise floor.
    /// </summary>
    internal static (int Start, double Error, double Drift)? Seam(float[][] channels, int rate, int heardStart, int end,
        double noise, CancellationToken cancel)
    {
        int context = rate / 50, minimum = heardStart + rate / 2, maximum = end - rate / 2;
        double best = double.PositiveInfinity; int bestStart = -1;
        void Evaluate(int start)
        {
            double difference = 0, scale = 0;
            for (int delta = -context; delta < context; delta++)
                foreach (var pcm in channels)
                {
                    double a = pcm[start + delta], b = pcm[end + delta];
                    difference += (a - b) * (a - b); scale += a * a + b * b;
                }
            double value = Math.Sqrt(difference / Math.Max(scale, 1e-20));
            if (value < best) { best = value; bestStart = start; }
        }
        // Coarse 32-frame steps first, then every frame within 32 of the best start.
        for (int start = minimum; start <= maximum; start += 32) { cancel.ThrowIfCancellationRequested(); Evaluate(start); }
        if (bestStart < 0) return null;
        int center = bestStart;
        for (int start = Math.Max(minimum, center - 32); start <= Math.Min(maximum, center + 32); start++) Evaluate(start);
        double drift = 0;
        foreach (var pcm in channels)
        {
            double quiet = double.PositiveInfinity, loud = 0;
            // Twelve 20 ms windows spread from loop start to end give each channel's quietest and loudest level.
            for (int window = 0; window < 12; window++)
            {
                int start = bestStart + (end - bestStart - context) * window / 11; double energy = 0;
                for (int offset = 0; offset < context; offset++) { double x = pcm[start + offset]; energy += x * x; }
                double rms = Math.Sqrt(energy / context); quiet = Math.Min(quiet, rms); loud = Math.Max(loud, rms);
            }
            // A window within ten times the noise peak means the loop would cross near-silence.
            if (quiet <= noise * 10) return null;
            drift = Math.Max(drift, 20 * Math.Log10(loud / Math.Max(quiet, 1e-20)));
        }
        return (bestStart, best, drift);
    }
}
