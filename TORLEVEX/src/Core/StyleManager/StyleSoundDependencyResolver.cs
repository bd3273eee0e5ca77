using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORLEVEX.Core.StyleManager;

/// <summary>
/// Типизиран запис за зависимост на STY стил към звуков семпъл / мулти-семпъл (.KMP / .PCG).
/// Позволява прозрачно моделиране на неизвестни ресурси.
/// </summary>
public sealed record StyleSoundReference(
    string SourceStyFileName,
    string StyleName,
    int SlotIndex,
    long? ByteOffset,
    string? SoundIdentifier,
    string? BankIdentifier,
    bool IsDrumKit,
    DependencyEvidenceStatus Evidence,
    string? UnresolvedReason)
{
    /// <summary>
    /// True, когато статусът е Verified и има зададен идентификатор на звука.
    /// </summary>
    public bool IsResolved => Evidence == DependencyEvidenceStatus.Verified && !string.IsNullOrWhiteSpace(SoundIdentifier);

    public override string ToString()
    {
        if (!IsResolved)
        {
            // A reference with no reason falls back to a generic "unknown structure" text.
            return $"{StyleName} -> [UNRESOLVED: {UnresolvedReason ?? "Неизвестна структура"}] ({Evidence})";
        }

        // A null BankIdentifier is shown as ROM.
        return $"{StyleName} -> {SoundIdentifier} ({BankIdentifier ?? "ROM"}) [VERIFIED @ 0x{ByteOffset:X}]";
    }
}

/// <summary>
/// Резултат от свързване на информацията от STY секция -> PCG -> KMP.
/// </summary>
public sealed record StyleSoundResolutionResult(
    StyleTransferItem StyleItem,
    IReadOnlyList<StyleSoundReference> References,
    bool HasResolvedDependencies,
    IReadOnlyList<string> UnresolvedReasons);

/// <summary>
/// Пайплайн за изваждане на звукови зависимости от STY банки.
/// </summary>
public static class StyleSoundDependencyResolver
{
    /// <summary>
    /// Основна причина за UNRESOLVED: неизвестни/липсващи битови отмествания за Program/DK индекс в STY Performance/STS.
    /// </summary>
    public const string ReasonUnknownOffsets = "Битовите отмествания за Program/DK индекс в STY Performance/STS са UNRESOLVED (STY_OBSERVED_STRUCTURE_SPEC #23).";

    /// <summary>
    /// Причина за невъзможност за разрешаване на конкретен .KMP мулти-семпъл чрез .PCG програмен сет.
    /// </summary>
    public const string ReasonUnparsedPcgPointers = "Свързването на PCG програми към конкретни .KMP мултисемпли е UNRESOLVED (необходим е пълен PCG parser).";

    public const string ReasonMissingStyFile = "Файлът на банката .STY не е открит на диска в папката STYLE/.";
    public const string ReasonMissingSoundFolder = "В контейнера на изходния SET липсва папка SOUND или няма .PCG звукови банки.";

