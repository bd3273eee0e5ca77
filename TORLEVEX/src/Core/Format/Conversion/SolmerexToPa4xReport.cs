using System.Collections.Generic;

namespace TORLEVEX.Core.Format.Conversion;

/// <summary>Counters and warnings for one <see cref="SolmerexToPa4x.Convert"/> run.</summary>
/// <param name="SourcePath">Path read.</param>
/// <param name="OutputPath">Path written.</param>
/// <param name="StylesExported">Styles exported.</param>
/// <param name="SoundBanksCopied">Sound banks copied across.</param>
/// <param name="PcmFilesCopied">PCM files copied across.</param>
/// <param name="PcmBytes">Total PCM bytes copied across.</param>
/// <param name="KmpCopied">Whether the source's KMP data was carried across.</param>
/// <param name="NativePa5xLibraryDetected">True when the source itself is a native PA5X library.</param>
/// <param name="Warnings">Non-fatal issues.</param>
public sealed record SolmerexToPa4xReport(
    string SourcePath,
    string OutputPath,
    int StylesExported,
    int SoundBanksCopied,
    int PcmFilesCopied,
    long PcmBytes,
    bool KmpCopied,
    bool NativePa5xLibraryDetected,
    IReadOnlyList<string> Warnings);
