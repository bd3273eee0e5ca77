using TORLEVEX.Core.Format;

namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// Base-Sound-Bank / Expansion-style PCG: exactly 50 INDX tiles; <see cref="SoundBankLayout"/> comes from
/// loading/validating the shown sound id, not from version alone.
/// </summary>
public enum SoundBankLayout
{
    /// <summary>Not PCG (unknown file type).</summary>
    None,

    /// <summary>v8/v9 PAxxX+ user bank: 50 tiles every observed file is fully populated.</summary>
    Pa800,

    /// <summary>v10 M50/Kronos-style Expansion Bank: 50 tiles, no empty tile in any observed file.</summary>
    Extended,

    /// <summary>Not classifiable from the bytes (no loaded factory bank / unknown file).</summary>
    Unknown
}
