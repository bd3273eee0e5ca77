/*
 * Keeps an ordered list of refinement revision paths, one per preset in a batch's capture plan,
 * for each batch and library size. Prepare builds that list preset by preset and saves a
 * checkpoint after each one, so a stopped run can resume. It writes the final queue file only once
 * every preset is planned. For a queue that already exists, Prepare instead re-prepares the
 * revisions whose reused sources no longer verify. ReadFile rechecks the saved queue and every
 * revision against the source plan and Profile, while Complete and Estimate use verified capture
 * receipts to measure what is left.
 */
using System.IO;
using System.Text.Json;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

/// <summary>A persisted ordered queue of prepared refinements.</summary>
public sealed record RomBatchQueue(int Version, string Batch, RomLibrarySize Size, string SourceHash,
    string[] Revisions)
{
    /// <summary>
    /// Written only when non-null; a freshly prepared queue sets it from the base library snapshot,
    /// and a rewritten existing queue keeps whatever it already had.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseLibraryHash { get; init; }
    /// <summary>Large upper estimate for the durable action, clamped to practical bounds.</summary>
    public double MaximumSessionHours()
    {
        // Sums the capture time of every take that is not reused, using the longest release, then
        // doubles it and adds 15 minutes of margin. For example, 100 fresh takes at 10,000 ms each
        // give 1,000 s, and (2,000 + 900) / 3,600 ≈ 0.81 h, which the clamp raises to 1 h.
        double seconds = 0;
        foreach (string revision in Revisions)
        {
            var request = RomRevisionStore.Read(revision);
            var settings = request.Plan.Settings;
            seconds += (request.Roots.Length - request.Reused.Length) *
                (double)(settings.PreRollMs + settings.ProgramDelayMs + settings.GapMs + settings.HoldMs + settings.MaxReleaseMs) / 1000;
        }
        // The result is kept between 1 hour and 168 hours (one week).
        return Math.Clamp((seconds * 2 + 900) / 3600, 1, 168);
    }

    /// <summary>
    /// The current layout lives under "v10". ReadFile accepts only the four folders listed in
    /// AllPaths.
    /// </summary>
    public static string FilePath(string kit, string batch, RomLibrarySize size)
        => Path.Combine(kit, "compact-queues", batch, size.ToString(), "v10", "queue.json");

    public static string PreviousFilePath(string kit, string batch, RomLibrarySize size)
        => Path.Combine(kit, "compact-queues", batch, size.ToString(), "v8", "queue.json");

    /// <summary>
    /// Lists the four accepted folders, newest first: v10, v9, v8, then v7.
    /// </summary>
    public static string[] AllPaths(string kit, string batch, RomLibrarySize size)
        => [FilePath(kit, batch, size), Path.Combine(kit, "compact-queues", batch, size.ToString(), "v9", "queue.json"),
            PreviousFilePath(kit, batch, size), LegacyFilePath(kit, batch, size)];

    public static string LegacyFilePath(string kit, string batch, RomLibrarySize size)
        => Path.Combine(kit, "compact-queues", batch, size.ToString(), "v7", "queue.json");

    /// <summary>Choose a family and matched wide/narrow coverage from the preset's own intent.</summary>
    public static (RomCaptureFamily Family, int FirstRoot, int LastRoot, int MaximumGapHalfSteps) Profile(string name, RomLibrarySize size)
    {
        // The first keyword group that matches wins, so the order of the groups matters. "key off
        // piano" becomes NoiseEffect, "noise pad" becomes PadOrganSimpleSynth before the generic
        // "noise" rule, and "piano res" becomes StringsFluteBrassChoir before any piano rule.
        // Matching is by plain substring on the lowercased name, except that "noise1" and "noise2"
        // must match the whole name. A name that matches nothing becomes PianoGuitarPlucked.
        string label = name.ToLowerInvariant();
        bool Contains(params string[] words) => words.Any(label.Contains);
        var family = Contains("key off", "keyoff", "koff", "kof", "kon", "keyon",
            "pedal", "hammer", "click", "leakage", "bump", "release", "fret noise", "scratch")
            ? RomCaptureFamily.NoiseEffect
            : Contains("large hall", "ambience", "sweep", "swell", "riser", "whoosh", "sfx", "fx ")
            ? RomCaptureFamily.LongEffect
            : Contains("evolving", "evolution", "slow pad", "motion pad", "moving pad")
            ? RomCaptureFamily.EvolvingPad
            : Contains("noise pad") || label is "noise1" or "noise2"
            ? RomCaptureFamily.PadOrganSimpleSynth
            : Contains("noise", "breath")
            ? RomCaptureFamily.NoiseEffect
            : Contains("e.piano", "e. piano", "electric piano", "epiano", "e.grand",
            "electric grand", "rhodes", "wurli", "wurly", "dx piano", "fm piano",
            "piano m1", "m1 piano", "digital piano", "clav")
            ? RomCaptureFamily.ElectricPiano
            : Contains("piano res")
            ? RomCaptureFamily.StringsFluteBrassChoir
            : Contains("organ", "accordion", "bandoneon", "pad", "pipe ", "bx3", "’", "sine", "square", "saw", "synth")
            ? RomCaptureFamily.PadOrganSimpleSynth
            : Contains("piano", "grand", "gtr", "guitar", "harp", "pluck", "bass",
                "mandolin", "banjo", "sitar", "koto", "dulc")
            ? RomCaptureFamily.PianoGuitarPlucked
            : Contains("string", "violin", "viola", "cello", "choir", "voice", "vocal",
                "flute", "piccolo", "whistle", "shakuhachi", "shanai", "bottle", "bottlizer", "brass", "trump", "tromb", "horn", "sax",
                "oboe", "clarinet", "bassoon", "recorder")
            ? RomCaptureFamily.StringsFluteBrassChoir
            : RomCaptureFamily.PianoGuitarPlucked;
        // Returns the first and last root note and the largest allowed step between roots. Plucked
        // and electric pianos cover 21–108, strings and winds 36–84, and pads 48–60; noise and
        // long effects get the single root 60. For the step, Normal takes the middle value, Eco
        // the widest, and any other size the tightest.
        return family switch
        {
            RomCaptureFamily.PianoGuitarPlucked or RomCaptureFamily.ElectricPiano
                => (family, 21, 108, size == RomLibrarySize.Normal ? 6 : size == RomLibrarySize.Eco ? 11 : 3),
            RomCaptureFamily.StringsFluteBrassChoir
                => (family, 36, 84, size == RomLibrarySize.Normal ? 8 : size == RomLibrarySize.Eco ? 12 : 4),
            RomCaptureFamily.PadOrganSimpleSynth or RomCaptureFamily.EvolvingPad
                => (family, 48, 60, size == RomLibrarySize.Normal ? 6 : size == RomLibrarySize.Eco ? 12 : 3),
            _ => (family, 60, 60, 12)
        };
    }

    public static RomBatchQueue Prepare(
        string kit, string batch, RomLibrarySize size,
        Action<int, int, string>? progress = null, Func<bool>? stopped = null)
    {
        // An undefined enum value would otherwise flow into the folder name built from
        // size.ToString().
        if (!Enum.IsDefined(size)) throw new InvalidDataException("Unknown library size.");
        var plan = CaptureSessionStore.ReadPlan(Path.Combine(kit, "requests", batch));
        string file = FilePath(kit, batch, size);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Holding this lock file with FileShare.None makes a second Prepare on the same queue fail
        // to open it until the first one finishes.
        using var gate = new FileStream(file + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        // Read fully validates the existing queue first and throws if it no longer matches the
        // plan. A stale queue is rejected, not repaired.
        if (File.Exists(file))
        {
            var existing = Read(kit, batch, size);
            string[] revisions = [.. existing.Revisions];
            // The base library snapshot and the archive list are loaded only on the first revision
            // that needs them, then shared by the later ones.
            RomLibraryReuse.CatalogSnapshot? baseLibrary = null;
            string[]? archives = null;
            for (int i = 0; i < revisions.Length; i++)
            {
                // Nothing has been written in this branch yet, so cancelling here leaves the queue
                // file untouched.
                if (stopped?.Invoke() == true)
                    throw new OperationCanceledException("Planning paused; existing queue preserved.");
                var request = RomRevisionStore.Read(revisions[i]);
                bool sourcesValid = true;
                // Any one reused source that fails with a listed file or format error marks the
                // whole revision for re-preparation; other exceptions propagate.
                foreach (var reused in request.Reused)
                {
                    try { RomLibraryReuse.Verify(request, reused, Path.Combine(kit, batch)); }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { sourcesValid = false; break; }
                }
                if (!sourcesValid)
                {
                    baseLibrary ??= RomLibraryReuse.Open(RomLibraryReuse.SnapshotInstalled(kit));
                    archives ??= RomRevisionStore.FindArchives(kit);
                    var profile = Profile(request.Plan.Presets[0].Name, size);
                    // The text after the preset Id's first 22 characters is parsed as the ROM
                    // number, as in the fresh planning path below.
                    revisions[i] = RomRevisionStore.Prepare(kit, batch,
                        int.Parse(request.Plan.Presets[0].Id[22..]), profile.Family,
                        profile.FirstRoot, profile.LastRoot, profile.MaximumGapHalfSteps,
                        size != RomLibrarySize.Eco, baseLibrary, archives);
                    // Progress is reported only for revisions that are re-prepared, as position i
                    // + 1 out of the total.
                    progress?.Invoke(i + 1, revisions.Length, request.Plan.Presets[0].Name);
                }
            }
            // The queue is rewritten only when at least one revision path changed. It is then read
            // back so the caller gets a queue that has passed ReadFile's checks.
            if (!revisions.SequenceEqual(existing.Revisions))
                CaptureSessionStore.AtomicJson(file, existing with { Revisions = revisions });
            return Read(kit, batch, size);
        }
        var revisionPaths = new List<string>();
        // The checkpoint sits beside the queue file and always holds the revisions planned so far,
        // in preset order.
        string checkpoint = file + ".planning";
        var baseSnapshot = RomLibraryReuse.Open(RomLibraryReuse.SnapshotInstalled(kit));
        var archivesToReuse = RomRevisionStore.FindArchives(kit);
        // A checkpoint resumes planning only if it matches the current plan hash, batch and size.
        // Its revisions are taken as the first presets in order, and Skip continues from the next
        // preset.
        if (File.Exists(checkpoint))
        {
            var saved = JsonSerializer.Deserialize<RomBatchQueue>(
                File.ReadAllText(checkpoint), SamplerJson.Options)!;
            if (saved.SourceHash != plan.Hash || saved.Batch != batch || saved.Size != size)
                throw new InvalidDataException("Planning checkpoint differs from source bank.");
            revisionPaths.AddRange(saved.Revisions);
        }
        foreach (var preset in plan.Presets.Skip(revisionPaths.Count))
        {
            if (stopped?.Invoke() == true)
                throw new OperationCanceledException("Planning paused; progress saved.");
            var profile = Profile(preset.Name, size);
            int romId = int.Parse(preset.Id[22..], System.Globalization.CultureInfo.InvariantCulture);
            revisionPaths.Add(RomRevisionStore.Prepare(kit, batch, romId, profile.Family,
                profile.FirstRoot, profile.LastRoot, profile.MaximumGapHalfSteps,
                size != RomLibrarySize.Eco, baseSnapshot, archivesToReuse));
            // The checkpoint is rewritten after each preset, so a cancel or crash loses at most
            // the preset in progress.
            CaptureSessionStore.AtomicJson(checkpoint,
                new RomBatchQueue(1, batch, size, plan.Hash, [.. revisionPaths]));
            progress?.Invoke(revisionPaths.Count, plan.Presets.Length, preset.Name);
        }
        // The snapshot used here is taken in this run even when planning resumes from a
        // checkpoint, so BaseLibraryHash reflects the currently installed library.
        var queue = new RomBatchQueue(1, batch, size, plan.Hash, [.. revisionPaths]) { BaseLibraryHash = baseSnapshot?.Hash };
        // Persist only a complete plan. A crash/cancel leaves the planning checkpoint
        // for the next run to continue from.
        CaptureSessionStore.AtomicJson(file, queue);
        return Read(kit, batch, size);
    }

    /// <summary>Read a saved queue and verify that it still matches the installed bank.</summary>
    public static RomBatchQueue Read(string kit, string batch, RomLibrarySize size)
        => ReadFile(kit, batch, size, FilePath(kit, batch, size));

    /// <summary>Read one explicit queue version. V7 holds noise effects for one second and never ends held notes on silence.</summary>
    public static RomBatchQueue ReadFile(string kit, string batch, RomLibrarySize size, string file)
    {
        // The v7 path selects the older rules: noise effects hold for 1,000 ms and held notes
        // never end on silence.
        bool legacy = file == LegacyFilePath(kit, batch, size);
        if (!AllPaths(kit, batch, size).Contains(file))
            throw new InvalidDataException("Unknown queue path.");
        var queue = JsonSerializer.Deserialize<RomBatchQueue>(File.ReadAllText(file), SamplerJson.Options)
                    ?? throw new InvalidDataException("Missing queue.");
        var plan = CaptureSessionStore.ReadPlan(Path.Combine(kit, "requests", batch));
        // Version, batch, size, source hash and revision count must all agree with the plan. A
        // count mismatch covers presets that were added or removed.
        if (queue.Version != 1 || queue.Batch != batch || queue.Size != size ||
            queue.SourceHash != plan.Hash || queue.Revisions.Length != plan.Presets.Length)
            throw new InvalidDataException("Saved queue no longer matches the source bank.");
        for (int i = 0; i < queue.Revisions.Length; i++)
        {
            var request = RomRevisionStore.Read(queue.Revisions[i]);
            var profile = Profile(plan.Presets[i].Name, size);
            // Outside v7, the hold length comes from RomCaptureDuration for the revision's family,
            // and it must equal both HoldMs and PadHoldMs.
            int expectedHold = legacy && request.Family == RomCaptureFamily.NoiseEffect
                ? 1000 : RomCaptureDuration.HoldMilliseconds(request.Family);
            bool expectedThreshold = !legacy && RomCaptureDuration.EndsWhenSilent(request.Family,
                request.Plan.Presets[0].Name);
            // Every revision must repeat plan preset i exactly, start and end on the profile's
            // roots, and never step further than the allowed gap. With Normal piano roots of 21,
            // 27 and 33, each step is 6 and passes; a step of 7 fails. A silence-ending revision
            // must also use a 300 ms window.
            if (request.Plan.Settings.HoldMs != expectedHold ||
                request.Plan.Settings.PadHoldMs != expectedHold ||
                request.Plan.Settings.EndHeldNoteWhenSilent != expectedThreshold ||
                request.Plan.Settings.KeepFullHoldOnSilenceTimeout != expectedThreshold ||
                (expectedThreshold && request.Plan.Settings.SilenceWindowMs != 300) ||
                request.Plan.Source != plan.Source || request.Plan.Presets[0] != plan.Presets[i] ||
                request.Family != profile.Family || request.Roots[0] != profile.FirstRoot ||
                request.Roots[^1] != profile.LastRoot ||
                request.Roots.Zip(request.Roots.Skip(1)).Any(gap => gap.Second - gap.First > profile.MaximumGapHalfSteps) ||
                request.ExplicitQualityUpgrade != (size != RomLibrarySize.Eco))
                throw new InvalidDataException("Saved queue contains a different ROM or size plan.");
        }
        return queue;
    }

    /// <summary>True when every native capture and lossless reuse is verified.</summary>
    public static bool Complete(string revision, string? batchRoot = null)
    {
        // Verify is not caught here, so a reused source that fails verification throws instead of
        // returning false.
        var request = RomRevisionStore.Read(revision);
        foreach (var reused in request.Reused)
            RomLibraryReuse.Verify(request, reused, batchRoot);
        // The requested notes are the roots not covered by reuse; if none are left, the revision
        // is already complete.
        int[] requested = [.. request.Roots.Except(request.Reused.Select(t => t.Note))];
        if (requested.Length == 0) return true;
        // The current pass is resumable: verify exact receipts by note without restarting.
        return VerifiedNewNotes(revision, request).Length == requested.Length;
    }

    /// <summary>Distinguish a freshly written take from an unaccepted leftover or interrupted receipt.</summary>
    private static int[] VerifiedNewNotes(string revision, RomRefinementRequest request)
    {
        // Receipts live in a "captures" folder beside the revision file. Without session.json
        // there, no note counts as captured.
        string session = Path.Combine(Path.GetDirectoryName(revision)!, "captures");
        if (!File.Exists(Path.Combine(session, "session.json"))) return [];
        // Narrowing the plan to the requested notes before comparing hashes means a session
        // planned for other notes fails the check and throws.
        int[] requested = [.. request.Roots.Except(request.Reused.Select(t => t.Note))];
        // A one-note request must not grant acceptance to unrelated leftover takes from another pass.
        var sourcePlan = request.Plan with
        {
            Settings = request.Plan.Settings with { ExplicitNotes = requested }
        };
        if (CaptureSessionStore.ReadPlan(session).Hash != sourcePlan.Hash)
            throw new InvalidDataException("Saved capture plan changed; archive preserved.");
        var accepted = new List<int>();
        // Missing receipts are skipped. A receipt that fails to read with a listed error counts as
        // not accepted instead of aborting the scan.
        foreach (var take in sourcePlan.Takes())
        {
            if (!File.Exists(Path.Combine(session, "takes", take.Id + ".json"))) continue;
            try
            {
                var receipt = CaptureReceiptReader.ReadVerified(session, take.Id + ".json");
                // A take is accepted only if it is clean (no review flag, not silent, no clipped
                // samples, no missing channel) and RomCaptureDuration accepts its length for the
                // family.
                if (!receipt.Analysis.NeedsReview && !receipt.Analysis.Silent &&
                    receipt.Analysis.ClippedSamples == 0 && !receipt.Analysis.MissingChannel &&
                    RomCaptureDuration.Accepts(request.Family, receipt.Analysis, receipt.Format))
                    accepted.Add(take.Note);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { }
        }
        return accepted.ToArray();
    }

    /// <summary>Estimated remaining wall time, plus planned size.</summary>
    public (long Takes, long ReusedTakes, double Seconds, long WavB) Estimate()
    {
        // Notes already reused or verified count as done; all other roots are fresh work.
        long takes = 0, reused = 0, bytes = 0; double seconds = 0;
        foreach (string revision in Revisions)
        {
            var request = RomRevisionStore.Read(revision);
            var settings = request.Plan.Settings;
            int accepted = request.Reused.Length + VerifiedNewNotes(revision, request).Length;
            int fresh = request.Roots.Length - accepted;
            takes += request.Roots.Length; reused += accepted;
            // Time uses the shortest release, so this is a lower estimate, unlike
            // MaximumSessionHours, which uses the longest.
            seconds += fresh * (double)(settings.PreRollMs + settings.ProgramDelayMs +
                          settings.GapMs + settings.HoldMs + settings.MinReleaseMs) / 1000;
            // Size is measured per fresh take over pre-roll, hold and the longest release. For
            // example, 8,000 ms at 48,000 Hz with a block align of 6 gives 8,000 × 48,000 × 6 /
            // 1,000 = 2,304,000 bytes. Casting fresh to long first keeps the whole product in
            // long.
            bytes += (long)fresh * (settings.PreRollMs + settings.HoldMs + settings.MaxReleaseMs) *
                     settings.Format.SampleRate * settings.Format.BlockAlign / 1000;
        }
        // Returns the total number of takes, how many of them are already done, and the remaining
        // seconds and WAV bytes.
        return (takes, reused, seconds, bytes);
    }
}
