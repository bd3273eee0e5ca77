/*
 * Two immutable records describe the key and velocity ranges of each oscillator and the drum-layer
 * mappings. Sample and multisample references are stored as plain numbers.
 */
using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Sound;

public sealed record Pa700OscillatorProfile(
    int Number,
    int HighMultisample,
    int HighBank,
    string HighRamId,
    int LowMultisample,
    int LowBank,
    string LowRamId,
    int VelocitySwitch,
    int VelocityBottom,
    int VelocityTop,
    int KeyBottom,
    int KeyTop);

/// <summary>
/// Only the first six members are required. The rest take the defaults written here when they are
/// left out.
/// </summary>
public sealed record Pa700DrumLayerProfile(
    int Key,
    int Layer,
    int VelocityBottom,
    int VelocityTop,
    int SampleNumber,
    int RecordOffset,
    int DryLevel = 32_768,
    int Attack = 0,
    int Decay = 0,
    int Pan = 64,
    int ExclusiveGroup = 0,
    int EffectSend = 0,
    bool SingleTrigger = false,
    int Ambience = 0,
    int Transpose = 0,
    int TuneCents = 0);
