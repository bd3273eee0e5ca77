using System.Security.Cryptography;
using System.Text.Json;
using TORLEVEX.App;
using TORLEVEX.App.Sampling;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Sampling;
using TORLEVEX.Tests.Foundation;
using Xunit;
using static TORLEVEX.Tests.Sampling.SamplingData;

namespace TORLEVEX.Tests.Sampling;

/// <summary>
/// The Pa700 ROM library: a batch prepared, captured through the recorder stand-in and committed.
/// The library data root is an environment variable, so these tests share one class and run in turn.
/// </summary>
public sealed class RomLibraryTests : IDisposable
{
    readonly TempDir _dir = new();
    readonly string? _previous = Environment.GetEnvironmentVariable("KORG_ROM_LIBRARY_DATA");
    public RomLibraryTests() => Environment.SetEnvironmentVariable("KORG_ROM_LIBRARY_DATA", _dir.Sub("data"));
    public void Dispose() { Environment.SetEnvironmentVariable("KORG_ROM_LIBRARY_DATA", _previous); _dir.Dispose(); }

    /// <summary>A bundled kit with one ROM source whose name puts it in the single-root noise family.</summary>
    string Kit(string name = "Key Off Noise")
    {
        string kit = _dir.Sub("kit");
        Directory.CreateDirectory(Path.Combine(kit, "Batch01"));
        File.WriteAllText(Path.Combine(kit, "Batch01", "batch.json"), """{"Banks":[{"BankSha256":"BANK"}]}""");
        var plan = Plan(new FactoryPreset("pa700-rom-multisample-000", name, "ROM", 121, 64, 0, PresetKind.Melodic, 1) { SelectorVelocity = 127 });
        plan = plan with { Settings = plan.Settings with { Velocities = [127] } };
        new CaptureSessionStore(Path.Combine(kit, "requests", "Batch01"), plan).Dispose();
        return kit;
    }

    /// <summary>Prepares the Eco queue and records its one revision through the recorder stand-in.</summary>
    async Task<(string Kit, string Revision, RomCaptureController Controller)> Recorded(bool stopWhenRecording = false, string name = "Key Off Noise")
    {
        string kit = Kit(name);
        var queue = RomBatchQueue.Prepare(kit, "Batch01", RomLibrarySize.Eco);
        string revision = Assert.Single(queue.Revisions);
        var controller = new RomCaptureController();
        string? levelCheck = null;
        await controller.RunAsync(Recorder(), kit, "Batch01", true, null, _ => { }, archive => levelCheck = archive);
        Assert.NotNull(levelCheck);
        // A stop asked for the moment the recording takes the input is seen by the recorder at its start.
        await controller.RunRefinementAsync(Recorder(), kit, "Batch01", revision, levelCheck, owns => { if (owns && stopWhenRecording) controller.Stop(); }, _ => { });
        return (kit, revision, controller);
    }

    static RecordedRomDocument Document(string revision)
    {
        string captures = Path.Combine(Path.GetDirectoryName(revision)!, "captures");
        var receipt = Directory.GetFiles(Path.Combine(captures, "takes"), "*.json").Select(f => CaptureReceiptReader.ReadVerified(captures, Path.GetFileName(f))).Single();
        return new RecordedRomDocument(1, "Pa700", "Standard",
            [new RecordedRomSource(0, "Key Off Noise", true, [], [new RecordedRomTake(receipt.Take.Note, captures, receipt.Take.Id + ".json", receipt.Sha256)])]);
    }

