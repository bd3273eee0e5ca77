using System;

namespace TORLEVEX.Core.Playback;

/// <summary>
/// The sample an oscillator plays from: left and right channels, how fast the sample is (its rate)
/// and the note that rate belongs to (its root note), where the loop starts and how long it is, and
/// how loud "full scale" is, which differs between a 16-bit and a 24-bit sample.
/// </summary>
public sealed record OscillatorWave
{
    /// <summary>The left channel's samples. A mono sample uses only this one.</summary>
    public ReadOnlyMemory<float> Left { get; init; }

    /// <summary>The right channel's samples.</summary>
    public ReadOnlyMemory<float> Right { get; init; }

    /// <summary>How fast the sample was recorded, in hertz.</summary>
    public int Rate { get; init; }

    /// <summary>The note number the sample was recorded at.</summary>
    public int Root { get; init; }

    /// <summary>Where the loop starts, in frames; negative if the sample does not loop.</summary>
    public int LoopStart { get; init; }

    /// <summary>How long the loop is, in frames; zero if the sample does not loop.</summary>
    public int LoopLength { get; init; }

    /// <summary>How loud "full scale" is for this sample.</summary>
    public int ReferenceLevelWord { get; init; }
    /// <summary>
    /// The defaults mean no loop (start -1, length 0) and a full scale of 32767, the largest 16-bit
    /// signed value. A 24-bit sample has to pass its own level.
    /// </summary>
    public OscillatorWave(
        ReadOnlyMemory<float> Left,
        ReadOnlyMemory<float> Right,
        int Rate,
        int Root,
        int LoopStart = -1,
        int LoopLength = 0,
        int ReferenceLevelWord = 32767)
    {
        // Values are stored as given, with no range checks.
        this.Left = Left;
        this.Right = Right;
        this.Rate = Rate;
        this.Root = Root;
        this.LoopStart = LoopStart;
        this.LoopLength = LoopLength;
        this.ReferenceLevelWord = ReferenceLevelWord;
    }

    /// <summary>
    /// The outputs follow the constructor's parameter order, so a member added there must be added
    /// here in the same position.
    /// </summary>
    public void Deconstruct(out ReadOnlyMemory<float> Left, out ReadOnlyMemory<float> Right, out int Rate,
        out int Root, out int LoopStart, out int LoopLength, out int ReferenceLevelWord)
    {
        Left = this.Left;
        Right = this.Right;
        Rate = this.Rate;
        Root = this.Root;
        LoopStart = this.LoopStart;
        LoopLength = this.LoopLength;
        ReferenceLevelWord = this.ReferenceLevelWord;
    }

}
