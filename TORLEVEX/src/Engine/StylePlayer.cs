using System.Text.RegularExpressions;
using TORLEVEX.App.Audio;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Engine;

/// <summary>One section of a style as the player lists it.</summary>
public sealed record PlayerElement(int Index, string Name, bool HasNotes);

/// <summary>What one track of a section plays: its address ("msb,lsb,prog"), what sounds on the
/// PC (or "keyboard"), and whether that is an approximation or silence.</summary>
public sealed record PlayerTrack(int Track, string SoundAddress, string Plays, bool Approximate, bool Silent);

/// <summary>The output devices the player can use.</summary>
public static class PlayerService
{
    /// <summary>The PC audio outputs; the default output (-1) is left out, the caller offers its own.</summary>
    public static IReadOnlyList<(int Id, string Name)> Devices() => WaveOut.Devices().Where(d => d.Id >= 0).ToList();

    /// <summary>The MIDI outputs a keyboard can be reached on.</summary>
    public static IReadOnlyList<(int Id, string Name)> MidiDevices() => MidiOut.Devices();
}

/// <summary>
/// Plays one style of an opened SET: the style read from its bank, the outputs (this PC's sample
/// synth, a keyboard over MIDI, or both) and the transport over them.
/// </summary>
public sealed class StylePlayer : IDisposable
{
    private readonly StyleSequence _seq;
    private readonly StylePlayerEngine _engine;
    private readonly SoundResolver? _resolver;
    private readonly AudioEngine? _audio;
    private readonly MidiOut? _midi;
    private readonly bool _keyboardPlaysAll;
    private readonly Func<int, int, int, int, int> _gm;
    private readonly string _name;

    private StylePlayer(StyleSequence seq, string name, int tempo, bool tempoFromStyle, IStyleOutput output,
        SoundResolver? resolver, AudioEngine? audio, MidiOut? midi, bool keyboardPlaysAll, string? preset,
        Func<int, int, int, int, int> gm)
    {
        _seq = seq;
        _name = name;
        _resolver = resolver;
        _audio = audio;
        _midi = midi;
        _keyboardPlaysAll = keyboardPlaysAll;
        _gm = gm;
        TempoFromStyle = tempoFromStyle;
        KeyboardPreset = preset;
        _engine = new StylePlayerEngine(output) { Tempo = tempo };
        _engine.Load(seq, gm);
        if (seq.NativeSettings is { } settings)
        {
            if (settings.Tracks.Count == 8) _engine.UseTrackMix(settings.Tracks);
            _engine.UseNtt(settings.Ntt);
        }
    }

    /// <summary>
    /// Reads the style and opens its outputs. Without a MIDI output this PC plays every track.
    /// With one, the keyboard plays every track when it holds this SET; otherwise it plays the
    /// factory sounds and this PC the SET's own sounds.
    /// </summary>
    /// <exception cref="StylePlayException">The style cannot be read.</exception>
    /// <exception cref="LicenceRequiredException">The demo is over.</exception>
    public static StylePlayer Open(OpenedSet set, SetItem style, int device, int? midi, bool keyboardHasSet)
    {
        // Playing styles stops with the demo, as opening sets does.
        LicenceGate.EnsureDemoActive();
        return OpenActive(set, style, device, midi, keyboardHasSet);
    }

    // The opening itself, run right after Open's demo check.
    internal static StylePlayer OpenActive(OpenedSet set, SetItem style, int device, int? midi, bool keyboardHasSet)
    {
        var (seq, tempo) = StyleFile.Read(set, style);
        // The family the program recognizes the SET as: the model detector names none for a SOLMEREX.
        var family = SetRecognizer.Recognize(set).Profile?.FamilyCode ?? "";
        GmSoundNames.ModelFamily = family;
        var describe = SoundUsageReport.Describer(set.Root);
        SoundResolver? resolver = null;
        AudioEngine? audio = null;
        MidiOut? port = null;
        IStyleOutput? pc = null;
        if (midi is null || !keyboardHasSet)
        {
            resolver = new SoundResolver(set.Root, DlsBank.Windows, allowGmFallback: true, soundFont: Sf2Bank.Default)
                { SoundModel = family };
            audio = new AudioEngine();
            audio.Synth.Resolver = resolver;
            audio.OpenDevice(device);
            pc = new SampleStyleOutput(audio);
        }
        IStyleOutput output = pc!;
        if (midi is { } id)
        {
            port = new MidiOut(id);
            var keyboard = new KorgMidiStyleOutput(port, model: family);
            // A keyboard without this SET can play only its factory sounds (LSB below 64).
            output = pc is null ? keyboard : new HybridStyleOutput(pc, keyboard, (_, s) => s.Lsb < 64);
        }
        int Gm(int track, int msb, int lsb, int program)
            => GmGuess.ForSound(track, msb, lsb, program,
                describe(new SoundRef((byte)msb, (byte)lsb, (byte)program)).Name, family,
                resolver?.SetCarries(StyleTrackSound.IsDrumKit(track, msb), msb, lsb, program));
        return new StylePlayer(seq, style.Name, Math.Clamp(tempo ?? TempoFromName(style.Name), 30, 300), tempo is not null,
            output, resolver, audio, port, midi is not null && keyboardHasSet, port is null ? null : PaStyleMidi.Preset(family), Gm);
    }

