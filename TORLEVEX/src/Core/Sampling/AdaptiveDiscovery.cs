/*
 * Turns a requested capture plan into a coarse probe plan, then reads the recorded probe takes
 * back to decide which notes and velocities the full capture needs. ProbePlan stores the original
 * request and Version on the probe plan, and Resolve needs both of them. Resolve reduces the roots
 * and velocities per preset by comparing spectral features from Read, then returns the request
 * with new grids. LevelOnlyCurve and Equivalent use the same features, plus a 100 ms RMS envelope,
 * to test whether takes differ only in gain. SamplerJson holds shared serializer options and a
 * hash of the serialized form.
 */
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Sampling;

public static class AdaptiveDiscovery
{
    /// <summary>
    /// Resolve rejects any probe session whose stored DiscoveryVersion differs from this value.
    /// </summary>
    public const string Version = "audible-probes-v1";

    /// <summary>
    /// Keeps every third semitone from the lowest requested note, plus the highest note. For
    /// example, notes 36..48 give 36, 39, 42, 45 and 48, where Distinct drops the repeated 48. The
    /// probe plan keeps the request so that Resolve can rebuild it.
    /// </summary>
    public static CapturePlan ProbePlan(CapturePlan request) => request with
    {
        Grids = null, DiscoveryRequest = request, DiscoveryVersion = Version,
        Settings = request.Settings with
        {
            Step = 3,
            ExplicitNotes = request.Settings.ExplicitNotes.Length == 0 ? Array.Empty<int>() :
                Enumerable.Range(request.Settings.ExplicitNotes.Min(), request.Settings.ExplicitNotes.Max() - request.Settings.ExplicitNotes.Min() + 1)
                .Where((_, i) => i % 3 == 0).Append(request.Settings.ExplicitNotes.Max()).Distinct().ToArray(),
            Velocities = [16, 32, 48, 64, 80, 96, 112, 127], Repetitions = 1, HoldMs = 1000, PadHoldMs = 2000,
            MaxReleaseMs = 1500, MinReleaseMs = 500, Retries = 0
        }
    };

    /// <summary>
    /// Each preset's velocity list is the probe velocities joined with that preset's hints, with
    /// duplicates removed and sorted ascending; a preset with no hints gets the probe velocities
    /// alone.
    /// </summary>
    public static CapturePlan WithVelocityHints(CapturePlan probes, IReadOnlyDictionary<string, int[]> hints) => probes with
    {
        Grids = probes.Presets.Select(p => new PresetCaptureGrid(p.Id, probes.Settings.NotesFor(p), probes.Settings.Velocities
            .Concat(hints.GetValueOrDefault(p.Id) ?? []).Distinct().Order().ToArray())).ToArray()
    };

    /// <summary>
    /// Every probe take must be verified and free of clipping or a missing channel, or the method
    /// throws. The grids it returns replace any in the original request, and Validate runs before
    /// the plan is returned.
    /// </summary>
    public static CapturePlan Resolve(CaptureSessionStore probes, CancellationToken cancel)
    {
        var request = probes.Plan.DiscoveryRequest ?? throw new InvalidDataException("Not a discovery session.");
        if (probes.Plan.DiscoveryVersion != Version) throw new InvalidDataException("Discovery version differs; use a new scan.");
        var grids = new List<PresetCaptureGrid>();
        foreach (var preset in request.Presets)
        {
            var rows = new Dictionary<(int note, int velocity), Feature>();
            foreach (var take in probes.Plan.Takes().Where(t => t.Preset.Id == preset.Id))
            {
                cancel.ThrowIfCancellationRequested();
                var receipt = probes.Verified(take) ?? throw new InvalidDataException("Discovery incomplete; resume the scan.");
                if (receipt.Analysis.ClippedSamples > 0 || receipt.Analysis.MissingChannel)
                    throw new InvalidDataException("Discovery contains clipped/missing-channel audio. Correct levels and start a fresh scan.");
                rows[(take.Note, take.Velocity)] = Read(probes.Root, receipt);
            }
            var roots = probes.Plan.NotesFor(preset); var velocities = probes.Plan.VelocitiesFor(preset);
            // True only when every velocity of every root matches that root's top-velocity take
            // within 0.5 dB and the spectral tolerance. In that case the grid keeps only velocity
            // 127.
            bool levelOnly = roots.All(n => velocities.All(v => Similar(rows[(n, velocities[^1])], rows[(n, v)], 0, compareLevel: true)));
            var retained = new List<int>();
            for (int i = 0; i < roots.Length; i++)
            {
                // A root is dropped only if it is an inner root of a preset that is not one-shot.
                // It must lie within 3 semitones of the last kept root, and the next root within
                // 6. At every velocity its spectrum must also match both neighbours once shifted
                // by their semitone distance. For example, with roots 36, 39, 42: 39 can be
                // dropped, but 42 is 6 above 36 and so is kept.
                bool duplicate = !preset.OneShot && i > 0 && i < roots.Length - 1 && roots[i] - retained[^1] <= 3 && roots[i + 1] - retained[^1] <= 6 &&
                    velocities.All(v => Similar(rows[(retained[^1], v)], rows[(roots[i], v)], roots[i] - retained[^1]) &&
                        Similar(rows[(roots[i + 1], v)], rows[(roots[i], v)], roots[i] - roots[i + 1]));
                if (!duplicate) retained.Add(roots[i]);
            }
            grids.Add(new(preset.Id, retained.ToArray(), levelOnly ? [127] : velocities));
        }
        var plan = request with { Grids = grids.ToArray() };
        plan.Validate();
        return plan;
    }

