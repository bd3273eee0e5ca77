namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// Raw PCM sidecar header: sample format, rate, frame count, channels,
/// compression flag, header length, loop points and SOLMEREX flag.
/// </summary>
public readonly record struct PcmHeader(
    int Format, int Rate, int Frames, int Channels, bool Compressed,
    int HeaderLength, int LoopStart, int LoopEnd, bool Solmerex);
