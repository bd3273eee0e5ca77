using TORLEVEX.Core.Localization;

namespace TORLEVEX.App.Audio;

/// <summary>PC audio: a built-in sample synth on a wave output, plus an optional MIDI input that plays it.</summary>
public sealed class AudioEngine : IDisposable
{
    /// <summary>
    /// Part 15 lies outside the style parts 0..7, so live keys never share a part with the style.
    /// </summary>
    public const int KeyboardPart = 15;
    private WaveOut? _out;
    private MidiIn? _in;
    public string? Error => _out?.Error;
    public string MidiInName => _in?.Name ?? "";
    public string DeviceName { get; private set; } = "";
    public SampleSynth Synth { get; } = new();

    public event Action<int, int, int>? MidiNote;                 // ch, key, vel (vel=0 is note-off)
    public event Action<int, int, int, bool>? MidiNoteEvent;      // ch, key, vel, isRelease
    public event Action<int, int, int>? MidiControl;              // ch, cc, val
    public event Action<int, int>? MidiBend;                      // ch, value

    public void OpenDevice(int device)
    {
        // The old output is closed first. Synth.Render is the new output's callback.
        _out?.Dispose();
        _out = new WaveOut(device, Synth.Render);
        // A negative device means the Windows default. An index missing from the list gives an
        // empty name.
        DeviceName = device >= 0 ? WaveOut.Devices().FirstOrDefault(d => d.Id == device).Name ?? "" : Loc.T("Windows varsayılanı");
        AppLog.Info("audio", $"device {device} '{DeviceName}'" + (Error == null ? "" : " error: " + Error));
    }

    /// <summary>Opens a MIDI input; its keys sound on the keyboard part while <see cref="SoundsKeys"/> is on,
    /// and every note, controller and bend is passed on through the events.</summary>
    public string? OpenMidiIn(int device)
    {
        _in?.Dispose();
        // Cleared before opening, so a failed open leaves no input. The method returns an error
        // text, or null on success or when no device is asked for.
        _in = null;
        if (device < 0) return null;
        var m = new MidiIn(device);
        if (m.Error != null) return m.Error;
        m.NoteEvent += (ch, key, vel, release) =>
        {
            if (SoundsKeys) { if (!release) Synth.NoteOn(KeyboardPart, key, vel); else Synth.NoteOff(KeyboardPart, key, vel); }
            MidiNoteEvent?.Invoke(ch, key, vel, release);
            // This event reports a release as velocity 0.
            MidiNote?.Invoke(ch, key, release ? 0 : vel);
        };
        m.Control += (ch, cc, val) => MidiControl?.Invoke(ch, cc, val);
        m.Bend += (ch, val) => MidiBend?.Invoke(ch, val);
        _in = m;
        return null;
    }

    public bool SoundsKeys { get; set; } = true;

    public void Dispose() { _in?.Dispose(); _out?.Dispose(); _in = null; _out = null; }
}