    [Fact]
    public async Task BatchIsRecordedThroughTheRecorderAndCommittedAsTheActiveLibrary()
    {
        var (kit, revision, _) = await Recorded();
        var request = RomRevisionStore.Read(revision);
        Assert.Equal(RomCaptureFamily.NoiseEffect, request.Family);
        Assert.Equal([60], request.Roots);
        Assert.True(RomBatchQueue.Complete(revision));
        var estimate = RomBatchQueue.Read(kit, "Batch01", RomLibrarySize.Eco).Estimate();
        Assert.Equal((1L, 1L, 0d), (estimate.Takes, estimate.ReusedTakes, estimate.Seconds));

        RomLibraryUpgrade.Commit(Document(revision), [0], RomLibrarySize.Eco, expectedPreviousHash: null!);
        var take = Assert.Single(RecordedRomCatalog.OpenInstalled()!.Find(0)!.Takes);
        Assert.Equal(60, take.Note);
        // A second commit against a stale previous hash is refused.
        Assert.Throws<IOException>(() => RomLibraryUpgrade.Commit(Document(revision), [0], RomLibrarySize.Eco, expectedPreviousHash: null!));

        // The factory audit reads the installed library and never overwrites its report.
        string report = _dir.Sub("audit.json");
        FactoryQualityAudit.Write(report);
        using (var audit = JsonDocument.Parse(File.ReadAllText(report)))
            Assert.False(audit.RootElement.GetProperty("LegalAuditAllowed").GetBoolean());
        Assert.Throws<IOException>(() => FactoryQualityAudit.Write(report));
    }

    [Fact]
    public async Task StopFileEndsTheRecordingBeforeAnyTake()
    {
        var (_, revision, controller) = await Recorded(stopWhenRecording: true);
        Assert.True(controller.StopRequested);
        Assert.False(RomBatchQueue.Complete(revision));
    }

    [Fact]
    public async Task ChangedReusedLibraryTakeIsRefused()
    {
        var (kit, revision, _) = await Recorded();
        RomLibraryUpgrade.Commit(Document(revision), [0], RomLibrarySize.Eco, null!);
        var library = RomLibraryReuse.Open(RomLibraryReuse.SnapshotInstalled(kit))!;
        var request = RomLibraryReuse.Find(library, RomRevisionStore.Read(revision));
        var reused = Assert.Single(request.Reused);
        Assert.Equal(library.Hash, reused.LibraryManifestSha256);
        RomLibraryReuse.Verify(request, reused, Path.Combine(kit, "Batch01"));

        // One sample of the recording changes: its hash no longer matches the receipt.
        string captures = Path.Combine(Path.GetDirectoryName(revision)!, "captures");
        string wav = Directory.GetFiles(Path.Combine(captures, "takes"), "*.wav").Single();
        var bytes = File.ReadAllBytes(wav); bytes[^2] ^= 0x40; File.WriteAllBytes(wav, bytes);
        Assert.Throws<InvalidDataException>(() => RomLibraryReuse.Verify(request, reused, null));
        Assert.False(RomBatchQueue.Complete(revision));
    }

    [Fact]
    public async Task SilentSourceEndsWithTheSilentExitCode()
    {
        string kit = Kit();
        string revision = RomBatchQueue.Prepare(kit, "Batch01", RomLibrarySize.Eco).Revisions[0];
        Environment.SetEnvironmentVariable("LOOPBACK_SILENT", "1");
        try
        {
            var error = await Assert.ThrowsAnyAsync<IOException>(() =>
                new RomCaptureController().RunRefinementAsync(Recorder(), kit, "Batch01", revision, "level-check", _ => { }, _ => { }));
            Assert.Equal("ROM source was silent.", error.Message);
        }
        finally { Environment.SetEnvironmentVariable("LOOPBACK_SILENT", null); }
        Assert.False(RomBatchQueue.Complete(revision));
    }

