/*
 * Sends a Style's eight tracks to a keyboard's sounds over a MIDI output passed in by the caller,
 * mapping each track to the channel the model uses. SetTrack remembers the bank, program and
 * volume last sent for each track, so repeating the same sound sends nothing. AllOff clears that
 * memory, so the next SetTrack sends again. Error gives the MIDI output's error, the reason passed
 * in, or a setup hint when no output was given.
 */
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.App.Audio;

/// <summary>Plays a Style sequence on a Korg keyboard's internal synth over its MIDI input.</summary>
public sealed class KorgMidiStyleOutput : IStyleOutput
{
    public static string NoOutput => Loc.T("Ayarlar → Ses ve MIDI'de klavyenin MIDI çıkışını seçin.");

    private readonly int[] _channel;
    private readonly MidiOut? _midi;
    private readonly string? _why;
    private readonly (int Msb, int Lsb, int Program, int Volume)?[] _sent = new (int, int, int, int)?[8];
    public KorgMidiStyleOutput(MidiOut? shared, string? why = null, string? model = null)
    {
        _midi = shared;
        _why = why;
        _channel = PaStyleMidi.Channels(model);
    }
    /// <summary>
    /// Tracks outside 0..7 are not mapped: the track number itself is used as the channel.
    /// </summary>
    private int Channel(int track) => track is >= 0 and < 8 ? _channel[track] : track;
    public string? Error => _midi != null ? _midi.Error : _why ?? NoOutput;
    public string Description => Loc.T("Korg klavye (MIDI çıkış)");

    public void SetTrack(int track, StyleTrackSound? s, Func<int, int, int, int, int>? gm)
    {
        if (_midi == null || s == null || track is < 0 or > 7) return;
        // A volume outside 0..127 is sent as 100; for example, -1 becomes 100.
        var sound = (s.Msb, s.Lsb, s.Program, s.Volume is >= 0 and <= 127 ? s.Volume : 100);
        if (_sent[track] == sound) return;
        int ch = Channel(track);
        _midi.BankProgram(ch, s.Msb, s.Lsb, s.Program);
        _midi.Control(ch, 7, sound.Item4);
        _sent[track] = sound;
    }
    public void NoteOn(int track, int key, int velocity) => _midi?.NoteOn(Channel(track), key, velocity);
    public void NoteOff(int track, int key) => _midi?.NoteOff(Channel(track), key);
    public void Control(int track, int controller, int value)
    {
        if (_midi == null || track is < 0 or > 7) return;
        int ch = Channel(track);
        if (controller == StyleTrackControl.PitchBend) { _midi.Bend(ch, value); return; }
        if (controller is >= 0 and <= 127) _midi.Control(ch, controller, value);
    }
    public void AllOff()
    {
        // All sound off + all notes off on every style channel.
        foreach (int ch in _channel) { _midi?.Control(ch, 123, 0); _midi?.Control(ch, 120, 0); }
        // Forgetting the sent sounds makes the next SetTrack send bank, program and volume again.
        Array.Clear(_sent);
    }
    /// <summary>
    /// Only silences the channels; the MidiOut passed in is not disposed here.
    /// </summary>
    public void Dispose() => AllOff();
}
