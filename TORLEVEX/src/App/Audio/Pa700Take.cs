namespace TORLEVEX.App.Audio;

/// <summary>One sample take: left and right signed 16-bit buffers, the sample rate and
/// a transposition in semitones.</summary>
public readonly record struct Pa700Take(
    short[] Left, short[] Right, int Rate, int Semitones);