    /// <summary>A tempo written in the style's name (30 to 300), else 120.</summary>
    private static int TempoFromName(string name)
    {
        foreach (Match m in Regex.Matches(name, @"\d{2,3}"))
            if (int.TryParse(m.Value, out var t) && t is >= 30 and <= 300) return t;
        return 120;
    }

    /// <summary>The tempo in quarter notes a minute.</summary>
    public int Tempo { get => _engine.Tempo; set => _engine.Tempo = Math.Clamp(value, 30, 300); }
    /// <summary>True when the tempo was read from the style, false when it is a guess.</summary>
    public bool TempoFromStyle { get; }
    /// <summary>The MIDI preset the keyboard must select, or null when no keyboard plays.</summary>
    public string? KeyboardPreset { get; }

    /// <summary>The section playing (or to start with).</summary>
    public int CurrentElement => _engine.CurrentElement;
    /// <summary>The section waiting for the next bar line, -1 when none.</summary>
    public int QueuedElement => _engine.QueuedElement;
    /// <summary>True while the style plays.</summary>
    public bool IsPlaying => _engine.IsPlaying;

    /// <summary>The style's sections, each with whether it has notes to play.</summary>
    public IEnumerable<PlayerElement> Elements()
        => Enumerable.Range(0, _seq.Elements.Count)
            .Select(e => new PlayerElement(e, _seq.GetElementName(e), _seq.IsElementPlayable(e)));

    /// <summary>A track's own volume in a section (0..127; 100 when the section has none).</summary>
    public double TrackVolume(int track, int element)
        => element >= 0 && element < _seq.Elements.Count && track >= 0 && track < _seq.Elements[element].Sounds.Count
           && _seq.Elements[element].Sounds[track].Volume is >= 0 and <= 127 and var v ? v : 100;

    /// <summary>Starts playing; null when it plays, else the reason it cannot.</summary>
    public string? Start()
    {
        // A player opened before the demo ended must not play on after it.
        if (LicenceGate.DemoExpired) return LicenceGate.ExpiredMessage;
        return StartActive();
    }

    // The start itself, run right after Start's demo check.
    internal string? StartActive()
    {
        if (_engine.Error is { } error) return error;
        _engine.Start();
        return _engine.IsPlaying ? null : _engine.PlaybackError ?? "The style has no section to play.";
    }

    /// <summary>Stops playing and silences the outputs.</summary>
    public void Stop() => _engine.Stop();
    /// <summary>Picks a section: queued for the next bar line while playing.</summary>
    public void Select(int element) => _engine.Select(element);
    /// <summary>The style's own levels back, nothing muted, master full.</summary>
    public void ResetMix() => _engine.ResetMix();
    /// <summary>The master level (0..127) over every track.</summary>
    public void SetMaster(int value) => _engine.SetMaster(value);
    /// <summary>A track's level (0..127) on the outputs; the SET is not changed.</summary>
    public void SetMixVolume(int track, int value) => _engine.SetMixVolume(track, value);
    /// <summary>Silences or restores a track.</summary>
    public void SetMuted(int track, bool muted) => _engine.SetMuted(track, muted);

    /// <summary>The meter of a section as English text the caller translates ("Meter 4/4  ·  Length
    /// (bars) 2"), or "" when it does not render.</summary>
    public string MeterText(int element)
    {
        var r = Rendered(element);
        return r is not null && StyleProperties.MeterOf(r.Length, r.BarTicks) is { } m
            ? $"Meter {m.Signature}  ·  Length (bars) {m.Bars}" : "";
    }

    /// <summary>What each track of a section plays.</summary>
    public IEnumerable<PlayerTrack> Tracks(int element)
    {
        var r = Rendered(element);
        if (r is null) yield break;
        for (int t = 0; t < r.Sounds.Count && t < 8; t++)
        {
            var s = r.Sounds[t];
            var address = $"{s.Msb},{s.Lsb},{s.Program}";
            if (_resolver is null || (_midi is not null && (_keyboardPlaysAll || s.Lsb < 64)))
            {
                yield return new PlayerTrack(t, address, "keyboard", false, false);
                continue;
            }
            var report = _resolver.Describe(StyleTrackSound.IsDrumKit(t, s.Msb), s.Msb, s.Lsb, s.Program);
            yield return new PlayerTrack(t, address, report.Detail, report.IsWarning && report.Plays, !report.Plays);
        }
    }

    /// <summary>Writes the chosen sections, one after another, as a Type-1 MIDI file (licensed PCs only).</summary>
    public MidiFileExport.Result ExportMidi(string path, IReadOnlyList<int> elements)
        => MidiFileExport.Write(path, _seq, elements, Tempo, _engine.Root, _engine.Minor, _gm, _name);

    private StyleSequence.RenderedElement? Rendered(int element)
    {
        if (element < 0 || element >= _seq.Elements.Count) return null;
        try { return _seq.Render(element, _seq.SelectPlaylist(element, _engine.Minor)); }
        catch (StyleFormatException) { return null; }
    }

    /// <summary>Stops and closes the outputs.</summary>
    public void Dispose()
    {
        _engine.Dispose();
        _audio?.Dispose();
        _midi?.Dispose();
        _resolver?.Dispose();
    }
}
