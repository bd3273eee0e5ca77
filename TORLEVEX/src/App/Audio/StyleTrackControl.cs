namespace TORLEVEX.App.Audio;

/// <summary>
/// The controller numbers a style's control events carry: 0..127 are MIDI controllers, and the
/// numbers above them stand for the other channel messages (see StyleSequence's control events).
/// </summary>
public static class StyleTrackControl
{
    /// <summary>Pitch bend; the value is the 14-bit bend (centre 8192).</summary>
    public const int PitchBend = 128;
    /// <summary>Program change; the value is the program.</summary>
    public const int ProgramChange = 129;

    /// <summary>
    /// Whether a style's controller is played to the outputs. Bank select (0, 32) and the channel
    /// mode messages (120..127) stay out, so a pattern cannot change the sound's bank or reset the
    /// channel; pitch bend is played.
    /// </summary>
    public static bool Plays(int controller)
        => controller == PitchBend || controller is >= 1 and < 120 and not 32;
}
