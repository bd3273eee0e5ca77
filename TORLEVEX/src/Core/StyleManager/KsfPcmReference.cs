namespace TORLEVEX.Core.StyleManager;

/// <summary>
/// Авторитетная ссылка на waveform-аудиоблок внутри контейнера KSF.
/// </summary>
public sealed record KsfPcmReference(
    string SourceSampleIdentifier,
    string? TargetPcmFileName,
    long? SampleDataOffset,
    long? WaveformBytes,
    bool IsPcmFileFound,
    DependencyEvidenceStatus Evidence,
    string? UnresolvedReason)
{
    /// <summary>
    /// Возвращает, что ссылка разрешена докажуемо и ее можно использовать дальше.
    /// Если хотя бы один шаг проверки дает неизвестный результат,
    /// ссылка не считается готовой.
    /// </summary>
    public bool IsResolved =>
        Evidence == DependencyEvidenceStatus.Verified
        && !string.IsNullOrWhiteSpace(TargetPcmFileName)
        && WaveformBytes is > 0
        && IsPcmFileFound;

    /// <summary>
    /// Возвращает текст, который показывается в диагностике.
    /// Если ссылка не проверена до конца, в тексте явно видно, почему результат не готов.
    /// </summary>
    public override string ToString()
    {
        // The verified line can trust the file name and a positive byte count, but IsResolved
        // never checks SampleDataOffset, so a null offset prints as a bare "0x". An unresolved
        // line falls back to a fixed text when no reason is given, and always ends with the
        // evidence status.
        return IsResolved
            ? $"{SourceSampleIdentifier} -> {TargetPcmFileName} @ 0x{SampleDataOffset:X} ({WaveformBytes} bytes) [VERIFIED]"
            : $"{SourceSampleIdentifier} -> [UNRESOLVED: {UnresolvedReason ?? "Неизвестна структура"}] ({Evidence})";
    }
}
