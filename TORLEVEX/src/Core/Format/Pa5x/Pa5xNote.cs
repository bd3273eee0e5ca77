using System.Buffers.Binary;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Format.Pa5x;

/// <summary>One sample layer a voice resolves to: the PCM, the pitch offset in
/// semitones, the gain, and whether it is a drum layer.</summary>
public sealed record Pa5xNoteSource(Pa5xPcm Pcm, double Semitones, double Gain, bool Drum);

/// <summary>Decoded PCM with its rate, loop points and root key. It loops only
/// when the loop points lie inside the sample.</summary>
public sealed record Pa5xPcm(short[] Left, short[] Right, int Rate, int LoopStart, int LoopEnd, int RootKey)
{
    /// <summary>
    /// Start above 0, more than 8 frames of loop, and an end before the last frame of Left.
    /// Example: with 1000 frames, 100..500 loops but 100..105 does not.
    /// </summary>
    public bool Loops => LoopStart > 0 && LoopEnd > LoopStart + 8 && LoopEnd < Left.Length;
}
