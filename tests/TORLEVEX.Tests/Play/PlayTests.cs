/*
 * Plays and edits the styles that PlaySets builds on disk: StylePlayer to a MIDI port and to the
 * PC, StyleProperties, level and sound writes through StyleWriteService and MixWrite, MIDI export,
 * WAV render, SampleSynth and a GM fallback from a DLS bank. The MIDI output logs each message it
 * sends as hex bytes to the file named by WINMM_MIDI_OUT_FILE, which the first test reads back.
 * Writes are refused without a licence, and the tests reach the written result only through the
 * licensed commit paths.
 */
using System.Runtime.InteropServices;
using NAudio.Midi;
using TORLEVEX.App.Audio;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.FactoryRom;
using TORLEVEX.Engine;
using TORLEVEX.Engine.Licensing;
using Xunit;

namespace TORLEVEX.Tests.Play;

/// <summary>Playing styles, their properties, level and sound writes, MIDI export, WAV render and
/// the sample synth, on the SETs of <see cref="PlaySets"/>.</summary>
public sealed class PlayTests : IDisposable
{
    private readonly PlaySets _sets = new();

    public void Dispose() => _sets.Dispose();

    /// <summary>
    /// GM program guess for a track's sound, with no sound name to go by.
    /// </summary>
    private static int Gm(int track, int msb, int lsb, int program) => GmGuess.ForSound(track, msb, lsb, program, "");

    /// <summary>
    /// Sets a variable in the C library's environment; it returns 0 on success, and a third
    /// argument of 1 overwrites an existing value.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [Fact]
    public void PlayerPlaysTheSectionsToTheKeyboardAndSwitchesAndStops()
    {
        // The winmm stand-in reads the file it logs to when the MIDI port opens.
        var log = Path.Combine(_sets.Root, "midi.txt");
        // Must run before the MIDI port opens, because the log file is read at that point.
        Assert.Equal(0, SetEnv("WINMM_MIDI_OUT_FILE", log, 1));
        var set = PlaySets.Open(_sets.Pa4x);
        var midi = PlayerService.MidiDevices().Single();

        using var player = StylePlayer.OpenActive(set, PlaySets.Style(set, "Pop Ballad"), -1, midi.Id, keyboardHasSet: true);

        Assert.Equal((PlaySets.Tempo, true), (player.Tempo, player.TempoFromStyle));
        Assert.Equal("Studio Ctrl", player.KeyboardPreset);
        Assert.Equal([("Var 1", true), ("Var 2", true)], player.Elements().Select(e => (e.Name, e.HasNotes)));
        Assert.Equal("Meter 4/4  ·  Length (bars) 1", player.MeterText(0));
        Assert.All(player.Tracks(0), t => Assert.Equal("keyboard", t.Plays));
        // At 300 BPM a 1536-tick bar (four quarters of 384 ticks) lasts 0.8 s, so the queued
        // switch arrives well inside the five-second wait.
        player.Tempo = 300;
        Assert.Null(player.StartActive());
        Assert.True(player.IsPlaying);
        Thread.Sleep(300);
        // Select only queues the section; CurrentElement changes when the player reaches it.
        player.Select(1);
        Assert.Equal(1, player.QueuedElement);
        Assert.True(SpinWait.SpinUntil(() => player.CurrentElement == 1, 5000));
        Thread.Sleep(400);
        player.Stop();
        Assert.False(player.IsPlaying);

        // Each log line is one MIDI message written as space-separated hex bytes.
        var messages = File.ReadAllLines(log).Select(l => l.Split(' ').Select(b => Convert.ToInt32(b, 16)).ToArray()).ToList();
        // The Pa4X studio preset puts track 0 on channel 9 (index 8) and track 2 on channel 11 (index 10).
        Assert.Contains([0xC8, 0, 0], messages);
        Assert.Contains([0xCA, 0, 0], messages);
        // Bank select LSB 64 on that channel, the LSB of the user sound at 121/64/0.
        Assert.Contains([0xBA, 32, 64], messages);
        // Note-ons with velocity above zero on channel index 8; note-ons with zero velocity are
        // note-offs.
        var drums = messages.Where(m => m[0] == 0x98 && m[2] > 0).Select(m => m[1]).Distinct();
        Assert.Equal([PlaySets.DrumKey], drums);
        var bass = messages.Where(m => m[0] == 0x9A && m[2] > 0).Select(m => m[1]).Distinct().ToList();
        Assert.Equal(2, bass.Count);
        // Only the interval is checked: the second bass key lies BassKeyB - BassKeyA semitones
        // above the first.
        Assert.Equal(bass[0] + PlaySets.BassKeyB - PlaySets.BassKeyA, bass[1]);
        // No note-on goes out on any channel other than the drum and bass ones.
        Assert.DoesNotContain(messages, m => (m[0] & 0xF0) == 0x90 && (m[0] & 0x0F) is not (8 or 10));
        // Stopping sends all notes off.
        Assert.Equal([0xBF, 120, 0], messages[^1]);
    }

