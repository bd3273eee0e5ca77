namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// A drum-sample entry from the KMP drum-sample section. Each entry links two
/// primary samples — the left and right level — read big-endian from the start
/// of <see cref="Raw"/>; use <see cref="PrimaryIndex"/> /
/// <see cref="RightPrimaryIndex"/> to read the linked primaries.
/// </summary>
public sealed record KmpDrumSample(
    int Index,
    string Name,
    byte[] SampleId,
    byte[] Raw)
{
    /// <summary>Sample ID, hex-encoded.</summary>
    public string IdHex => Convert.ToHexString(SampleId);

    /// <summary>Primary-sample index of the left level (<c>Raw</c> bytes 0..1); <c>65535</c> if too short.</summary>
    public int PrimaryIndex => Raw.Length >= 2 ? (Raw[0] << 8) | Raw[1] : 0xFFFF;

    /// <summary>Primary-sample index of the right level (<c>Raw</c> bytes 2..3); <c>65535</c> if too short.</summary>
    public int RightPrimaryIndex => Raw.Length >= 4 ? (Raw[2] << 8) | Raw[3] : 0xFFFF;
}
