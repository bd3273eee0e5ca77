namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// A key zone from the KMP key-zone section. A zone binds one primary sample
/// to a contiguous MIDI key range with a root key.
/// </summary>
public sealed record KmpZone(
    int Index,
    int SampleIndex,
    byte LowKey,
    byte HighKey,
    byte RootKey,
    byte[] Raw)
{
    /// <summary>True when the zone references a real primary sample (not the 0xFFFF stub).</summary>
    public bool HasSample => SampleIndex >= 0 && SampleIndex != 0xFFFF;
}
