namespace TORLEVEX.Core.StyleManager;

/// <summary>
/// Represents an explicit structural link from a .PCG Sound region to a physical .KMP multisample container file on disk.
/// Supports MULTI sounds by tracking slot index, oscillator index, and explicit unresolved reasons.
/// </summary>
public sealed record SoundMultisampleReference(
    string SourcePcgFileName,
    string SoundIdentifier,
    int? SlotIndex,
    int? OscillatorIndex,
    string? MultisampleIdentifier,
    string? TargetKmpFileName,
    long? ByteOffset,
    bool IsResourceFound,
    DependencyEvidenceStatus Evidence,
    string? UnresolvedReason)
{
    /// <summary>
    /// Verified evidence alone is not enough. A non-blank identifier and a found resource are also
    /// required.
    /// </summary>
    public bool IsResolved => Evidence == DependencyEvidenceStatus.Verified &&
                              !string.IsNullOrWhiteSpace(MultisampleIdentifier) &&
                              IsResourceFound;

    public override string ToString()
    {
        if (!IsResolved)
        {
            return $"{SourcePcgFileName} / {SoundIdentifier} -> [UNRESOLVED: {UnresolvedReason ?? "Неизвестна структура"}] ({Evidence})";
        }
        // A null oscillator index is shown as 1. ByteOffset is printed in hex, e.g. 4096 appears
        // as 0x1000.
        return $"{SourcePcgFileName} / {SoundIdentifier} (Osc {OscillatorIndex ?? 1}) -> {MultisampleIdentifier} ({TargetKmpFileName}) [VERIFIED @ 0x{ByteOffset:X}]";
    }
}
