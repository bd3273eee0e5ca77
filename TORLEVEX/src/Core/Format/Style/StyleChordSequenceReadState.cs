using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Format.Style;

/// <summary>How much of the versioned settings block (0x500..0x7FF) could be read.</summary>
public enum StyleChordSequenceReadState
{
    /// <summary>Slot selects / whole-file failure did not give settings bytes; the field is not known.</summary>
    SettingsUnavailable,

    /// <summary>Selected slot v008/v009 <c>custom_kbd</c> u8 at settings+0x3F is 0.</summary>
    NotPresent,

    /// <summary>Selected slot v008/v009 <c>custom_kbd</c> u8 at settings+0x3F is non-zero.</summary>
    Available,

    /// <summary>Other layouts not yet implemented / not understood (v007/v010/v011/4000).</summary>
    NotUnderstood
}
