/*
 * Immutable records for a drum capture request: a ROM id, slot and key selector, sources saved
 * earlier and reused, and the ids still missing.
 */
using TORLEVEX.Core.Sampling;
using WaveFormat = NAudio.Wave.WaveFormat;

namespace TORLEVEX.App.Sampling;

public sealed record DrumSelector(int RomId, int Slot, int Key);

/// <summary>
/// SessionGainDb defaults to 0 dB when omitted.
/// </summary>
public sealed record DrumSavedSource(
    int Id,
    string Receipt,
    string Wav,
    string Sha256,
    bool HasDetectedSignal,
    long Bytes,
    double SessionGainDb = 0
);

public sealed record DrumCaptureRequest(
    int Version,
    string Model,
    DrumCaptureComponent Component,
    string SelectorHash,
    string MidiName,
    string AudioIdentity,
    int MidiChannel,
    DrumSavedSource[] Reused,
    int[] Missing
);