    /// <summary>
    /// Проверява файловата система за даден стил (.STY файла и SOUND/ папката).
    /// Връща резултат с наличните UNRESOLVED референции.
    /// </summary>
    public static StyleSoundResolutionResult ResolveStyleDependencies(StyleTransferItem item, string? setFolderPath)
    {
        // Only the item is required, because a null, blank or absent set folder is reported as a
        // missing STY file.
        ArgumentNullException.ThrowIfNull(item);

        var refs = new List<StyleSoundReference>();
        var reasons = new List<string>();

        // 1. Намираме съответния .STY файл
        string? styPath = null;
        if (!string.IsNullOrWhiteSpace(setFolderPath) && Directory.Exists(setFolderPath))
        {
            // The bank key names the file directly, so a key of A1 is looked up as STYLE/A1.STY.
            string p = Path.Combine(setFolderPath, "STYLE", item.BankKey + ".STY");
            if (File.Exists(p))
            {
                styPath = p;
            }
        }

        // 2. Проверяваме наличността на SOUND папка и .PCG семпли на диска
        bool hasSoundFolder = false;
        if (!string.IsNullOrWhiteSpace(setFolderPath) && Directory.Exists(setFolderPath))
        {
            string sp = Path.Combine(setFolderPath, "SOUND");
            // Existence is checked first because EnumerateFiles throws on a missing folder. A
            // SOUND folder without any .PCG file counts as missing.
            hasSoundFolder = Directory.Exists(sp) && Directory.EnumerateFiles(sp, "*.PCG", TORLEVEX.Core.Fs.Ci).Any();
        }

        // 3. Създаваме референца-резултат
        if (styPath is not null && File.Exists(styPath))
        {
            // A missing SOUND folder takes precedence over the unknown-offsets reason, and each
            // call yields one reference.
            if (!hasSoundFolder)
            {
                var unresolvedNoSound = new StyleSoundReference(
                    SourceStyFileName: Path.GetFileName(styPath),
                    StyleName: item.StyleName,
                    SlotIndex: item.SlotIndex,
                    ByteOffset: null,
                    SoundIdentifier: null,
                    BankIdentifier: null,
                    IsDrumKit: false,
                    Evidence: DependencyEvidenceStatus.Unknown,
                    UnresolvedReason: ReasonMissingSoundFolder);

                refs.Add(unresolvedNoSound);
                reasons.Add($"{item.PositionLabel}: {ReasonMissingSoundFolder}");
            }
            else
            {
                // Наличен е STY + SOUND папка, но битовете са неизвестни -> UNRESOLVED
                try
                {
                    var unresolved = new StyleSoundReference(
                        SourceStyFileName: Path.GetFileName(styPath),
                        StyleName: item.StyleName,
                        SlotIndex: item.SlotIndex,
                        ByteOffset: null,
                        SoundIdentifier: null,
                        BankIdentifier: null,
                        IsDrumKit: false,
                        Evidence: DependencyEvidenceStatus.Unknown,
                        UnresolvedReason: ReasonUnknownOffsets);

                    refs.Add(unresolved);
                    // Unlike the other reasons, this one also carries the style name after the
                    // position label.
                    reasons.Add($"{item.PositionLabel} ({item.StyleName}): {ReasonUnknownOffsets}");
                }
                catch (Exception ex)
                {
                    var err = new StyleSoundReference(
                        Path.GetFileName(styPath), item.StyleName, item.SlotIndex, null, null, null, false,
                        DependencyEvidenceStatus.Unknown, $"Грешка при четене на STY: {ex.Message}");
                    refs.Add(err);
                    reasons.Add($"{item.PositionLabel}: Грешка при четене: {ex.Message}");
                }
            }
        }
        else
        {
            // No file was found, so this records the expected file name rather than a file on
            // disk.
            var missingSty = new StyleSoundReference(
                SourceStyFileName: item.BankKey + ".STY",
                StyleName: item.StyleName,
                SlotIndex: item.SlotIndex,
                ByteOffset: null,
                SoundIdentifier: null,
                BankIdentifier: null,
                IsDrumKit: false,
                Evidence: DependencyEvidenceStatus.Unknown,
                UnresolvedReason: ReasonMissingStyFile);

            refs.Add(missingSty);
            reasons.Add($"{item.PositionLabel}: {ReasonMissingStyFile}");
        }

        // Every branch above builds Unknown evidence, so this is always false for now. Deriving it
        // from refs keeps it correct once verified references are added.
        bool anyResolved = refs.Any(r => r.IsResolved);

        // References and UnresolvedReasons each hold exactly one entry per call.
        return new StyleSoundResolutionResult(
            StyleItem: item,
            References: refs,
            HasResolvedDependencies: anyResolved,
            UnresolvedReasons: reasons);
    }

    /// <summary>
    /// Създава референция със статус Verified.
    /// </summary>
    public static StyleSoundReference CreateVerifiedReference(
        string sourceStyFileName,
        string styleName,
        int slotIndex,
        long byteOffset,
        string soundIdentifier,
        string? bankIdentifier = null,
        bool isDrumKit = false)
    {
        // Rejecting blank names and identifiers guarantees that every reference built here
        // satisfies IsResolved. The slot index and byte offset are not checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceStyFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(styleName);
        ArgumentException.ThrowIfNullOrWhiteSpace(soundIdentifier);

        return new StyleSoundReference(
            sourceStyFileName,
            styleName,
            slotIndex,
            byteOffset,
            soundIdentifier,
            bankIdentifier,
            isDrumKit,
            DependencyEvidenceStatus.Verified,
            null);
    }
}
