/*
 * Abstracts a per-track note output: callers assign each track a sound, then send note, controller
 * and all-off events, while Error reports a failure.
 */
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.App.Audio;

public interface IStyleOutput : IDisposable
{
    string? Error { get; }
    string Description { get; }

    void SetTrack(int track, StyleTrackSound sound,
        Func<int, int, int, int, int> gmProgram);

    void NoteOn(int track, int key, int velocity);

    void NoteOff(int track, int key);

    void Control(int track, int controller, int value);

    void AllOff();
}