    /// <summary>
    /// Compares two takes at the same pitch, including their level.
    /// </summary>
    internal static bool Equivalent(string root, TakeReceipt a, TakeReceipt b) => Similar(Read(root, a), Read(root, b), 0);

    /// <summary>
    /// Returns null unless, for every note, each take matches the loudest take in spectrum and
    /// envelope after scaling by a gain of at most 1. Gains for the same velocity must also agree
    /// across notes within 0.5 dB; for example, 0.50 and 0.52 differ by about 0.34 dB. Each
    /// velocity's gains are averaged into one point, ordered by velocity.
    /// </summary>
    internal static VelocityGainPoint[]? LevelOnlyCurve(string root, TakeReceipt[] receipts)
    {
        if (receipts.Any(r => r.Analysis.NeedsReview)) return null;
        var values = new Dictionary<int, List<double>>();
        foreach (var group in receipts.GroupBy(r => r.Take.Note))
        {
            var ordered = group.OrderBy(r => r.Take.Velocity).ToArray();
            var reference = Read(root, ordered[^1]);
            var referenceEnvelope = Envelope(root, ordered[^1]);
            foreach (var receipt in ordered)
            {
                var f = Read(root, receipt);
                if (!Similar(f, reference, 0, compareLevel: false)) return null;
                double gain = f.Rms / reference.Rms;
                if (gain > 1.001 || gain <= 0) return null;
                if (!EnvelopeMatches(Envelope(root, receipt), referenceEnvelope, gain, receipt, ordered[^1])) return null;
                if (!values.TryGetValue(receipt.Take.Velocity, out var list)) values[receipt.Take.Velocity] = list = [];
                list.Add(Math.Min(1, gain));
            }
        }
        // At least two distinct velocities are needed to form a curve.
        if (values.Count < 2 || values.Values.Any(v => 20 * Math.Log10(v.Max() / v.Min()) > .5)) return null;
        return values.OrderBy(p => p.Key).Select(p => new VelocityGainPoint(p.Key, p.Value.Average())).ToArray();
    }

    private static double[] Envelope(string root, TakeReceipt receipt)
    {
        // Each bucket spans a tenth of a second. At 48000 Hz that is 4800 frames, so 10000 frames
        // after the start give 3 buckets and 6 entries, with left and right interleaved.
        int window = receipt.Format.SampleRate / 10;
        long start = Math.Max(receipt.Analysis.NoteOnFrame, receipt.Analysis.FirstSignal), frame = 0;
        var curve = new double[(int)((receipt.Analysis.Frames - start + window - 1) / window) * 2];
        foreach (var samples in PcmWave.ReadBlocks(CaptureSessionStore.ResolveFile(root, receipt.File)))
            for (int i = 0; i < samples.Length; i += 2, frame++)
            {
                if (frame < start) continue;
                int bucket = (int)((frame - start) / window) * 2;
                curve[bucket] += (double)samples[i] * samples[i];
                curve[bucket + 1] += (double)samples[i + 1] * samples[i + 1];
            }
        // A partial last bucket is still divided by the full window length.
        for (int i = 0; i < curve.Length; i++) curve[i] = Math.Sqrt(curve[i] / window);
        return curve;
    }

