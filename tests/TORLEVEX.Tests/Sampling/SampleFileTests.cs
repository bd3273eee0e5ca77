/*
 * Tests the jobs that take already recorded audio and turn it into other forms: staging a drum
 * candidate from a master session, loading a Pa800 bank folder, scanning a set for played sounds
 * into a harvest plan, saving Pa700 notes and slicing a WAV into numbered files. Each test builds
 * its own input in a temporary folder, using small synthetic tones or hand-written bytes, and then
 * checks the written output or the lookups against it. No state is shared between tests.
 */
using System.Text.Json;
using TORLEVEX.App.Audio;
using TORLEVEX.App.Sampling;
using TORLEVEX.Core.FactoryRom;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Sampling;
using TORLEVEX.Tests.Foundation;
using Xunit;
using static TORLEVEX.Tests.Sampling.SamplingData;

namespace TORLEVEX.Tests.Sampling;

/// <summary>The jobs that work on recorded files: drum staging, recorded banks, harvest plans, notes and slices.</summary>
public sealed class SampleFileTests
{
    [Fact]
    public void DrumCandidateIsStagedFromACompleteMasterSession()
    {
        using var dir = new TempDir();
        // Thirteen drum presets, programs 0 to 12 under MSB 120, each take a slot of 128 notes in
        // a flat source index.
        var plan = Plan() with
        {
            Source = Plan().Source with { CatalogVersion = "drum-rom-dry-v1" },
            Presets = [.. Enumerable.Range(0, 13).Select(p => new FactoryPreset($"drum-{p}", $"Drums {p}", "Drum", 120, 0, p, PresetKind.Drum, 1))],
            AudioDevice = "loopback;inputs=1/2",
        };
        plan = plan with { Settings = plan.Settings with { Velocities = [127] } };
        string archive = dir.Path, masters = Path.Combine(archive, "masters");
        using (var store = new CaptureSessionStore(masters, plan))
            foreach (var take in plan.Takes().Where(t => t.Preset.Program * 128 + t.Note < 1658))
            {
                string work = store.NewWorkPath();
                AudioAnalysis analysis;
                using (var writer = new PcmWaveWriter(work, plan.Settings.Format, -60))
                {
                    // Each committed take holds just four samples; the test needs the files and
                    // receipts to exist, not real drum audio.
                    writer.Write([0.25f, 0.2f, 0f, 0f]);
                    analysis = writer.Analysis(0, 1, false);
                }
                // Each take is committed as attempt 1, with the analysis read from the writer
                // before it is disposed.
                store.Commit(take, work, analysis, 1);
            }
        // The request lists every source index from 0 to 1657, the same set the loop committed.
        var request = new DrumCaptureRequest(1, "Pa700", DrumCaptureComponent.Dry, "SELECTOR", "loopback-midi", "loopback", 0, [], [.. Enumerable.Range(0, 1658)]);

        // Staging returns the path of a JSON candidate. The candidate must carry all 1658 sources
        // and start with its gain not approved.
        using (var candidate = JsonDocument.Parse(File.ReadAllText(RomCaptureController.StageDrumCandidate(archive, request))))
        {
            Assert.Equal("drum-rom-dry", candidate.RootElement.GetProperty("Kind").GetString());
            Assert.False(candidate.RootElement.GetProperty("GainApproved").GetBoolean());
            Assert.Equal(1658, candidate.RootElement.GetProperty("Sources").GetArrayLength());
        }
        // A session recorded through other inputs is not staged.
        Assert.Throws<InvalidDataException>(() => RomCaptureController.StageDrumCandidate(archive, request with { AudioIdentity = "other" }));
    }

    [Fact]
    public void Pa800BankPlaysItsRecordingsAndAdoptsUnlistedOnes()
    {
        using var dir = new TempDir();
        var manifest = new RomBankManifest();
        // One melodic sound, 121/0/5, is listed with a single sample at note 60, velocity 115.
        var sound = manifest.GetOrAdd(RomHarvestPlan.Melodic(121, 0, 5));
        sound.Samples.Add(new RomSample(60, 115, RomBankManifest.SamplePath(121, 0, 5, 60, 115), 0.5));
        Directory.CreateDirectory(Path.Combine(dir.Path, "121-000-005"));
        WavFile.Write(Path.Combine(dir.Path, sound.Samples[0].File), Tone(44100, 0.5), 44100, 2);
        manifest.Save(dir.Path);
        // Recorded after the manifest's last save: the bank still finds it.
        WavFile.Write(Path.Combine(dir.Path, RomBankManifest.SamplePath(121, 0, 5, 72, 115)), Tone(44100, 0.5), 44100, 2);

        var bank = Pa800RomBank.TryLoad(dir.Path)!;
        // The count of 2 includes the unlisted note-72 file.
        Assert.Equal(2, bank.SampleCount);
        // Note 62 resolves to the root-60 sample, 2 semitones up, at the file's 44100 Hz rate.
        var voice = Assert.Single(bank.Resolve(false, 121, 0, 5, 62, 100)!);
        // Layers are brought to full level, so the played velocity still shapes the level.
        Assert.Equal((2d, 44100, false), (voice.Semitones, voice.Rate, voice.CapturedDynamics));
        // Note 72 now has its own root, so it plays unshifted.
        Assert.Equal(0d, Assert.Single(bank.Resolve(false, 121, 0, 5, 72, 100)!).Semitones);
        // Program 6 has no sound in the bank, so Resolve returns null.
        Assert.Null(bank.Resolve(false, 121, 0, 6, 60, 100));
    }