    [Fact]
    public void DeviceListLeavesTheDefaultToTheCaller()
        => Assert.DoesNotContain(PlayerService.Devices(), d => d.Id < 0);

    [Fact]
    public void PcOutputWithoutAudioDeviceReportsItsError()
    {
        var set = PlaySets.Open(_sets.Pa4x);
        using var player = StylePlayer.OpenActive(set, PlaySets.Style(set, "Pop Ballad"), -1, null, keyboardHasSet: true);

        // No MIDI port was given, so no keyboard preset applies.
        Assert.Null(player.KeyboardPreset);
        var bass = player.Tracks(0).Single(t => t.Track == 2);
        Assert.Equal(("121,64,0", false, false), (bass.SoundAddress, bass.Silent, bass.Approximate));
        Assert.True(player.Tracks(0).Single(t => t.Track == 0).Silent);
        // Only off Windows is StartActive expected to return an error and leave the player
        // stopped.
        if (!OperatingSystem.IsWindows())
        {
            Assert.NotNull(player.StartActive());
            Assert.False(player.IsPlaying);
        }
    }

    [Fact]
    public void PropertiesShowSectionsTracksAndMeter()
    {
        var set = PlaySets.Open(_sets.Pa4x);

        var props = StyleProperties.Load(set, PlaySets.Style(set, "Pop Ballad"));

        Assert.Equal((PlaySets.Tempo, "USER01.STY"), (props.Tempo, props.Bank));
        Assert.Equal(["Var 1", "Var 2"], props.Groups().Single(g => g.Key == "Variation").Items.Select(e => e.Name));
        Assert.Equal([0], props.ChordVariations(0));
        // Tracks of section 1 in its default variation; track 2 resolves its user sound to the
        // name Sine Bass from the SET's own program bank.
        var tracks = props.Tracks(1, props.DefaultVariation(1));
        Assert.Equal(8, tracks.Count);
        Assert.Equal(("Bass", "Bass", "User", "Sine Bass", true), (tracks[2].Name, tracks[2].Type, tracks[2].Bank, tracks[2].SoundName, tracks[2].Played));
        Assert.Equal(("Drum", true), (tracks[0].Type, tracks[0].Played));
        // Track 3 has no pattern in the style data, so it is listed but not played.
        Assert.False(tracks[3].Played);
        Assert.Equal(new StylePropsMeter("4/4", 1, true), props.Meter(0, 0));
    }

    [Fact]
    public void Pa5xStyleOpensAndRendersItsSections()
    {
        var set = PlaySets.Open(_sets.Pa5x);

        using var player = StylePlayer.OpenActive(set, PlaySets.Style(set, "Pop Ballad"), -1, null, keyboardHasSet: true);

        Assert.Equal(PlaySets.Tempo, player.Tempo);
        Assert.Contains(player.Elements(), e => e.HasNotes);
        var first = player.Elements().First(e => e.HasNotes).Index;
        Assert.Contains(player.Tracks(first), t => t.SoundAddress == "121,64,0");
        // Recognized as PA5X, the SET's style goes to the keyboard through the studio preset.
        using var keyboard = StylePlayer.OpenActive(set, PlaySets.Style(set, "Pop Ballad"), -1, PlayerService.MidiDevices().Single().Id, true);
        Assert.Equal("Studio Ctrl", keyboard.KeyboardPreset);
    }

