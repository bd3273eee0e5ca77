namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// A primary-sample descriptor (a numbered PCM waveform) from the KMP primary-sample section.
/// A bank or slot of <c>0xFF</c> means the sample has no PCM data.
/// </summary>
public sealed record KmpPrimarySample(
    int Index,
    string Name,
    byte[] SampleId,
    byte PcmBank,
    byte PcmSlot,
    uint SampleRate,
    byte RootKey,
    byte[] Raw)
{
    /// <summary>Sample ID, hex-encoded.</summary>
    public string IdHex => Convert.ToHexString(SampleId);

    /// <summary>True when the sample is backed by PCM data (neither bank nor slot is 0xFF).</summary>
    public bool HasPcm => PcmBank != 0xFF && PcmSlot != 0xFF;

    /// <summary>The RAM bank file this sample's PCM lives in (<c>RAM{bank + 1}.PCM</c>, two digits at least), or "" when there is no PCM.</summary>
    public string PcmFileName => HasPcm ? $"RAM{PcmBank + 1:D2}.PCM" : "";
}
