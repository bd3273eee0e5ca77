using System.Security.Cryptography;
using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Engine;

/// <summary>
/// Represents a parsed audio sample in normalized PCM format.
/// </summary>
public sealed record AudioSampleData(
    string Name,
    uint SampleRate,
    int Channels,
    int BitsPerSample,
    byte[] PcmBytes,
    int LoopStart = 0,
    int LoopEnd = 0,
    bool IsLooped = false
);