    [Fact]
    public void EncryptedStyleIsRefused()
    {
        var set = PlaySets.Open(_sets.Pa4x);
        var locked = PlaySets.Style(set, "Locked");

        var e = Assert.Throws<StylePlayException>(() => StylePlayer.OpenActive(set, locked, -1, null, true));
        Assert.Contains("protected", e.Message);
        Assert.Throws<StylePlayException>(() => StyleProperties.Load(set, locked));
    }

    [Fact]
    public void WrittenLevelReadsBackAndTheWriteNeedsALicence()
    {
        var set = PlaySets.Open(_sets.Pa4x);
        var style = PlaySets.Style(set, "Pop Ballad");
        // PlaySets stores volume 100 on every track row.
        Assert.Equal(Enumerable.Repeat(100, 8), StyleWriteService.StoredVolumes(set, style));
        var outParent = Directory.CreateDirectory(Path.Combine(_sets.Root, "out")).FullName;
        var volumes = new[] { 100, 100, 64, 100, 100, 100, 100, 90 };
        // Without a licence the service call throws.
        Assert.Throws<LicenceRequiredException>(() => StyleWriteService.WriteLevels(set, style, volumes, outParent));

        // Behind the check: MixWrite's own write, committed by the session's body.
        var written = MixWrite.Apply(set.Root, style.BankRel, style.Slot, true, volumes,
            new OutputOptions(OutputMode.NewFolder, outParent), (session, o) => session.CommitLicensed(o));

        // The write goes to a new folder under out; reopening it must show the new volumes both in
        // the stored rows and in the player.
        Assert.True(written.Success, string.Join("; ", written.Issues));
        var back = PlaySets.Open(written.OutputRoot!);
        Assert.Equal(volumes, StyleWriteService.StoredVolumes(back, PlaySets.Style(back, "Pop Ballad")));
        using var player = StylePlayer.OpenActive(back, PlaySets.Style(back, "Pop Ballad"), -1, null, true);
        // Track 2 of section 0 now plays at the written 64.
        Assert.Equal(64, player.TrackVolume(2, 0));
    }

    [Fact]
    public void TrackSoundChangeIsPlannedForThisStyleOnly()
    {
        var set = PlaySets.Open(_sets.Pa4x);
        var style = PlaySets.Style(set, "Pop Ballad");
        var from = new SoundRef(121, 64, 0);
        var to = new SoundRef(121, 64, 1);

        // Planning needs no licence; only WriteSound is refused.
        var plan = StyleWriteService.PlanSound(set, style, from, to);

        Assert.Empty(plan.Errors);
        Assert.True(plan.CanApply);
        // Every change replaces 121/64/0 with 121/64/1 in this style's slot alone.
        Assert.All(plan.Changes, c => Assert.Equal((to, style.Slot, from), (c.To, c.Slot, c.Place.Sound)));
        // Both sections' track records and the settings row.
        Assert.Equal(3, plan.Changes.Count);
        Assert.Throws<LicenceRequiredException>(() => StyleWriteService.WriteSound(set, plan, _sets.Root));
    }

