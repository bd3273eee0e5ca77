/*
 * Wraps another style output and passes every call straight through to it, except that SetTrack
 * first hands the track number and sound to the replace function and forwards what it returns.
 * This lets the caller swap the sound assigned to a track without changing the wrapped output.
 */
namespace TORLEVEX.App.Audio;

public sealed class AssignedStyleOutput : IStyleOutput, IDisposable
{
    private readonly IStyleOutput output;
    private readonly Func<int, TORLEVEX.Core.Format.Style.StyleTrackSound, TORLEVEX.Core.Format.Style.StyleTrackSound> replace;

    public AssignedStyleOutput(IStyleOutput output, Func<int, TORLEVEX.Core.Format.Style.StyleTrackSound, TORLEVEX.Core.Format.Style.StyleTrackSound> replace)
    {
        this.output = output;
        this.replace = replace;
    }

    public string Error => output.Error;
    public string Description => output.Description;

    /// <summary>
    /// Only the sound argument is substituted; the track number and the gm callback go to the
    /// wrapped output unchanged.
    /// </summary>
    public void SetTrack(int track, TORLEVEX.Core.Format.Style.StyleTrackSound sound, Func<int, int, int, int, int> gm) =>
        output.SetTrack(track, replace(track, sound), gm);
    public void NoteOn(int track, int key, int velocity) => output.NoteOn(track, key, velocity);
    public void NoteOff(int track, int key) => output.NoteOff(track, key);
    public void Control(int track, int controller, int value) => output.Control(track, controller, value);
    public void AllOff() => output.AllOff();
    /// <summary>
    /// Disposing this wrapper also disposes the wrapped output, so the wrapped output should not be
    /// used after this call.
    /// </summary>
    public void Dispose() => output.Dispose();
}
