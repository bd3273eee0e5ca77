namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// A multisample descriptor from the KMP multisample section. A multisample owns
/// a name, a MIDI key-map, an ID, a small parameter block, and a contiguous run
/// of key zones starting at <see cref="FirstZone"/>.
/// </summary>
public sealed record KmpMultisample(
    int Ordinal,
    int Offset,
    string Name,
    int FirstZone,
    int ZoneCount,
    byte[] MultisampleId,
    byte[] KeyMap,
    byte[] Params,
    byte LeadByte,
    byte Flags = 0,
    byte[]? Raw = null)
{
    /// <summary>Multisample ID, hex-encoded.</summary>
    public string IdHex => Convert.ToHexString(MultisampleId);

    /// <summary>True when bit 0 of <see cref="Flags"/> is set.</summary>
    public bool IsStereo => (Flags & 0x01) != 0;
}