    [Fact]
    public void MidiExportReadsBackAndNeedsALicence()
    {
        var set = PlaySets.Open(_sets.Pa4x);
        var style = PlaySets.Style(set, "Pop Ballad");
        var (seq, tempo) = StyleFile.Read(set, style);
        var path = Path.Combine(_sets.Root, "pop.mid");

        // The licensed writer is called directly, exporting sections 0 and 1 at the style's tempo.
        var result = MidiFileExport.WriteLicensed(path, seq, [0, 1], tempo!.Value, 0, false, Gm, "Pop Ballad", (_, lsb, p) => GmGuess.DrumKit(lsb, p));

        var mid = new MidiFile(path, false);
        Assert.Equal((1, 9, 384), (mid.FileFormat, mid.Tracks, mid.DeltaTicksPerQuarterNote));
        // 60,000,000 / 96 = 625,000 microseconds per quarter note.
        Assert.Equal(60_000_000 / PlaySets.Tempo, mid.Events[0].OfType<TempoEvent>().Single().MicrosecondsPerQuarterNote);
        var notes = mid.Events.SelectMany(t => t).OfType<NoteOnEvent>().Where(n => n.Velocity > 0).ToList();
        // Two sections of one 1536-tick bar give 3072 ticks; each section plays two drum hits and
        // one bass note, six notes in all.
        Assert.Equal((2, 6, 2 * 1536), (result.Elements, result.Notes, result.Ticks));
        Assert.Equal(6, notes.Count);
        // NAudio numbers channels from 1, so 10 is the GM drum channel.
        Assert.Equal(4, notes.Count(n => n.Channel == 10 && n.NoteNumber == PlaySets.DrumKey));
        Assert.Equal(2, notes.Count(n => n.Channel == 2));

        using var player = StylePlayer.OpenActive(set, style, -1, null, true);
        Assert.Throws<LicenceRequiredException>(() => player.ExportMidi(path + "2", [0]));
        // The player's export path checks the licence and leaves no file.
        Assert.False(File.Exists(path + "2"));
    }

    [Fact]
    public void WavRenderOfAUserSampleIsNotSilent()
    {
        var set = PlaySets.Open(_sets.Pa4x);
        var (seq, _) = StyleFile.Read(set, PlaySets.Style(set, "Pop Ballad"));
        using var resolver = new SoundResolver(set.Root);
        var path = Path.Combine(_sets.Root, "pop.wav");

        // Renders section 0 at 120 BPM with no muted tracks.
        var result = new StyleWavRenderer(resolver).Render(path, seq, [0], 120, 0, false, Gm, new HashSet<int>());

        // Of the three notes, the bass plays the SET's sine sample and the two others are counted
        // as silent.
        Assert.Equal((1, 3, 1, 2), (result.Elements, result.Notes, result.SetSampleNotes, result.Silent));
        Assert.True(WavFile.TryRead(path, out var left, out _, out var rate));
        Assert.Equal(44100, rate);
        Assert.True(left.Max(s => Math.Abs((int)s)) > 20000);
        // A muted bass leaves nothing to hear.
        var (muted, _) = new StyleWavRenderer(resolver).RenderPcm(seq, [0], 120, 0, false, Gm, new HashSet<int> { 2 });
        // Muting track 2 removes the only sounding note, so every sample is zero.
        Assert.All(muted, s => Assert.Equal(0, s));
    }

    [Fact]
    public void SynthPlaysAKnownSampleAtTheKeysPitchAndOverwritesItsBuffer()
    {
        var synth = new SampleSynth { Resolver = new SoundResolver(_sets.Pa4x) };
        // 0.1 s of interleaved stereo at 44.1 kHz (4410 frames, 8820 floats), filled with 0.5 so
        // the test shows Render overwriting the buffer rather than adding to it.
        var buffer = Enumerable.Repeat(0.5f, 2 * 4410).ToArray();
        synth.Render(buffer, 4410);
        Assert.All(buffer, x => Assert.Equal(0f, x));

        synth.SetPart(0, false, 121, 64, 0, 127);
        // Key 72 is an octave above the sample's root key 60.
        synth.NoteOn(0, 72, 127);
        synth.Render(buffer, 4410);
        // Rendered twice; the assertions read the second block.
        synth.Render(buffer, 4410);

        Assert.True(synth.ActiveVoices >= 1);
        Assert.True(buffer.Max(Math.Abs) > 0.05f);
        // 441 Hz an octave up is 882 Hz: about 88 rising zero crossings in 0.1 s.
        int rising = Enumerable.Range(1, 4409).Count(i => buffer[2 * (i - 1)] < 0 && buffer[2 * i] >= 0);
        Assert.InRange(rising, 84, 92);

        synth.NoteOff(0, 72, 0);
        // Ten more blocks, one second in all, give the released voice time to end.
        for (int i = 0; i < 10; i++) synth.Render(buffer, 4410);
        Assert.Equal(0, synth.ActiveVoices);
    }

