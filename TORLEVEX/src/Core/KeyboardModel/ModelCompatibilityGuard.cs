/*
 * Decides whether data from a loaded keyboard profile may be used with a target profile for a
 * given kind of operation, and returns a result record. The record carries a status, a user-facing
 * message, a proceed flag, the operation kind and optional evidence text. Validate upper-cases
 * both family codes and tests a chain of rule blocks keyed on the source family. The first branch
 * that matches returns. Only a Compatible result lets the caller proceed; Unsupported and Unknown
 * both block. Any pair no rule covers ends as Unknown.
 */
namespace TORLEVEX.Core.KeyboardModel;

/// <summary>
/// Unknown blocks just like Unsupported, but its message only says compatibility is unconfirmed,
/// and it gives no reason or evidence.
/// </summary>
public enum ModelCompatibilityStatus
{
    Compatible,
    Unsupported,
    Unknown
}

/// <summary>
/// Validate checks the operation kind only on a few paths: a "PA3X" or "PA3XLE" source going to a
/// newer target, and a "PA4X" source going to "PA5X". Everywhere else the result is the same for
/// every kind.
/// </summary>
public enum ModelOperationKind
{
    ModelSelection,
    ExplicitReinterpretation,
    DirectLoad,
    TransferOrMerge,
    ArchiveSave,
    FormatConversion,
    DocumentedImportConversion
}

/// <summary>
/// CanProceed is fixed by the factory used: true from CreateCompatible, false from
/// CreateUnsupported and CreateUnknown. As a record, two results with equal fields compare equal.
/// </summary>
public sealed record ModelCompatibilityResult(
    ModelCompatibilityStatus Status,
    string Message,
    bool CanProceed,
    ModelOperationKind OperationKind = ModelOperationKind.ModelSelection,
    string? EvidenceReference = null)
{
    /// <summary>
    /// The message is stored as given, so the caller writes the whole user-facing text.
    /// </summary>
    public static ModelCompatibilityResult CreateCompatible(string message, ModelOperationKind operation = ModelOperationKind.ModelSelection, string? evidence = null) =>
        new(ModelCompatibilityStatus.Compatible, message, true, operation, evidence);

    /// <summary>
    /// Validate passes display names, not family codes, as sourceCode and targetCode, so those
    /// names appear in brackets in the message, followed by the reason after a blank line.
    /// </summary>
    public static ModelCompatibilityResult CreateUnsupported(string sourceCode, string targetCode, string reason, ModelOperationKind operation = ModelOperationKind.ModelSelection, string? evidence = null) =>
        new(ModelCompatibilityStatus.Unsupported,
            $"Сегашният зареден SET е за [{sourceCode}]. Не можете да изберете несъвместим модел [{targetCode}].\n\nПричина: {reason}",
            false,
            operation,
            evidence);

    /// <summary>
    /// No evidence parameter is offered, so EvidenceReference stays null on every Unknown result.
    /// </summary>
    public static ModelCompatibilityResult CreateUnknown(string sourceCode, string targetCode, ModelOperationKind operation = ModelOperationKind.ModelSelection) =>
        new(ModelCompatibilityStatus.Unknown,
            $"Съвместимостта не е потвърдена между [{sourceCode}] и [{targetCode}].",
            false,
            operation);
}