    [Fact]
    public void HashGatesRefuseDataThatDoesNotMatch()
    {
        // A factory bank with one item: slot 0 of kind 1, named "Grand".
        string bank = _dir.Sub("SOUND.PCG");
        File.WriteAllBytes(bank, SetBuilder.Bank(KorfIndexFormat.Fixed24, 0, ("Grand", 1, 0)));
        string fileHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(bank)));
        string itemHash = Convert.ToHexString(SHA256.HashData(KorfDocument.Load(bank).Items[0].Decode()));
        var definition = new FactoryDefinition("Sound", "Piano", "Grand", "SOUND.PCG", fileHash, itemHash, 0, 1, 121, 0, 0);
        FactoryDefinitions.Verify(definition, bank);
        // Bytes that differ from the indexed export are refused, and so is another item in the slot.
        Assert.Throws<InvalidDataException>(() => FactoryDefinitions.Verify(definition with { FileSha256 = new string('0', 64) }, bank));
        Assert.Throws<InvalidDataException>(() => FactoryDefinitions.Verify(definition with { DecodedSha256 = new string('0', 64) }, bank));
        // With no recorded library installed the audit refuses to run.
        Assert.Throws<InvalidDataException>(() => FactoryQualityAudit.Write(_dir.Sub("audit.json")));
    }

    [Fact]
    public void DenserSizesArePlannedAsQualityUpgrades()
    {
        // Eco keeps the family ceiling; Normal spaces piano roots 6 apart, beyond that ceiling.
        string kit = Kit("Grand Piano");
        var eco = RomRevisionStore.Read(RomBatchQueue.Prepare(kit, "Batch01", RomLibrarySize.Eco).Revisions[0]);
        var normal = RomRevisionStore.Read(RomBatchQueue.Prepare(kit, "Batch01", RomLibrarySize.Normal).Revisions[0]);
        Assert.Equal((false, 9), (eco.ExplicitQualityUpgrade, eco.Roots.Length));
        Assert.Equal((true, 16), (normal.ExplicitQualityUpgrade, normal.Roots.Length));
    }

    [Fact]
    public async Task SustainLoopIsProposedOnlyForASteadyHeldTone()
    {
        var (_, revision, _) = await Recorded(name: "Strings");
        string captures = Path.Combine(Path.GetDirectoryName(revision)!, "captures");
        // Middle C: each 20 ms level window spans several periods of the test tone, so its level holds steady.
        var receipt = Directory.GetFiles(Path.Combine(captures, "takes"), "*.json").Select(f => CaptureReceiptReader.ReadVerified(captures, Path.GetFileName(f))).Single(r => r.Take.Note == 60);
        var take = new RecordedRomTake(receipt.Take.Note, captures, receipt.Take.Id + ".json", receipt.Sha256);
        var proposal = RomSustainPreparation.Analyze(new RecordedRomSource(0, "Strings", false, [], [take]), take);
        Assert.InRange(proposal.Loop!.RelativeError, 0, 0.02);
        // The held segment starts 5 ms before the first signal; the loop ends 100 ms before note-off.
        Assert.Equal(receipt.Analysis.NoteOffFrame - (receipt.Analysis.FirstSignal - 240) - 4800, proposal.Loop.End);

        // A tone fading by half over the held span drifts past the 0.75 dB gate.
        const int rate = 48000;
        var left = new float[rate * 3]; var right = new float[left.Length];
        for (int i = 0; i < left.Length; i++) right[i] = 0.8f * (left[i] = (float)(0.4 * Math.Pow(0.5, i / (double)left.Length) * Math.Sin(2 * Math.PI * 261.6 * i / rate)));
        Assert.Null(RomSourceAnalysis.FindLoop(new RomProbeSignal(60, 127, rate, left, right, 0, left.Length, 0.0001)));
    }

    [Fact]
    public async Task ChangedActiveManifestIsRefused()
    {
        var (_, revision, _) = await Recorded();
        RomLibraryUpgrade.Commit(Document(revision), [0], RomLibrarySize.Eco, null!);
        var selection = RomLibraryUpgrade.ReadSelection();
        File.AppendAllText(selection.Manifest, " ");
        Assert.Equal("Active ROM library changed.", Assert.Throws<InvalidDataException>(RomLibraryUpgrade.ReadSelection).Message);
    }
}