    [Fact]
    public void GmStandInComesFromTheDlsBank()
    {
        // One melodic instrument (program 48, keys 0..127, wave 0: unity 57, fine tune 30 cents, a
        // loop) and one drum kit (key 36 only, wave 1), as Windows' gm.dls lays them out.
        static byte[] Chunk(string id, params byte[][] parts)
        {
            // A RIFF chunk: four-character id, little-endian body length, body, and a pad byte
            // when the length is odd.
            var body = parts.SelectMany(p => p).ToArray();
            return [.. System.Text.Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(body.Length), .. body, .. new byte[body.Length & 1]];
        }
        static byte[] List(string type, params byte[][] parts) => Chunk("LIST", [.. System.Text.Encoding.ASCII.GetBytes(type), .. parts.SelectMany(p => p)]);
        static byte[] Ints(params int[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        static byte[] Shorts(params short[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
        static byte[] Wsmp(short unity, short fine, int loopStart, int loopLength)
            => Chunk("wsmp", Ints(20), Shorts(unity, fine), Ints(0, 0, 1, 16, 0, loopStart, loopLength));
        static byte[] Instrument(uint bank, int program, short low, short high, int wave)
            => List("ins ", Chunk("insh", Ints(1, (int)bank, program)),
                List("lrgn", List("rgn ", Chunk("rgnh", Shorts(low, high, 0, 127, 0, 0)), Chunk("wlnk", Shorts(0, 0), Ints(1, wave)))));
        static byte[] Wave(short value, params byte[][] extra)
            => List("wave", [.. Chunk("fmt ", Shorts(1, 1), Ints(22050, 44100), Shorts(2, 16)), .. extra.SelectMany(e => e), .. Chunk("data", Shorts(Enumerable.Repeat(value, 1000).ToArray()))]);
        var waves = new[] { Wave(1000, Wsmp(57, 30, 100, 800)), Wave(-2000) };
        var pool = List("wvpl", waves);
        // The ptbl body is its size 8, a count of two cues, and offsets 0 and the first wave's
        // length into the wave pool.
        var dls = Chunk("RIFF", [.. "DLS "u8.ToArray(), .. Chunk("colh", Ints(2)),
            .. List("lins", Instrument(0, 48, 0, 127, 0), Instrument(0x80000000, 0, 36, 36, 1)),
            .. Chunk("ptbl", Ints(8, 2, 0, waves[0].Length)), .. pool]);
        using var resolver = new SoundResolver(_sets.Pa4x, DlsBank.Parse(dls), allowGmFallback: true);

        // The SET has no sound at 121/0/48, so the lookup falls back to the bank's program 48
        // instrument for key 64.
        var strings = Assert.Single(resolver.ResolveAll(false, 121, 0, 48, 64, () => 48));
        Assert.Equal((22050, 100, 800, 1000), (strings.Rate, strings.LoopStart, strings.LoopLength, strings.Pcm[5]));
        // Key 64 is 7 semitones above the unity key 57, plus 30 cents of fine tune: 7.3.
        Assert.Equal(64 - 57 + 0.3, strings.Semitones, 6);
        var kick = Assert.Single(resolver.ResolveAll(true, 120, 0, 0, 36, () => 0));
        Assert.Equal((-2000, 0.0, true), (kick.Pcm[0], kick.Semitones, kick.OneShot));
        // The drum kit has a region for key 36 only, so key 38 finds nothing.
        Assert.Empty(resolver.ResolveAll(true, 120, 0, 0, 38, () => 0));
    }
}
