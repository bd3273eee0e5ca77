/*
 * Plays Style tracks on the default MIDI output (device -1) using a fixed track-to-channel table.
 * Tracks 0 and 1 are always drums on channel 9; other tracks switch to channel 9 when SetTrack
 * sees a drum bank. Notes and controls look up that flag, so SetTrack must run first.
 */
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.App.Audio;

/// <summary>Plays a Style sequence on Windows' built-in GM synth.</summary>
public sealed class MidiStyleOutput : IStyleOutput
{
    private static readonly int[] TrackChannel = { 9, 9, 1, 2, 3, 4, 5, 6 };
    private readonly MidiOut _midi = new(-1);
    private readonly bool[] _drum = { true, true, false, false, false, false, false, false };
    public string Error => _midi.Error;
    public string Description => Loc.T("Windows GM (MIDI)");

    /// <summary>
    /// A drum track set earlier goes to channel 9 whatever the table says.
    /// </summary>
    private int Channel(int track) => _drum[track] ? 9 : TrackChannel[track];
    public void SetTrack(int track, StyleTrackSound s, Func<int, int, int, int, int>? gm)
    {
        _drum[track] = track < 2 || (s != null && StyleTrackSound.IsDrumBank(s.Msb));
        int ch = Channel(track);
        // Only track 0 picks the drum kit on channel 9; other drum tracks share that kit.
        if (_drum[track]) { if (track == 0 && s != null) _midi.Program(9, GmGuess.DrumKit(s.Msb, s.Lsb, s.Program)); }
        else if (s != null) _midi.Program(ch, gm?.Invoke(track, s.Msb, s.Lsb, s.Program) ?? s.Program);
        if (s != null && !_drum[track]) _midi.Control(ch, 7, s.Volume is >= 0 and <= 127 ? s.Volume : 100);
        // Track 0 sets channel 9's volume, falling back to 110 when there is no sound or its
        // volume is outside 0..127.
        if (track == 0) _midi.Control(9, 7, s?.Volume is >= 0 and <= 127 ? s.Volume : 110);
    }
    public void NoteOn(int track, int key, int velocity) => _midi.NoteOn(Channel(track), key, velocity);
    public void NoteOff(int track, int key) => _midi.NoteOff(Channel(track), key);
    public void Control(int track, int controller, int value)
    {
        int ch = Channel(track);
        if (controller == StyleTrackControl.PitchBend) { _midi.Bend(ch, value); return; }
        if (controller is >= 0 and <= 127) _midi.Control(ch, controller, value);
    }
    public void AllOff() => _midi.AllOff();
    public void Dispose() => _midi.Dispose();
}
