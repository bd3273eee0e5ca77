using TORLEVEX.Core.Sampling;
using System.IO;

namespace TORLEVEX.App.Sampling;

/// <summary>
/// Resumes a saved capture session only when the requested recording settings, apart from
/// planning values and the MIDI device, match it.
/// </summary>
public static class CaptureSessionResume
{
    public static CapturePlan Resolve(CapturePlan saved, CapturePlan requested)
    {
        saved.Validate();
        requested.Validate();
        // Planning values are stripped from both plans, and the saved MIDI device is copied in, so
        // a port change alone never fails the match.
        var neutral = requested.WithoutPlanning() with { MidiDevice = saved.MidiDevice };
        // On a match the saved plan is returned, not the requested one.
        return saved.WithoutPlanning().Hash == neutral.Hash
            ? saved
            : throw new InvalidDataException(
                "Recording settings differ from this session. Open the session to restore its original settings; your selected MIDI port can be changed after a connection test.");
    }

    public static string CalibrationKey(CapturePlan plan, MidiDevice midi) =>
        SamplerJson.Hash(
            (plan.Source, plan.Settings, plan.AudioDevice, midi.Name, midi.Id)
        );
}
