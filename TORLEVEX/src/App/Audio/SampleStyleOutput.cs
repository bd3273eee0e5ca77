/*
 * Passes Style tracks straight to the engine's SampleSynth, with each track number used as the
 * part number.
 */
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.App.Audio;

/// <summary>Plays a Style sequence on our SampleSynth bank.</summary>
public sealed class SampleStyleOutput(AudioEngine engine) : IStyleOutput
{
    public string? Error => engine.Error;
    public string Description => Loc.T("Sample motoru ({0})", engine.DeviceName);
    public void SetTrack(int track, StyleTrackSound? s, Func<int, int, int, int, int>? gm)
    {
        // With no sound, the part keeps whatever it was set to before.
        if (s == null) return;
        bool drum = StyleTrackSound.IsDrumKit(track, s.Msb);
        // The gm callback is wrapped with this track's bank and program, or null when none is
        // given.
        engine.Synth.SetPart(track, drum, s.Msb, s.Lsb, s.Program,
                             s.Volume is >= 0 and <= 127 ? s.Volume : 100, gm == null ? null : () => gm(track, s.Msb, s.Lsb, s.Program));
    }
    public void NoteOn(int track, int key, int velocity) => engine.Synth.NoteOn(track, key, velocity);
    public void NoteOff(int track, int key) => engine.Synth.NoteOff(track, key, 0);
    public void Control(int track, int controller, int value) => engine.Synth.Control(track, controller, value);
    /// <summary>
    /// Only parts 0..7 are silenced, so the keyboard part 15 keeps sounding.
    /// </summary>
    public void AllOff() { for (int t = 0; t < 8; t++) engine.Synth.AllOff(t); }
    public void Dispose() => AllOff();
}
