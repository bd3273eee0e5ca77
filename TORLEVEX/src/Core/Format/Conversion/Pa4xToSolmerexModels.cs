/*
 * Data records for a Pa4X-to-SOLMEREX conversion: options with a PCM byte cap, copy and verify
 * flags and an optional verify callback; a report of counts, bytes and warnings; and an
 * IOException subtype that wraps an inner exception.
 */
using TORLEVEX.Core.Format.Pa5x;

namespace TORLEVEX.Core.Format.Conversion;

public sealed record Pa4xToSolmerexOptions(long? MaxPcmBytes = 4_294_967_296, bool CopyLibrary = true, bool VerifyAfterWrite = true)
{
    /// <summary>Optional extra verification callback.</summary>
    public Action<string, Pa5xTree>? ExtraVerify { get; init; }
}

public sealed record Pa4xToSolmerexReport(string SourcePath, string OutputPath, int StylesConverted,
    int KeyboardSetsConverted, int PadsConverted, int SoundBanksCopied, int PcmFilesCopied, long PcmBytes,
    bool KmpCopied, IReadOnlyList<string> Warnings);

public sealed class FinishedSolmerexNotMovedException(string message, Exception inner) : IOException(message, inner);
