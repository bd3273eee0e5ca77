namespace TORLEVEX.Core.Format.Conversion;

/// <summary>
/// What <see cref="ConvertSetDetector.Inspect"/> found in a folder: its kind, whether it can be converted and
/// into what, its content counts and its sample size. A rejected folder has zero counts and the reason in
/// Turkish and English.
/// </summary>
public sealed record ConvertSetInspection(
    DetectedSetKind Kind,
    bool IsSupported,
    string ResolvedRoot,
    string DetectedLabel,
    string TargetLabel,
    int StyleCount,
    int KeyboardSetCount,
    int PadCount,
    int SoundBankCount,
    long PcmBytes,
    int PadEntryBytes,
    string? RejectReasonTr = null,
    string? RejectReasonEn = null)
{
    /// <summary>True for a Pa4X .SET folder (converted towards a Pa5X).</summary>
    public bool IsPa4xSet => Kind == DetectedSetKind.Pa4xSet;

    /// <summary>True for a Pa5X .SOLMEREX folder (converted towards a Pa4X).</summary>
    public bool IsPa5xSolmerex => Kind == DetectedSetKind.Pa5xSolmerex;

    /// <summary>
    /// The sample size the converter of this direction accepts, in MB: the Pa4X → Pa5X converter's ceiling
    /// towards a Pa5X, the Pa4X's 1.5 GB towards a Pa4X; 0 for a folder that cannot be converted.
    /// </summary>
    public int RamLimitMb => !IsSupported ? 0
        : (int)((IsPa4xSet ? new Pa4xToSolmerexOptions().MaxPcmBytes : new SolmerexToPa4xOptions().MaxPcmBytes)
            .GetValueOrDefault() / 1048576);

    /// <summary>True when the samples are bigger than <see cref="RamLimitMb"/>.</summary>
    public bool RamExceeded => IsSupported && PcmBytes > RamLimitMb * 1048576L;
}
