/*
 * Runs capture sessions in process, with one loopback keyboard acting as both the played
 * instrument and the recorded input, and checks the store, the files it writes and the keyboard's
 * call log. Capture builds a session store and runs a scheduler over it. The store is handed back
 * only when the run succeeds, and the test must then dispose it. The tests cover verified takes
 * and resume, mapping and export, a probing program job, a retried silent take and a clipping
 * pause. They share no state beyond each test's temporary folder.
 */
using System.Text.Json;
using TORLEVEX.Core.Sampling;
using TORLEVEX.Stubs;
using Xunit;
using static TORLEVEX.Tests.Sampling.SamplingData;

namespace TORLEVEX.Tests.Sampling;

/// <summary>Capture runs in real time and fails a take when its audio queue overruns, so it runs
/// alone rather than beside the other tests on a busy machine.</summary>
[CollectionDefinition(nameof(CaptureTests), DisableParallelization = true)]
public sealed class CaptureCollection;

/// <summary>In-process capture through the loopback keyboard, and the library built from it.</summary>
[Collection(nameof(CaptureTests))]
public sealed class CaptureTests
{
    /// <summary>
    /// The same keyboard fills both of the scheduler's device arguments. If Run throws, the store
    /// is disposed before rethrowing, so the caller never holds an open store from a failed run.
    /// </summary>
    static async Task<CaptureSessionStore> Capture(string root, CapturePlan plan, LoopbackKeyboard keyboard, CaptureScheduler? scheduler = null, CancellationToken cancel = default)
    {
        var store = new CaptureSessionStore(root, plan);
        try { await (scheduler ?? new CaptureScheduler()).Run(store, keyboard, keyboard, null, null, cancel); }
        catch { store.Dispose(); throw; }
        return store;
    }

