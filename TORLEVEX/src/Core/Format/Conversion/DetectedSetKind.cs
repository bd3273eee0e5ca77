namespace TORLEVEX.Core.Format.Conversion;

/// <summary>
/// Verified Oasys .SET-slot magic bytes versus RAM block leading text.
/// Full slot grammar for sequential (non-indexed) multi-style files remains unmapped; no label is proven
/// for Korg-authored multi-entry .SET files from this alone (see KORF_INDEX_BLOCK_0x1C.md).
/// </summary>
public enum DetectedSetKind
{
    /// <summary>PA4X.SET-style: .SET slot <c>DD DD DD DD</c> + nibble-packed name at offset 4.</summary>
    Pa4xSet,

    /// <summary>PA5X.SOLMEREX-style: .SET slot starts with X\0.</summary>
    Pa5xSolmerex,

    /// <summary>OMS/SET slot <c>01 NN 01 00</c> (LE u16) + UTF-16 name.</summary>
    OlderPaSet,

    /// <summary>Not one of the three known slot/RAM-text patterns.</summary>
    NotAKorgSet,

    /// <summary>
    /// Kept separate from NotAKorgSet, which covers bytes that match none of the three known slot
    /// or RAM-text patterns.
    /// </summary>
    EmptyOrCorrupt
}