    private static bool EnvelopeMatches(double[] a, double[] b, double gain, TakeReceipt ra, TakeReceipt rb)
    {
        // Buckets where both curves sit below eight times the larger noise baseline are ignored.
        // Any other bucket must be nonzero on both sides and within 1 dB. Missing buckets count as
        // zero.
        double floor = Math.Max(.00001, 8 * Math.Max(Math.Max(ra.Analysis.BaselineLeft, ra.Analysis.BaselineRight), gain * Math.Max(rb.Analysis.BaselineLeft, rb.Analysis.BaselineRight)));
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            double x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] * gain : 0;
            if (Math.Max(x, y) > floor && (Math.Min(x, y) <= 0 || Math.Abs(20 * Math.Log10(x / y)) > 1)) return false;
        }
        return true;
    }

    private static bool Similar(Feature a, Feature b, int transpose, bool compareLevel = true)
    {
        // Takes with an uncertain feature never match, whatever their spectra are.
        if (!a.Certain || !b.Certain || compareLevel && Math.Abs(20 * Math.Log10(a.Rms / b.Rms)) > .5) return false;
        double error = 0, magnitude = 0;
        for (int i = 12; i < a.Bands.Length - 12; i++)
        {
            int j = i + transpose;
            // A shifted band that crosses into the other analysis window is skipped, so each
            // window is only compared with itself. The first and last 12 bands are left out.
            if (j < 0 || j >= b.Bands.Length || i / 96 != j / 96) continue;
            error += Math.Abs(a.Bands[i] - b.Bands[j]);
            magnitude += Math.Max(a.Bands[i], b.Bands[j]);
        }
        // The summed band difference must stay under 3.5% of the summed band maxima.
        return magnitude > 0 && error / magnitude < .035;
    }

    private static Feature Read(string root, TakeReceipt receipt)
    {
        int sampleRate = receipt.Format.SampleRate; const int size = 8192; double[] bands = new double[96 * 2]; double rms = 0; int windows = 0;
        // Collects at most one second of mono audio, averaging left and right, starting at the
        // later of note-on and first signal.
        var mono = new List<float>(); long frame = 0; long start = Math.Max(receipt.Analysis.FirstSignal, receipt.Analysis.NoteOnFrame);
        foreach (var block in PcmWave.ReadBlocks(CaptureSessionStore.ResolveFile(root, receipt.File)))
        {
            for (int i = 0; i < block.Length; i += 2, frame++)
                if (frame >= start && mono.Count < sampleRate) mono.Add((block[i] + block[i + 1]) * .5f);
            if (mono.Count >= sampleRate) break;
        }
        // Analyses the first and last 8192 samples of that second. With fewer samples both windows
        // are skipped; with exactly 8192, both windows are the same.
        foreach (int offset in new[] { 0, Math.Max(0, mono.Count - size) })
        {
            if (mono.Count < offset + size) continue;
            double[] real = new double[size], imaginary = new double[size];
            // The RMS uses the raw samples; the FFT input gets a Hann taper.
            for (int i = 0; i < size; i++) { double x = mono[offset + i]; rms += x * x; real[i] = x * (.5 - .5 * Math.Cos(2 * Math.PI * i / (size - 1))); }
            // The bit-reversal permutation followed by the butterfly passes forms an in-place
            // radix-2 FFT.
            for (int i = 1, j = 0; i < size; i++) { int bit = size >> 1; for (; (j & bit) != 0; j ^= bit, bit >>= 1) ; j ^= bit; if (i < j) (real[i], real[j]) = (real[j], real[i]); }
            for (int length = 2; length <= size; length *= 2) for (int i = 0; i < size; i += length) for (int j = 0; j < length / 2; j++)
            {
                double angle = -2 * Math.PI * j / length, c = Math.Cos(angle), s = Math.Sin(angle); int a = i + j, b = a + length / 2;
                double tr = c * real[b] - s * imaginary[b], ti = s * real[b] + c * imaginary[b]; real[b] = real[a] - tr; imaginary[b] = imaginary[a] - ti; real[a] += tr; imaginary[a] += ti;
            }
            for (int k = 1; k < size / 2; k++)
            {
                // Each bin's power goes to its nearest semitone counted from 16.35160 Hz. For
                // example, at 48000 Hz bin 10 is 58.6 Hz, which maps to semitone 22. Bins mapping
                // outside 0..95 are discarded.
                double frequency = k * (double)sampleRate / size; int note = (int)Math.Round(12 * Math.Log2(frequency / 16.35160));
                if (note is >= 0 and < 96) bands[windows * 96 + note] += real[k] * real[k] + imaginary[k] * imaginary[k];
            }
            // Normalising each window's 96 bands to sum 1 makes the spectral comparison
            // independent of level.
            var sum = bands.Skip(windows * 96).Take(96).Sum(); if (sum > 0) for (int i = windows * 96; i < (windows + 1) * 96; i++) bands[i] /= sum;
            windows++;
        }
        var blockRms = Math.Sqrt(rms / Math.Max(1, windows * size));
        double baseline = Math.Max(receipt.Analysis.BaselineLeft, receipt.Analysis.BaselineRight);
        // A feature is certain only when both windows were computed, the take is not marked
        // silent, and the RMS exceeds ten times the louder channel's baseline.
        return new(bands, blockRms, windows == 2 && !receipt.Analysis.Silent && blockRms > baseline * 10);
    }

    private sealed record Feature(double[] Bands, double Rms, bool Certain);
}

public static class SamplerJson
{
    /// <summary>
    /// Enums are written as strings, and JSON members with no matching property cause
    /// deserialization to fail.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() }, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Hashes the UTF-8 bytes of the JSON produced with these options, so equal serialized forms
    /// give the same uppercase hex SHA-256.
    /// </summary>
    public static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Options))));
}
