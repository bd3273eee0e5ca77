namespace TORLEVEX.App.Audio;

/// <summary>
/// One voice, ready for the mixer: a sample already concatenated to a contiguous
/// PCM array (so native reads never cross a buffer boundary), its native rate, its
/// loop points, and everything captured about it.
/// </summary>
/// <param name="Pcm">The sample as one contiguous PCM array.</param>
/// <param name="Rate">The sample's native rate.</param>
/// <param name="Semitones">Fine tuning in semitones.</param>
/// <param name="LoopStart">Where the loop begins.</param>
/// <param name="LoopLength">Zero means the sample does not loop.</param>
/// <param name="Gain">The sample's own gain before the channel levels.</param>
/// <param name="OneShot">True while the voice is driven in one-shot mode.</param>
/// <param name="FromSet">True when <paramref name="Pcm"/> holds a played set segment; false when a factory recording stands in.</param>
/// <param name="Right">A second sample played together on the one voice. Null everywhere else.</param>
/// <param name="CapturedDynamics">The captured dynamics bit.</param>
/// <param name="CapturedReleaseStart">Where the release phase begins; <c>-1</c> when it could not be found.</param>
/// <param name="ReleaseMs">The release time in milliseconds, when there is one.</param>
/// <param name="WrapLoopBoundary">True when the samples are read wrapped at the loop boundary.</param>
/// <param name="LeftGain">Left gain of the pan position.</param>
/// <param name="RightGain">Right gain of the pan position.</param>
/// <param name="Pan">The pan register (0=left, 64=center, 127=right).</param>
/// <param name="ExclusiveGroup">Members of one exclusive group may not sound together. Zero means no group.</param>
/// <param name="EffectSend">The echo send for this voice's track. <c>-1</c> sends nothing.</param>
/// <param name="DrumDecay">The drum's decay setting.</param>
/// <param name="DrumAttack">The drum's attack setting.</param>
/// <param name="SingleTrigger">True when each hit fires with exactly one key-on.</param>
/// <param name="WetOnly">True when the voice sounds only on the effects bus.</param>
/// <param name="DrumRom">True when the sample comes from the drum ROM.</param>
/// <param name="Layer">The sample's layer.</param>
public sealed record VoiceSource(
    short[] Pcm,
    int Rate,
    double Semitones,
    int LoopStart,
    int LoopLength,
    double Gain,
    bool OneShot,
    bool FromSet = false,
    short[] Right = null,
    bool CapturedDynamics = false,
    int CapturedReleaseStart = -1,
    double? ReleaseMs = null,
    bool WrapLoopBoundary = false,
    double LeftGain = 1,
    double RightGain = 1,
    int Pan = 64,
    int ExclusiveGroup = 0,
    int EffectSend = -1,
    int DrumDecay = 0,
    int DrumAttack = 0,
    bool SingleTrigger = false,
    bool WetOnly = false,
    bool DrumRom = false,
    int Layer = 0);
