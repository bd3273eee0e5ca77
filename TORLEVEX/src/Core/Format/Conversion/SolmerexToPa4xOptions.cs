namespace TORLEVEX.Core.Format.Conversion;

/// <summary>Options for <see cref="SolmerexToPa4x.Convert"/>: the PCM size ceiling (default 1.5 GB), whether to copy the source's library alongside (default yes), and whether to read the written library back and check it (default yes).</summary>
/// <param name="MaxPcmBytes">Fail when the source's PCM data exceeds this many bytes (default 1.5 GB).</param>
/// <param name="CopyLibrary">Also copy the source's own library content alongside the new one.</param>
/// <param name="VerifyAfterWrite">Read the written library back and check the expected shape.</param>
public sealed record SolmerexToPa4xOptions(
    long? MaxPcmBytes = 1610612736L,
    bool CopyLibrary = true,
    bool VerifyAfterWrite = true);
