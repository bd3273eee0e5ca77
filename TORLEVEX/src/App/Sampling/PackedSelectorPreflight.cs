/*
 * Runs a short recording preflight that checks the instrument's packed ROM selector before any
 * main capture. Build derives a small plan from a complete Pa700 baseline: eight control
 * multisamples plus two check presets, captured at note 65 with velocities 126 and 127. Verify
 * expects that plan to have been captured into an archive. It matches the stored plan hash and
 * screens every take. It then requires each check preset to sound the same at both velocities
 * while the two checks still differ from each other. VerifyReuseLevels builds on Verify to compare
 * current recording levels against a stored library, and Compare, Window and Spectrum supply the
 * level and spectral measurements.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using TORLEVEX.Core.Sampling;
using NAudio.Dsp;

namespace TORLEVEX.App.Sampling;

public static class PackedSelectorPreflight
{
    public static CapturePlan Build(CapturePlan baseline)
    {
        // Rejects anything but a complete paired baseline: exactly 819 presets, each with a
        // selector velocity and passing PackedRomSelector.ValidPreset, so the control presets
        // looked up below exist.
        if (baseline.Source.Model != "Pa700" || baseline.Source.Edition != "Standard" || baseline.Presets.Length != 819 || baseline.Presets.Any(p => p.SelectorVelocity == null || !PackedRomSelector.ValidPreset(p)))
            throw new InvalidDataException("A complete paired Pa700 selector is required.");
        // Single throws unless each of the eight ids maps to exactly one preset; ids are
        // zero-padded to three digits, so 1 becomes pa700-rom-multisample-001.
        var control = new[] { 0, 1, 256, 257, 600, 601, 800, 801 }.Select(id => baseline.Presets.Single(p => p.Id == $"pa700-rom-multisample-{id:D3}"));
        FactoryPreset[] checks = [
            new("selector-check-rom018", "CHECK ROM018", "Selector control", 121, 67, 126, PresetKind.Melodic, 0),
            new("selector-check-rom020", "CHECK ROM020", "Selector control", 121, 67, 127, PresetKind.Melodic, 0)
        ];
        // Keeps the baseline source but drops its planning and narrows capture to one note, two
        // velocities and one repetition; the 1500 ms hold is what Verify's 1.4-second minimum is
        // measured against.
        return baseline.WithoutPlanning() with { Presets = control.Concat(checks).ToArray(), Settings = baseline.Settings with {
            LowNote = 65, HighNote = 65, ExplicitNotes = new[] { 65 }, Velocities = new[] { 126, 127 },
            Repetitions = 1, HoldMs = 1500, PadHoldMs = 1500, PreRollMs = 500, ProgramDelayMs = 600,
            MinReleaseMs = 500, MaxReleaseMs = 4000, GapMs = 300, EndHeldNoteWhenSilent = false,
            EndHeldNoteOnStableTail = false, RetainHeldTailForReview = false
        } };
    }

    public static PackedSelectorProof Verify(string archive, CapturePlan baseline)
    {
        // The plan is rebuilt from the baseline, and its hash must equal the stored one, tying the
        // archive to this bank and setup.
        var plan = Build(baseline);
        var stored = CaptureSessionStore.ReadPlan(archive);
        if (stored.Hash != plan.Hash) throw new InvalidDataException("Selector check belongs to another bank or recording setup.");
        var receipts = plan.Takes().Select(t => CaptureReceiptReader.ReadVerified(archive, t.Id + ".json")).ToArray();
        foreach (var r in receipts)
        {
            // Every take is screened before any comparison is attempted.
            if (RomSilentNotes.MustStop(r.Analysis, stored.Settings, true, true))
                throw new IOException("Selector check failed signal, stereo, noise, clipping or headroom. Check the selected bank and physical levels; progress is preserved.");
            // Held length is note-on to note-off in frames; at 48000 Hz it must reach 67200
            // frames, which is 1.4 s against the 1500 ms hold.
            if (r.Analysis.NoteOffFrame - r.Analysis.NoteOnFrame < r.Format.SampleRate * 1.4)
                throw new IOException("Selector control recording was interrupted or too short.");
        }
        var results = new List<SelectorComparison>();
        foreach (var control in new[] { "selector-check-rom018", "selector-check-rom020" })
        {
            // Ordering by velocity puts the 126 take at index 0 and the 127 take at index 1.
            var pair = receipts.Where(r => r.Take.Preset.Id == control).OrderBy(r => r.Take.Velocity).ToArray();
            var comparison = Compare(archive, pair[0], archive, pair[1]);
            results.Add(comparison);
            // The reported figure is the larger absolute channel difference, e.g. left -0.2 dB and
            // right 0.7 dB reports 0.70.
            if (!Equivalent(comparison)) throw new IOException($"High/Low selector check failed for {pair[0].Take.Preset.Name}: level difference {Math.Max(Math.Abs(comparison.LeftDb), Math.Abs(comparison.RightDb)):0.00} dB, spectral similarity {comparison.SpectrumSimilarity:0.000}. Main recording did not start.");
        }
        var a = receipts.Single(r => r.Take.Preset.Id == "selector-check-rom018" && r.Take.Velocity == 127);
        var b = receipts.Single(r => r.Take.Preset.Id == "selector-check-rom020" && r.Take.Velocity == 127);
        // The two checks must not produce the same sound: a similarity above 0.9995 at velocity
        // 127 means both returned the same audio.
        if (Compare(archive, a, archive, b).SpectrumSimilarity > .9995)
            throw new IOException("Both selector controls returned indistinguishable audio. Confirm ROMONE.SET is loaded in the original banks.");
        // Only the two velocity comparisons are kept in the proof, stamped with the stored plan
        // hash and the current UTC time.
        return new(1, stored.Hash, DateTimeOffset.UtcNow, results.ToArray());
    }

    /// <summary>
    /// Within half a decibel on each channel and at least 0.97 cosine similarity of magnitude
    /// spectra; a channel with double the energy (+3.01 dB) fails.
    /// </summary>
    public static bool Equivalent(SelectorComparison result)
        => Math.Abs(result.LeftDb) <= 0.5 && Math.Abs(result.RightDb) <= 0.5 && result.SpectrumSimilarity >= 0.97;

    public static void VerifyReuseLevels(string archive, CapturePlan baseline, IEnumerable<RomRefinementRequest> requests)
    {
        // The current archive must pass the full preflight before its levels are used in a
        // comparison.
        Verify(archive, baseline);
        var old = requests.SelectMany(r => r.Reused).Where(r => r.LibraryManifest != null).ToArray();
        if (old.Length == 0) return;
        // Only the first reused item's manifest defines the expected library.
        var expected = RomLibraryReuse.Open(old[0].LibraryManifest);
        string? verifiedArchive = null;
        // A stored level reference is used only when the selected library hash matches the
        // expected one and selector-reference.json sits beside its manifest; otherwise the
        // comparison falls back to library takes at note 65.
        string? selectionPath = RomLibraryUpgrade.SelectionFile;
        if (File.Exists(selectionPath))
        {
            var selection = RomLibraryUpgrade.ReadSelection();
            var anchorPath = Path.Combine(Path.GetDirectoryName(selection.Manifest)!, "selector-reference.json");
            if (selection.Sha256 == expected.Hash && File.Exists(anchorPath))
            {
                var anchor = JsonSerializer.Deserialize<SelectorLibraryAnchor>(CaptureSessionStore.ReadSharedText(anchorPath), SamplerJson.Options)
                    ?? throw new InvalidDataException("Missing library level reference.");
                // The anchor's archive must still hold the plan it was recorded with, and it must
                // pass Verify again.
                if (CaptureSessionStore.ReadPlan(anchor.Archive).Hash != anchor.PlanHash) throw new InvalidDataException("Stored selector reference changed.");
                Verify(anchor.Archive, baseline);
                verifiedArchive = anchor.Archive;
            }
        }
        foreach (var id in new[] { 18, 20 })
        {
            // Compares only the velocity-127 takes of each check preset, the same ones Verify used
            // to tell the two checks apart.
            var take = Build(baseline).Takes().Single(t => t.Preset.Id == $"selector-check-rom{id:D3}" && t.Velocity == 127);
            string oldArchive;
            TakeReceipt oldReceipt;
            if (verifiedArchive != null)
            {
                oldArchive = verifiedArchive;
                oldReceipt = CaptureReceiptReader.ReadVerified(oldArchive, take.Id + ".json");
            }
            else
            {
                // The fallback looks up catalog entry 18 or 20 and needs exactly one take at note
                // 65; SingleOrDefault throws if several match.
                var oldTake = expected.Catalog.Find(id)?.Takes.SingleOrDefault(t => t.Note == 65) ?? throw new IOException($"No matching stored reference for recording-level comparison. Existing recordings are preserved; a fresh-level capture plan is required.");
                oldArchive = oldTake.Archive; oldReceipt = CaptureReceiptReader.ReadVerified(oldArchive, oldTake.ReceiptFile);
            }
            var current = CaptureReceiptReader.ReadVerified(archive, take.Id + ".json");
            // Old and new takes must meet the same Equivalent thresholds as the velocity pair, so
            // a changed gain or source stops the upgrade.
            if (!Equivalent(Compare(oldArchive, oldReceipt, archive, current)))
                throw new IOException("Current keyboard/interface level or source differs from the stored ROM library. Restore the previous recording setup before a missing-only upgrade; no masters were replaced.");
        }
    }

    public static SelectorComparison Compare(string aRoot, TakeReceipt a, string bRoot, TakeReceipt b)
    {
        // Samples are compared index by index, so both takes need the same format; a mismatch
        // throws instead of comparing different rates.
        if (a.Format != b.Format) throw new InvalidDataException("Selector comparison formats differ.");
        var x = Window(aRoot, a); var y = Window(bRoot, b);
        // Channel energy over interleaved stereo (indices channel, channel+2, ...); the result is
        // 10·log10 of b's energy over a's, so b at twice a's energy gives about +3.01 dB.
        double Db(int channel)
        {
            double ea = 0, eb = 0;
            for (int i = channel; i < x.Length; i += 2) { ea += x[i]*x[i]; eb += y[i]*y[i]; }
            // Near-silent channels throw rather than yield an infinite or undefined ratio.
            if (ea < 1e-12 || eb < 1e-12) throw new IOException("Selector comparison has insufficient signal.");
            return 10 * Math.Log10(eb / ea);
        }
        var sa = Spectrum(x); var sb = Spectrum(y);
        double dot = 0, na = 0, nb = 0;
        // Cosine similarity of the two magnitude spectra; the 1e-30 floor keeps an all-zero
        // spectrum from dividing by zero and makes it score 0.
        for (int i = 0; i < sa.Length; i++) { dot += sa[i]*sb[i]; na += sa[i]*sa[i]; nb += sb[i]*sb[i]; }
        return new(Db(0), Db(1), dot / Math.Sqrt(Math.Max(1e-30, na*nb)));
    }

    static float[] Window(string root, TakeReceipt take)
    {
        int rate = take.Format.SampleRate;
        // Skips 100 ms past the first signal, past the attack, and spans half a second; at 48000
        // Hz that is FirstSignal + 4800 for 24000 frames, or 48000 interleaved floats.
        long start = take.Analysis.FirstSignal + rate/10;
        var result = new float[checked(rate/2*2)]; int filled = 0; long frame = 0;
        // The whole window must end at or before note-off, so it covers only held sound.
        if (start < 0 || start + rate/2 > take.Analysis.NoteOffFrame) throw new IOException("Insufficient stable held audio for selector comparison.");
        foreach (var block in PcmWave.ReadBlocks(CaptureSessionStore.ResolveFile(root, take.File)))
        {
            // Blocks hold interleaved stereo with two floats per frame; next is the frame count
            // after this block.
            long next = frame + block.Length/2;
            if (next > start && filled < result.Length)
            {
                // In the block that contains start, copying begins at start's interleaved offset;
                // later blocks copy from 0 until the window is full.
                int source = (int)Math.Max(0, (start - frame)*2), count = Math.Min(block.Length - source, result.Length - filled);
                Array.Copy(block, source, result, filled, count); filled += count;
            }
            frame = next;
            if (filled == result.Length) break;
        }
        // Running out of blocks before the window fills means the WAV is shorter than its analysis
        // claims.
        if (filled != result.Length) throw new IOException("Selector comparison WAV is truncated.");
        return result;
    }

    static double[] Spectrum(float[] samples)
    {
        const int n = 4096, bins = n/2; var result = new double[bins];
        // 4096-point frames advance by 2048, overlapping by half; 24000 frames give 10 frames
        // (offsets 0 to 18432). Fewer than 4096 frames run none, which leaves a zero spectrum.
        for (int offset = 0; offset + n <= samples.Length/2; offset += bins)
        {
            var data = new Complex[n];
            for (int i = 0; i < n; i++)
            {
                // Applies a Hann window to the mono mix (left+right)/2 to reduce leakage between
                // bins.
                var w = .5 - .5*Math.Cos(2*Math.PI*i/(n-1));
                data[i].X = (float)((samples[(offset+i)*2] + samples[(offset+i)*2+1])*.5*w);
            }
            // Forward transform of 2^12 = 4096 points, matching n.
            FastFourierTransform.FFT(true, 12, data);
            // Magnitudes are summed across frames for bins 1 to 2047; bin 0 (DC) is skipped so an
            // offset does not count toward similarity.
            for (int i = 1; i < bins; i++) result[i] += Math.Sqrt(data[i].X*data[i].X + data[i].Y*data[i].Y);
        }
        return result;
    }
}
