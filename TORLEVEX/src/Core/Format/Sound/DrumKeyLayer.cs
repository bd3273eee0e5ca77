namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// One drum-keymap layer: whether it is a RAM layer, its drum-sample Id, the
/// top-of-range velocity at which it plays, and its sample index, bank, pan
/// (64 is centre) and ROM ordinal.
/// </summary>
public sealed record DrumKeyLayer(bool IsRam, byte[] DrumSampleId, int TopVelocity,
    int SampleIndex = -1, int Bank = 0, int Pan = 64, int RomOrdinal = -1);
