namespace TORLEVEX.Core.Format.Style;

/// <summary>
/// The sound settings of one style element track: volume, bank select and program, stored as
/// consecutive bytes starting at <see cref="Offset"/>.
/// </summary>
public sealed record ElementSoundRecord(
    int Element,
    int Track,
    int Offset,
    byte Volume,
    byte Msb,
    byte Lsb,
    byte Program,
    bool Playable)
{
    /// <summary>Offset of the bank select MSB byte.</summary>
    public int MsbOffset => Offset + 1;

    /// <summary>Offset of the bank select LSB byte.</summary>
    public int LsbOffset => Offset + 2;

    /// <summary>Offset of the program byte.</summary>
    public int ProgramOffset => Offset + 3;
}
