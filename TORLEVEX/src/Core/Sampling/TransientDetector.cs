namespace TORLEVEX.Core.Sampling;

/// <summary>
/// Drum hit detection settings, in their own units — percent of the track's loudest 1 ms, and
/// milliseconds — so that every surface shows the same numbers.
/// </summary>
public readonly record struct ScanSettings(int PeakRange, int ScanRangeMs, int MinDistanceMs)
{
    /// <summary>An amount of the global peak: 1-100 percent.</summary>
    public const int MinPeak = 1, MaxPeak = 100;

    /// <summary>Reference scan length: 1-200 ms.</summary>
    public const int MinScan = 1, MaxScan = 200;

    /// <summary>Minimum distance between two hits: 1-2000 ms.</summary>
    public const int MinDistance = 1, MaxDistance = 2000;

    /// <summary>The default: 20 percent of the peak, a 20 ms reference scan and hits at least 100 ms apart.</summary>
    public static ScanSettings Default => new(20, 20, 100);

    /// <summary>Brings every value into its range.</summary>
    public ScanSettings Clamped() => new(
        Math.Clamp(PeakRange, MinPeak, MaxPeak),
        Math.Clamp(ScanRangeMs, MinScan, MaxScan),
        Math.Clamp(MinDistanceMs, MinDistance, MaxDistance));
}

/// <summary>
/// Finds drum hits: 1 ms peaks that rise above the average of the preceding reference scan by at
/// least the given percentage of the track's loudest 1 ms.
/// </summary>
public static class TransientDetector
{
    /// <summary>
    /// Where the hits of <paramref name="interleaved"/> — interleaved signed 16-bit — are to be
    /// found in <paramref name="start"/>..<paramref name="end"/>, as archive frames, skipping hits
    /// less than <see cref="ScanSettings.MinDistanceMs"/> apart and never closer than that to the
    /// end of the range. The hits are returned in rising order; when there are none, an empty
    /// series.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public static IReadOnlyList<int> Detect(
        short[] interleaved, int channels, int rate, int start, int end, ScanSettings settings)
    {
        ArgumentNullException.ThrowIfNull(interleaved);
        if (channels < 1 || rate <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
        var frames = interleaved.Length / channels;
        if (start < 0 || end > frames || end <= start)
            throw new ArgumentOutOfRangeException(nameof(end), $"The range {start}..{end} does not fit {frames} frames.");
        // Clamping keeps the scan and the gap at least one step long.
        var s = settings.Clamped();

        // The peak of every 1 ms step between the start and the end, over all channels together.
        var step = Math.Max(1, rate / 1000);
        // Rounds up, so the last step may be partial. At 48000 Hz the step is 48 frames; 1000
        // frames give 21 steps, the last holding 40 frames.
        var steps = (end - start + step - 1) / step;
        var peak = new int[steps];
        for (var f = start; f < end; f++)
        {
            var value = 0;
            for (var ch = 0; ch < channels; ch++)
                value = Math.Max(value, Math.Abs((int)interleaved[f * channels + ch]));
            var i = (f - start) / step;
            if (value > peak[i]) peak[i] = value;
        }
        var globalPeak = peak.Max();
        // In silence there are no hits; this also avoids a zero gate that every step would pass.
        if (globalPeak == 0) return [];

        // The reference is the average of the previous scan steps, zero where there are none yet.
        // A hit has to rise above it by the peak percentage of the loudest step, and hits closer
        // than the minimum distance are skipped.
        var gate = globalPeak * (double)s.PeakRange / 100;
        // 20 ms at 44100 Hz with a 44-frame step is 20.04 steps, rounded up to 21.
        var scan = Math.Max(1, (int)Math.Ceiling(s.ScanRangeMs * (double)rate / 1000.0 / step));
        var minGap = Math.Max(1, (int)Math.Ceiling(s.MinDistanceMs * (double)rate / 1000.0 / step));
        var hits = new List<int>();
        long refSum = 0;
        var lastHit = 0; // the step of the last hit

        for (var i = 0; i < steps; i++)
        {
            var firstComparable = Math.Max(0, i - scan);
            // refSum holds exactly the steps firstComparable..i-1, so this is their average.
            var floor = i == firstComparable ? 0.0 : (double)refSum / (i - firstComparable);
            // Step 0 is never a hit. Because lastHit starts at 0, the first hit must also lie at
            // least minGap steps after the start.
            if (i > 0 && i - lastHit >= minGap && peak[i] - floor >= gate)
            {
                // A hit is placed at the first frame of its 1 ms step, not at the exact peak
                // frame.
                hits.Add(start + i * step);
                lastHit = i;
            }
            refSum += peak[i];
            // The reference keeps only the last scan steps.
            if (i + 1 - scan > 0) refSum -= peak[i - scan];
        }

        // A hit never sits closer to the end of the range than the minimum distance.
        while (hits.Count > 0 && end - hits[^1] < minGap * step) hits.RemoveAt(hits.Count - 1);
        return hits;
    }
}