    [Fact]
    public void HarvestPlanCountsThePlayedFactorySoundsOfASet()
    {
        using var dir = new TempDir();
        // One performance: four keyboard parts at a steady 32-byte stride, Lower first; the
        // muted-by-volume part is not counted.
        var data = new byte[160];
        (int Msb, int Lsb, int Program, int Volume)[] parts = [(121, 0, 24, 100), (121, 0, 5, 100), (121, 64, 3, 100), (121, 0, 7, 0)];
        for (int k = 0; k < 4; k++)
        {
            // The parts start at offsets 8, 40, 72 and 104. The four bytes before each are filled
            // with 0, 127, 0, 127. The MSB goes at o, the LSB at o+1, the program at o+3 and the
            // volume at o+4, so the last part ends at byte 108, inside the 160 bytes.
            int o = 8 + 32 * k;
            (data[o - 4], data[o - 3], data[o - 2], data[o - 1]) = (0, 127, 0, 127);
            (data[o], data[o + 1], data[o + 3], data[o + 4]) = ((byte)parts[k].Msb, (byte)parts[k].Lsb, (byte)parts[k].Program, (byte)parts[k].Volume);
        }
        string set = Path.Combine(dir.Path, "TEST.SET");
        Directory.CreateDirectory(Path.Combine(set, "PERFORM"));
        File.WriteAllBytes(Path.Combine(set, "PERFORM", "BANK01.PRF"), SetBuilder.Bank(KorfIndexFormat.Fixed24, 0, ("Live", 1, 0, 1u << 24, data)));

        var uses = RomUsageScan.Scan([set]);
        // Only the MSB 121 / LSB 0 parts with nonzero volume count. The LSB 64 part is a user
        // sound, and program 7 is muted.
        Assert.Equal([(121, 0, 5), (121, 0, 24)], uses.Keys.Order());
        var plan = RomHarvestPlan.FromUsage(uses);
        plan.Save(dir.Sub("plan.json"));
        // Names are checked after a save and load round trip, so they must survive serialization.
        var loaded = RomHarvestPlan.Load(dir.Sub("plan.json"));
        Assert.Equal(["E. Piano 2 GM", "Nylon Guitar GM"], loaded.Targets.Select(t => t.Name).Order());
        // Scanning for user sounds keeps only the LSB 64 part.
        Assert.Equal((121, 64, 3), RomHarvestPlan.UserFromUsage(RomUsageScan.Scan([set], userSounds: true)).Targets.Select(t => (t.Msb, t.Lsb, t.Program)).Single());
    }

    [Fact]
    public void Pa700NoteIsSavedTrimmedAndQuietNotesAreNot()
    {
        using var dir = new TempDir();
        var captures = new Pa700Captures(dir.Path);
        short[] recorded = Tone(Pa700Captures.Rate, 0.3, silence: 0.2);
        // The tone is recorded with added silence; Save returns true when the note is kept.
        Assert.True(captures.Save(121, 0, 5, 60, recorded));
        // Asking for note 62 falls back to the saved note 60, 2 semitones away.
        var take = captures.TakeFor(false, 121, 0, 5, 62)!.Value;
        Assert.Equal(2, Math.Abs(take.Semitones));
        // The recorded samples hold two channels, so half their count is the frame count. The
        // saved take must keep at least 0.3 s of tone and be at least 0.1 s shorter than the
        // recording, showing that silence was trimmed.
        Assert.InRange(take.Left.Length, (int)(Pa700Captures.Rate * 0.3), recorded.Length / 2 - Pa700Captures.Rate / 10);

        // A tone at level 0.01 is below the save threshold and is refused, leaving one saved note.
        Assert.False(captures.Save(121, 0, 5, 61, Tone(Pa700Captures.Rate, 0.3, level: 0.01)));
        Assert.Equal(1, captures.Count(121, 0, 5));
        // A clipped recording that reaches the lowest 16-bit value is saved too.
        short[] clipped = Tone(Pa700Captures.Rate, 0.3);
        // One sample is forced to −32768, the lowest 16-bit value.
        clipped[clipped.Length / 2] = short.MinValue;
        Assert.True(captures.Save(121, 0, 5, 64, clipped));
    }

    [Fact]
    public void WavIsSlicedIntoNumberedFilesWithPoints()
    {
        using var dir = new TempDir();
        short[] pcm = Tone(44100, 1);
        var wav = new EditableWav(44100, 2, pcm);
        // Two cut points give three slices: 0–11025, 11025–44100 and 44100 to the end.
        var slices = TimeSliceExport.Slices([11025, 44100], 0, wav.Frames);
        var result = TimeSliceExport.Export(dir.Path, "Loop", wav, slices, writePoints: true, sourceName: "Loop.wav");

        Assert.Equal(Path.Combine(dir.Path, "Loop slices"), result.Folder);
        Assert.Equal(["Loop_01.wav", "Loop_02.wav", "Loop_03.wav"], result.Files);
        Assert.True(File.Exists(Path.Combine(result.Folder, TimeSliceExport.PointsFileName)));
        var second = EditableWavReader.TryRead(Path.Combine(result.Folder, result.Files[1]), out _)!;
        // Samples hold two interleaved channels, so frames 11025–44100 are sample indices
        // 22050–88200.
        Assert.Equal(pcm[(11025 * 2)..(44100 * 2)], second.Samples);
        // A slice past the end of the audio is refused and nothing is written.
        Assert.Throws<ArgumentOutOfRangeException>(() => TimeSliceExport.Export(dir.Path, "Loop", wav, [new SliceRange(0, wav.Frames + 1)], false, "Loop.wav"));
    }
}
