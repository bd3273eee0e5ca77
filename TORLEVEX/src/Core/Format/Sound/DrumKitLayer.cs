namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// One 20-byte drum-kit layer record: the key it belongs to (or -1 past the
/// 128 keys), its position in the table, the RAM flag, the big-endian sample
/// index, the 8-byte drum-sample Id and the 8 raw bytes before it.
/// </summary>
public sealed record DrumKitLayer(
    int Key,
    int LayerIndex,
    bool IsRam,
    ushort SampleIndex,
    byte[] DrumSampleId,
    byte[] Raw)
{
    /// <summary>
    /// Gives 16 uppercase hex characters of the Id in file byte order.
    /// </summary>
    public string IdHex => Convert.ToHexString(DrumSampleId);
}