    [Fact]
    public async Task TwoPresetSessionKeepsVerifiedTakesAndResumesWithoutReplaying()
    {
        using var dir = new TempDir();
        var plan = Plan(Preset("piano-a", 0), Preset("piano-b", 1, "Bright"));
        using var keyboard = new LoopbackKeyboard();
        using (var store = await Capture(dir.Path, plan, keyboard))
        {
            // Each preset here yields one take, so two presets give two receipts; Verified returns
            // null for a take with no verified receipt, which the non-null assertions would
            // reject.
            var receipts = plan.Takes().Select(store.Verified).ToArray();
            Assert.Equal(2, receipts.Length);
            Assert.All(receipts, r => Assert.False(r!.Analysis.NeedsReview));
            // The quieter channel's peak must fall between 0.1 and 0.5, so neither channel is near
            // silence or full scale.
            Assert.All(receipts, r => Assert.InRange(Math.Min(r!.Analysis.PeakLeft, r.Analysis.PeakRight), 0.1, 0.5));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(dir.Path, "takes"), "*.json").Length);
        }
        // The call log records the selection of the second preset's program 1.
        Assert.Contains("Select 121/0/1", keyboard.Calls);
        Assert.Equal(2, keyboard.Calls.Count(c => c == "NoteOn 60 100"));

        // A second run over the same folder keeps the verified takes and plays nothing.
        using (await Capture(dir.Path, plan, keyboard)) { }
        // The count is still the two NoteOns from the first run, so resume played no take again.
        Assert.Equal(2, keyboard.Calls.Count(c => c.StartsWith("NoteOn")));
    }

    [Fact]
    public async Task MappedLibraryIsExportedWithMappingAndSfz()
    {
        using var dir = new TempDir();
        var plan = Plan(Preset("piano-a", 0));
        // Two explicit notes become the two roots; the expected regions split the 48–72 range at
        // 60/61, so 48 covers 48–60 and 72 covers 61–72.
        plan = plan with { Settings = plan.Settings with { LowNote = 48, HighNote = 72, ExplicitNotes = [48, 72] } };
        using var keyboard = new LoopbackKeyboard();
        using var store = await Capture(dir.Sub("session"), plan, keyboard);
        var library = MappingBuilder.Build(store);
        string export = dir.Sub("export");
        SamplePackageExporter.Export(store, library, export, pcm16: true, CancellationToken.None);

        var mapping = JsonSerializer.Deserialize<SampleLibrary>(File.ReadAllText(Path.Combine(export, "mapping.json")), SamplerJson.Options)!;
        Assert.Equal([(48, 48, 60), (72, 61, 72)], mapping.Regions.Select(r => (r.Root, r.LowKey, r.HighKey)).Order());
        // Each region's recorded hash must equal the checksum of the file actually written to the
        // export folder.
        Assert.All(mapping.Regions, r => Assert.Equal(r.Sha256, CaptureSessionStore.Checksum(Path.Combine(export, r.File))));
        string sfz = File.ReadAllText(Assert.Single(Directory.GetFiles(export, "*.sfz")));
        var upper = mapping.Regions.Single(r => r.Root == 72);
        Assert.Contains($"<region> sample={upper.File} pitch_keycenter=72 lokey=61 hikey=72 lovel=1 hivel=127", sfz);
        // The exported library plays back shifted from its root, with the captured level standing for velocity.
        Assert.True(new TORLEVEX.App.Sampling.CapturedLibrary(export, mapping).TryResolve(false, 121, 0, 0, 50, 100, out var voice));
        Assert.Equal((2d, true), (voice!.Semitones, voice.CapturedDynamics));
        // An export never overwrites an existing folder.
        Assert.Throws<IOException>(() => SamplePackageExporter.Export(store, library, export, true, CancellationToken.None));
    }

    [Fact]
    public async Task ProgramZoneJobProbesEachSoundThenRecordsItsMasters()
    {
        using var dir = new TempDir();
        var request = Plan(Preset("piano-a", 0));
        // The request is expanded into a definition-driven plan from the factory capture profiles
        // before the job runs.
        var plan = DefinitionCapturePlanner.Build(request, TORLEVEX.App.Sampling.FactoryCaptureProfiles.Load(request));
        using var keyboard = new LoopbackKeyboard();
        using var master = new CaptureSessionStore(dir.Path, plan);
        CapturePlan? changed = null;
        // The last callback stores the plan the job reports, which shows that the job changed the
        // effective plan after probing.
        await ProgramCaptureJob.Run(master, new CaptureScheduler(), keyboard, keyboard, null, (_, _) => { }, p => changed = p, CancellationToken.None);

        Assert.True(master.HasDecision("piano-a"));
        Assert.NotNull(changed);
        Assert.All(master.EffectivePlan.Takes(), t => Assert.NotNull(master.Verified(t)));
        // The probe recordings are removed once the sound's masters are all verified.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir.Path, "program-checks-v2"), "*.wav", SearchOption.AllDirectories));
        // Probes play the zone's three velocities; the masters follow the saved decision.
        Assert.Equal([32, 79, 127], keyboard.Calls.Where(c => c.StartsWith("NoteOn")).Take(3).Select(c => int.Parse(c.Split(' ')[2])).Order());
    }

    [Fact]
    public async Task SilentTakeIsRecordedAgain()
    {
        using var dir = new TempDir();
        var plan = Plan(Preset("piano-a", 0));
        // Only the first note is muted, so attempt 1 is silent and attempt 2 becomes the verified
        // take.
        using var keyboard = new LoopbackKeyboard { MuteNextNotes = 1 };
        using var store = await Capture(dir.Path, plan, keyboard);
        var receipt = store.Verified(plan.Takes().Single())!;
        Assert.Equal(2, receipt.Attempt);
        Assert.False(receipt.Analysis.Silent);
        Assert.Equal(2, keyboard.Calls.Count(c => c == "NoteOn 60 100"));
    }

    [Fact]
    public async Task ClippingTakePausesTheQueue()
    {
        using var dir = new TempDir();
        var plan = Plan(Preset("piano-a", 0), Preset("piano-b", 1));
        // With no retries, the clipped take is kept instead of being recorded again.
        plan = plan with { Settings = plan.Settings with { Retries = 0 } };
        // A gain of 4 drives the loopback input into clipping.
        using var keyboard = new LoopbackKeyboard { InputGain = 4 };
        var scheduler = new CaptureScheduler();
        using var cancel = new CancellationTokenSource();
        using var store = new CaptureSessionStore(dir.Path, plan);
        var run = scheduler.Run(store, keyboard, keyboard, null, null, cancel.Token);
        // The test polls every 50 ms for up to 300 rounds, about 15 seconds, and stops once the
        // scheduler pauses.
        for (int i = 0; i < 300 && !scheduler.IsPaused; i++) await Task.Delay(50);

        Assert.True(scheduler.IsClippingPause);
        Assert.True(store.Verified(plan.Takes().First())!.Analysis.ClippedSamples > 0);
        // While paused, the second preset is not played.
        Assert.DoesNotContain("Select 121/0/1", keyboard.Calls);
        // The paused run ends only on cancellation, and awaiting it must then throw
        // OperationCanceledException or a subclass.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }
}