public static class ModelCompatibilityGuard
{
    /// <summary>
    /// Each source-family block ends with its own return, so a source handled by one block never
    /// reaches a later block. The order of the blocks decides which rule applies.
    /// </summary>
    public static ModelCompatibilityResult Validate(
        KeyboardModelProfile? sourceProfile,
        KeyboardModelProfile targetProfile,
        string? targetRamOption = null,
        ModelOperationKind operationKind = ModelOperationKind.ModelSelection)
    {
        // A missing target throws, but a missing source is valid and means nothing is loaded.
        ArgumentNullException.ThrowIfNull(targetProfile);

        // With nothing loaded there is nothing to conflict with, so any target is allowed for any
        // operation kind.
        if (sourceProfile is null)
        {
            return ModelCompatibilityResult.CreateCompatible("Няма зареден изходен модел; изборът е разрешен.", operationKind, null);
        }

        // The == comparisons below are ordinal and case-sensitive. Upper-casing here lets "pa3x"
        // or "Pa3X" match the literal "PA3X".
        var src = sourceProfile.FamilyCode.ToUpperInvariant();
        var tgt = targetProfile.FamilyCode.ToUpperInvariant();

        // A same-family pair returns Compatible before any block, whatever the operation kind. So
        // "PA5X" to "PA5X" never reaches the "PA5X" block.
        if (string.Equals(src, tgt, StringComparison.OrdinalIgnoreCase))
        {
            return ModelCompatibilityResult.CreateCompatible($"Моделът съвпада с текущия ({targetProfile.FamilyCode}).", operationKind, "Идентична хардуерна генерация");
        }

        // 1. Pa3X / Pa3XLE Family Hardware Boundaries
        if (src == "PA3X" || src == "PA3XLE")
        {
            // RX/DNC data cannot be loaded backward into Pa2X/Pa800.
            if (tgt == "PA2X" || tgt == "PA800")
            {
                // Unsupported here holds for every operation kind, including import and
                // conversion.
                return ModelCompatibilityResult.CreateUnsupported(
                    sourceProfile.DisplayName,
                    targetProfile.DisplayName,
                    "Форматът на PA3X съдържа RX/DNC структури и разширен обем данни, неподдържани от PA2X/PA800.",
                    operationKind,
                    "KORG Pa3X Owner's Manual: DNC / Enhanced RX структури не се поддържат назад от PA2X/PA800");
            }

            // Older hardware generations lack DNC and EDS support
            if (tgt == "PA1X" || tgt == "PA50" || tgt == "PA80" || tgt == "PA500" || tgt == "PA300")
            {
                return ModelCompatibilityResult.CreateUnsupported(
                    sourceProfile.DisplayName,
                    targetProfile.DisplayName,
                    $"По-старата архитектура на {targetProfile.FamilyCode} не поддържа стиловите ресурси и DNC звуци на {sourceProfile.FamilyCode}.",
                    operationKind,
                    "Официална спецификация на модела: липсва DNC и EDS съвместимост");
            }

            // Pa3X and Pa3XLE share the same RX architecture
            if ((src == "PA3X" && tgt == "PA3XLE") || (src == "PA3XLE" && tgt == "PA3X"))
            {
                // The same-code case has already returned, so this matches only the two cross
                // pairs: "PA3X" to "PA3XLE" and the reverse.
                return ModelCompatibilityResult.CreateCompatible($"Моделите {src} и {tgt} споделят обща RX архитектура.", operationKind, "KORG Pa3X Le Specifications: споделена Pa3X звукова архитектура");
            }

            // Upward loading from Pa3X to Pa4X / Pa1000 / Pa700
            if (tgt == "PA4X" || tgt == "PA1000" || tgt == "PA700")
            {
                // Example: "PA3XLE" to "PA1000" gives Compatible for DirectLoad, but Unknown for
                // FormatConversion.
                if (operationKind == ModelOperationKind.FormatConversion)
                {
                    return ModelCompatibilityResult.CreateUnknown(sourceProfile.DisplayName, targetProfile.DisplayName, operationKind);
                }
                return ModelCompatibilityResult.CreateCompatible($"По-новият инструмент {tgt} поддържа зареждане на стилове и звукови банки от {src}.", operationKind, "KORG Pa4X/Pa1000 User Manual: Upward style compatibility from Pa3X/Pa2X");
            }

            // Targets not listed above, such as "PA5X" or "PA900", end here as Unknown.
            return ModelCompatibilityResult.CreateUnknown(sourceProfile.DisplayName, targetProfile.DisplayName, operationKind);
        }

        // 2. Pa4X Hardware Boundaries
        if (src == "PA4X")
        {
            // EDS-X data cannot be loaded into older generations
            if (tgt == "PA3X" || tgt == "PA3XLE" || tgt == "PA2X" || tgt == "PA800" || tgt == "PA1X" || tgt == "PA50" || tgt == "PA80" || tgt == "PA500" || tgt == "PA600" || tgt == "PA300")
            {
                // Every listed target is rejected for every operation kind, including
                // DocumentedImportConversion.
                return ModelCompatibilityResult.CreateUnsupported(
                    sourceProfile.DisplayName,
                    targetProfile.DisplayName,
                    $"Архитектурата EDS-X на PA4X е несъвместима с по-старите генерации ({targetProfile.FamilyCode}).",
                    operationKind,
                    "KORG Pa4X Manual: EDS-X PCM и стилови данни не са обратимо съвместими с по-стари модели");
            }

            // Pa5X documented import compatibility
            if (tgt == "PA5X")
            {
                // Each check below tests a different kind, so their order does not change the
                // result for the "PA4X" to "PA5X" pair.
                if (operationKind == ModelOperationKind.DocumentedImportConversion)
                {
                    return ModelCompatibilityResult.CreateCompatible(
                        "PA5X поддържа специализиран импорт на стилови и звукови данни от PA4X съгласно Pa5X Performance Guide (някои глобални параметри и блокове не се конвертират).",
                        operationKind,
                        "KORG Pa5X Performance Guide: Специализирана процедура 'Import Pa4X SET' конвертира поддържани ресурси, с известни ограничения при глобалните данни.");
                }
                if (operationKind == ModelOperationKind.DirectLoad)
                {
                    return ModelCompatibilityResult.CreateUnsupported(
                        sourceProfile.DisplayName,
                        targetProfile.DisplayName,
                        "PA5X използва файлова структура SOLMEREX и не поддържа директно зареждане на необработени .SET контейнери без импортиране.",
                        operationKind,
                        "KORG Pa5X Performance Guide: Директно зареждане на .SET не се поддържа, необходима е SOLMEREX импорт процедура.");
                }
                if (operationKind == ModelOperationKind.TransferOrMerge)
                {
                    // TransferOrMerge and the FormatConversion branch below both give Unknown,
                    // which blocks the operation without calling it unsupported.
                    return ModelCompatibilityResult.CreateUnknown(sourceProfile.DisplayName, targetProfile.DisplayName, operationKind);
                }
                if (operationKind == ModelOperationKind.FormatConversion)
                {
                    return ModelCompatibilityResult.CreateUnknown(sourceProfile.DisplayName, targetProfile.DisplayName, operationKind);
                }
                // ModelSelection, ExplicitReinterpretation and ArchiveSave reach this line and are
                // allowed.
                return ModelCompatibilityResult.CreateCompatible("Инспектиране и избор на профил са разрешени за целите на импортния анализ.", operationKind, "KORG Pa5X Performance Guide: Pa4X импорт съвместимост");
            }

            // "PA4X" to "PA700", "PA1000" or "PA900" is not covered above and stays Unknown.
            return ModelCompatibilityResult.CreateUnknown(sourceProfile.DisplayName, targetProfile.DisplayName, operationKind);
        }

        // 3. PA700 / PA1000 Hardware Boundaries
        if (src == "PA700" || src == "PA1000")
        {
            // Older models do not support EDS-X data.
            if (tgt == "PA2X" || tgt == "PA800" || tgt == "PA1X" || tgt == "PA50" || tgt == "PA80" || tgt == "PA500")
            {
                // A "PA700" or "PA1000" source is rejected for these targets whatever the
                // operation kind.
                return ModelCompatibilityResult.CreateUnsupported(
                    sourceProfile.DisplayName,
                    targetProfile.DisplayName,
                    $"По-старият модел {targetProfile.FamilyCode} не поддържа EDS-X компресираните семпли и нови стилови елементи на {src}.",
                    operationKind,
                    "KORG Pa700/Pa1000 Manual: EDS-X форматът не се поддържа от инструменти преди Pa3X");
            }

            // Since src differs from tgt here, this matches only "PA700" to "PA1000" or the
            // reverse.
            if (tgt == "PA700" || tgt == "PA1000")
            {
                return ModelCompatibilityResult.CreateCompatible("PA700 и PA1000 споделят еднаква EDS-X стилова структура.", operationKind, "KORG Pa700 / Pa1000 Reference Manuals: еднаква EDS-X звукова архитектура");
            }

            // Example: a "PA1000" source with target "PA3X" or "PA4X" matches no rule above and
            // returns Unknown.
            return ModelCompatibilityResult.CreateUnknown(sourceProfile.DisplayName, targetProfile.DisplayName, operationKind);
        }

        // 4. PA5X Hardware Boundaries
        if (src == "PA5X" && tgt != "PA5X")
        {
            // A same-family pair has already returned at the start, so every target reaching this
            // line is rejected, for every operation kind.
            return ModelCompatibilityResult.CreateUnsupported(
                sourceProfile.DisplayName,
                targetProfile.DisplayName,
                $"SOLMEREX/SET данните на PA5X (EDS-DPM) не могат да се зареждат в по-стари модели без специализирана конверсия.",
                operationKind,
                "KORG Pa5X Architecture Guide: EDS-DPM синтезът е несъвместим с Pa-Legacy / EDS / EDS-X");
        }

        // 5. Pa2X / PA800 Hardware Boundaries
        if (src == "PA2X" || src == "PA800")
        {
            // Unlike the other blocks, "PA80" is absent from this list, so "PA2X" to "PA80" falls
            // through to Unknown.
            if (tgt == "PA1X" || tgt == "PA50" || tgt == "PA500")
            {
                return ModelCompatibilityResult.CreateUnsupported(
                    sourceProfile.DisplayName,
                    targetProfile.DisplayName,
                    $"Моделът {targetProfile.FamilyCode} не поддържа EDS звуковия енджин и памет на PA2X/PA800.",
                    operationKind,
                    "KORG Pa2X Manual: Несъвместимост с Pa1X / HI синтез");
            }

            if (tgt == "PA3X" || tgt == "PA4X" || tgt == "PA1000" || tgt == "PA700" || tgt == "PA900")
            {
                // This holds for every operation kind; no conversion or import condition is
                // checked for these targets.
                return ModelCompatibilityResult.CreateCompatible($"По-новите поколения поддържат зареждане на стилове от PA2X/PA800.", operationKind, "KORG Pa3X/Pa4X Manual: обратна съвместимост при зареждане на стилове от Pa2X/Pa800");
            }

            return ModelCompatibilityResult.CreateUnknown(sourceProfile.DisplayName, targetProfile.DisplayName, operationKind);
        }

        // Sources no block names, such as "PA1X" or "PA900", reach this line for every target
        // other than their own family, and get Unknown.
        return ModelCompatibilityResult.CreateUnknown(sourceProfile.DisplayName, targetProfile.DisplayName, operationKind);
    }
}
