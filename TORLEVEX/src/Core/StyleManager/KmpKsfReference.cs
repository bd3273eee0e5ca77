namespace TORLEVEX.Core.StyleManager;

/// <summary>
/// Ссылка из многосэмпловой раскладки KMP на машинное имя KSF.
/// </summary>
public sealed record KmpKsfReference(
    string SourceKmpFileName,
    string? MultisampleName,
    int? ZoneIndex,
    string? KeyRange,
    string? SampleIdentifier,
    string? TargetKsfFileName,
    long? ByteOffset,
    bool IsResourceFound,
    DependencyEvidenceStatus Evidence,
    string? UnresolvedReason)
{
    /// <summary>
    /// Возвращает, что ссылка доказуемо найдена, имеет целевое имя,
    /// а файл подтвержден на диске. Если оценка неизвестна, метод вернет false.
    /// </summary>
    public bool IsResolved =>
        Evidence == DependencyEvidenceStatus.Verified
        && !string.IsNullOrWhiteSpace(TargetKsfFileName)
        && IsResourceFound;

    /// <summary>
    /// Возвращает строку диагностики: для разрешенной ссылки — зону, диапазон клавиш,
    /// целевое имя и смещение, иначе — причину неразрешенности.
    /// </summary>
    public override string ToString()
    {
        // In the verified line, a missing zone index prints as 1 and a missing key range as
        // "Full". A null ByteOffset prints as a bare "0x" because IsResolved does not check it. A
        // null MultisampleName leaves an empty name.
        return IsResolved
            ? $"{SourceKmpFileName} / {MultisampleName} (Zone {ZoneIndex ?? 1}: {KeyRange ?? "Full"}) -> {TargetKsfFileName} [VERIFIED @ 0x{ByteOffset:X}]"
            : $"{SourceKmpFileName} / {MultisampleName} -> [UNRESOLVED: {UnresolvedReason ?? "Неизвестна структура"}] ({Evidence})";
    }
}
