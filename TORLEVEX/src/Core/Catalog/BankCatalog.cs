using TORLEVEX.Core.Format.Pa5x;

namespace TORLEVEX.Core.Catalog;

/// <summary>
/// One sample of a PA5 sound bank: its PCM slot plus PA5x header metadata.
/// </summary>
public sealed record SampleInfo(
    int Index,
    string Name,
    string IdHex,
    SampleType Type,
    string PcmFile,
    int Slot,
    long Bytes,
    int Rate,
    int Channels,
    int Frames,
    int LoopStart,
    int LoopEnd,
    int RootKey)
{
    /// <summary>Duration in seconds from the rate and frame count, <c>-1</c> if unknown.</summary>
    public double Seconds => Frames >= 0 && Rate > 0 ? (double)Frames / Rate : -1;

    /// <summary>Bit depth implied by the encoding (16 PCM, 8 when compressed).</summary>
    public int Bits => Type switch
    {
        SampleType.Normal => 16,
        SampleType.Compressed => 8,
        _ => 0,
    };
}

/// <summary>One PA4 percussion sound.</summary>
public sealed record DrumSampleInfo(
    int Index,
    string Name,
    int Category,
    IReadOnlyList<int> Samples,
    int Channels)
{
    /// <summary>True when the constituent samples are linked in stereo.</summary>
    public bool Stereo => Channels >= 2;
}

/// <summary>A sample decoded to 16-bit PCM, with the fidelity caveats.</summary>
public sealed record DecodedSample(
    Pa5xPcm Pcm,
    bool Approximate,
    bool GuessedPredictor);

/// <summary>Result of a drum export: the written files plus the fidelity flags.</summary>
public sealed record DrumExport(
    IReadOnlyList<string> Files,
    bool Approximate,
    bool GuessedPredictor);

/// <summary>One PA3 drum-kit multisample.</summary>
public sealed record MultisampleInfo(
    int Index,
    string Name,
    int Zones,
    int UnlinkedZones,
    long Bytes,
    bool? Stereo,
    IReadOnlyList<int> Samples);
