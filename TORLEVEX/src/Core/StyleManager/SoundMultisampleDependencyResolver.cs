/*
 * Reports which PCG sound banks, KMP and KSF multisample files are in a SET folder's SOUND and
 * MULTISMP subfolders, and sorts PCG-to-multisample links into resolved and unresolved lists.
 * ResolveSetMultisamples lists both folders first, then takes one of two paths. If overrides are
 * given, it checks each override's KMP name against the listed files and returns. Otherwise it
 * makes one unresolved entry for each PCG file, or a placeholder entry when there are none.
 * CreateVerifiedReference builds the Verified entries that callers can later pass back in as
 * overrides.
 */
using System.IO;
using System.Linq;

namespace TORLEVEX.Core.StyleManager;

/// <summary>
/// Резултат от разрешаването на зависимостите между SOUND програмните файлове (.PCG) на един SET и свързаните с тях Multisample ресурси (.KMP/.KSF).
/// </summary>
public sealed record SoundMultisampleResolutionResult(
    string SetFolderPath,
    IReadOnlyList<string> ObservedPcgFiles,
    IReadOnlyList<string> ObservedKmpFiles,
    IReadOnlyList<string> ObservedKsfFiles,
    IReadOnlyList<SoundMultisampleReference> References,
    IReadOnlyList<SoundMultisampleReference> ResolvedReferences,
    IReadOnlyList<SoundMultisampleReference> UnresolvedReferences,
    IReadOnlyList<string> MissingResources,
    IReadOnlyList<string> UnresolvedReasons)
{
    /// <summary>
    /// Указва дали има поне една верифицирана и валидна връзка към KMP/KSF мултисемпъл.
    /// </summary>
    public bool HasResolvedDependencies => ResolvedReferences.Count > 0;
}

/// <summary>
/// Оркестратор на зависимости между SOUND програмни файлове (.PCG) и Multisample ресурси (.KMP/.KSF).
/// Архитектурата е стриктно "proof-based". Неизвестните мапинги се обозначават като UNRESOLVED.
/// </summary>
public static class SoundMultisampleDependencyResolver
{
    /// <summary>
    /// Every PCG file that passes the size check gets this reason, because the scan never reads PCG
    /// contents.
    /// </summary>
    public const string ReasonUnknownPcgMapping = "Свързването на PCG програми/осцилатори към конкретни .KMP мултисемпли е UNRESOLVED (необходим е хардуерно валидиран PCG бинарен parser).";
    public const string ReasonMissingSoundFolder = "Липсва папка SOUND или няма .PCG звукови банки в изходния SET.";
    public const string ReasonMissingMultisampleFolder = "В изходния SET липсва папка MULTISMP за съхранение на .KMP/.KSF файлове.";
    public const string ReasonMissingMultisampleResource = "Посоченият мултисемпъл ресурс (.KMP/.KSF) липсва в папка MULTISMP на диска.";
    public const string ReasonIncompleteOrCorruptedPcg = "Файлът .PCG е непълен или повреден (размерът е по-малък от минималния KORG хедър).";
    /// <summary>
    /// Compared with the file length using "less than", so a file of exactly 32 bytes passes the
    /// size check.
    /// </summary>
    public const int MinimumPcgHeaderBytes = 32;

    /// <summary>
    /// Сканира съдържанието на папките SOUND и MULTISMP и попълва състоянието на зависимостите ('UNRESOLVED', 'RESOLVED').
    /// </summary>
    public static SoundMultisampleResolutionResult ResolveSetMultisamples(
        string setFolderPath,
        IReadOnlyList<StyleSoundReference>? referencedSounds = null,
        IReadOnlyList<SoundMultisampleReference>? verifiedOverrides = null)
    {
        // All nine result lists start empty, so every return below hands back non-null lists even
        // when nothing was found.
        var observedPcg = new List<string>();
        var observedKmp = new List<string>();
        var observedKsf = new List<string>();
        var references = new List<SoundMultisampleReference>();
        var resolved = new List<SoundMultisampleReference>();
        var unresolved = new List<SoundMultisampleReference>();
        var missingResources = new List<string>();
        var reasons = new List<string>();

        // An empty or missing SET path returns at once with only this reason and all other lists
        // empty; SOUND and MULTISMP are never probed.
        if (string.IsNullOrWhiteSpace(setFolderPath) || !Directory.Exists(setFolderPath))
        {
            reasons.Add("Невалиден или несъществуващ път към SET папка.");
            return new SoundMultisampleResolutionResult(
                setFolderPath,
                observedPcg,
                observedKmp,
                observedKsf,
                references,
                resolved,
                unresolved,
                missingResources,
                reasons);
        }

        // soundDir is also used in the PCG loop further down, which only runs when this listing
        // succeeded and found at least one file.
        var soundDir = Path.Combine(setFolderPath, "SOUND");
        if (Directory.Exists(soundDir))
        {
            // GetFiles builds its whole array before AddRange runs, so a listing error leaves
            // observedPcg empty rather than partly filled.
            try
            {
                observedPcg.AddRange(
                    Directory.GetFiles(soundDir, "*.PCG", Fs.Ci)
                             .Select(Path.GetFileName)
                             .Where(n => !string.IsNullOrEmpty(n))!);
            }
            catch
            {
                // Игнорираме грешки от достъп
            }
        }

        var mSampDir = Path.Combine(setFolderPath, "MULTISMP");
        if (Directory.Exists(mSampDir))
        {
            // The two listings run one after the other, so if the KSF listing fails after the KMP
            // listing succeeded, the KMP names are kept.
            try
            {
                observedKmp.AddRange(
                    Directory.GetFiles(mSampDir, "*.KMP", Fs.Ci)
                             .Select(Path.GetFileName)
                             .Where(n => !string.IsNullOrEmpty(n))!);
                observedKsf.AddRange(
                    Directory.GetFiles(mSampDir, "*.KSF", Fs.Ci)
                             .Select(Path.GetFileName)
                             .Where(n => !string.IsNullOrEmpty(n))!);
            }
            catch
            {
                // Игнорираме грешки от достъп
            }
        }
        else
        {
            // A missing MULTISMP folder is only noted here; the scan still goes on, and every
            // override check below will then fail.
            reasons.Add(ReasonMissingMultisampleFolder);
        }

        // Пренос на вече верифицирани връзки, като се проверява наличието на целевия .KMP файл
        if (verifiedOverrides != null && verifiedOverrides.Count > 0)
        {
            // Each override ends up in References and in exactly one of Resolved or Unresolved, in
            // the order the overrides were given.
            foreach (var ov in verifiedOverrides)
            {
                // The name must match a listed MULTISMP file, ignoring case; a null or blank
                // target name always counts as not found.
                bool kmpExists = !string.IsNullOrWhiteSpace(ov.TargetKmpFileName) &&
                                 observedKmp.Any(f => string.Equals(f, ov.TargetKmpFileName, StringComparison.OrdinalIgnoreCase));

                if (kmpExists)
                {
                    // The record copy keeps every other field of the override, including its
                    // evidence status, and only sets the found flag and clears the reason.
                    var resolvedOv = ov with
                    {
                        IsResourceFound = true,
                        UnresolvedReason = null
                    };
                    references.Add(resolvedOv);
                    resolved.Add(resolvedOv);
                }
                else
                {
                    // Picks the name to report as missing. For example, with a null target and
                    // multisample identifier "X", MissingResources gets "X"; if both are null, it
                    // gets "UNKNOWN.KMP".
                    var targetFile = ov.TargetKmpFileName ?? ov.MultisampleIdentifier ?? "UNKNOWN.KMP";
                    var brokenOv = ov with
                    {
                        IsResourceFound = false,
                        UnresolvedReason = ReasonMissingMultisampleResource
                    };
                    references.Add(brokenOv);
                    unresolved.Add(brokenOv);
                    missingResources.Add(targetFile);
                    // The reason has the form "source / sound: reason (file)", so each failed
                    // override can be traced to its PCG file and sound.
                    reasons.Add($"{ov.SourcePcgFileName} / {ov.SoundIdentifier}: {ReasonMissingMultisampleResource} ({targetFile})");
                }
            }

            // When overrides are given, this early return means PCG files are listed but never
            // size-checked, and no missing-SOUND reason is added.
            return new SoundMultisampleResolutionResult(
                setFolderPath,
                observedPcg,
                observedKmp,
                observedKsf,
                references,
                resolved,
                unresolved,
                missingResources,
                reasons);
        }

        // Ако няма PCG файлове, връщаме UNRESOLVED статус за целия SET
        if (observedPcg.Count == 0)
        {
            // This branch is reached when SOUND is absent, has no PCG files, or could not be
            // listed; those three cases share one reason.
            reasons.Add(ReasonMissingSoundFolder);
            // A single placeholder entry stands for the whole SET, so References is never empty on
            // this path; MissingResources stays empty.
            var emptyRef = new SoundMultisampleReference(
                "SOUND.PCG",
                "---",
                null,
                null,
                null,
                null,
                null,
                false,
                DependencyEvidenceStatus.Unknown,
                UnresolvedReason: ReasonMissingSoundFolder);
            references.Add(emptyRef);
            unresolved.Add(emptyRef);

            return new SoundMultisampleResolutionResult(
                setFolderPath,
                observedPcg,
                observedKmp,
                observedKsf,
                references,
                resolved,
                unresolved,
                missingResources,
                reasons);
        }

        // Сканиране на всеки .PCG файл и генериране на референции, по които няма връзка
        foreach (var pcgName in observedPcg)
        {
            // Rebuilds the full path from the listed file name, because only names were kept in
            // observedPcg.
            var fullPath = Path.Combine(soundDir, pcgName);
            try
            {
                // Reading Length throws if the file has gone since the listing; the catch below
                // turns that into an unresolved entry instead of failing the whole scan.
                var fi = new FileInfo(fullPath);
                // A 20-byte file, for example, is flagged here with the reason suffix "(Размер: 20
                // байта)" and skips the mapping entry.
                if (fi.Length < MinimumPcgHeaderBytes)
                {
                    var refCorrupted = new SoundMultisampleReference(
                        pcgName,
                        Path.GetFileNameWithoutExtension(pcgName),
                        null,
                        null,
                        null,
                        null,
                        null,
                        false,
                        DependencyEvidenceStatus.Unknown,
                        UnresolvedReason: ReasonIncompleteOrCorruptedPcg);

                    references.Add(refCorrupted);
                    unresolved.Add(refCorrupted);
                    reasons.Add($"{pcgName}: {ReasonIncompleteOrCorruptedPcg} (Размер: {fi.Length} байта)");
                    continue;
                }

                // Размерът е достатъчен, но няма проверени бинарни структури за слотове/мултисемпли.
                var refUnverified = new SoundMultisampleReference(
                    pcgName,
                    Path.GetFileNameWithoutExtension(pcgName),
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    DependencyEvidenceStatus.Unknown,
                    UnresolvedReason: ReasonUnknownPcgMapping);

                // Each readable PCG of at least 32 bytes gives exactly one unresolved entry with
                // null slot, oscillator, multisample and offset fields.
                references.Add(refUnverified);
                unresolved.Add(refUnverified);
                reasons.Add($"{pcgName}: {ReasonUnknownPcgMapping}");
            }
            catch (Exception ex)
            {
                // The exception message goes into both the entry's reason and the reasons list, so
                // a per-file error does not stop the other files from being processed.
                var refError = new SoundMultisampleReference(
                    pcgName,
                    Path.GetFileNameWithoutExtension(pcgName),
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    DependencyEvidenceStatus.Unknown,
                    UnresolvedReason: $"Грешка при четене на PCG: {ex.Message}");

                references.Add(refError);
                unresolved.Add(refError);
                reasons.Add($"{pcgName}: Грешка при четене: {ex.Message}");
            }
        }

        // On this path nothing is ever added to resolved, so HasResolvedDependencies is false
        // unless verified overrides were supplied.
        return new SoundMultisampleResolutionResult(
            setFolderPath,
            observedPcg,
            observedKmp,
            observedKsf,
            references,
            resolved,
            unresolved,
            missingResources,
            reasons);
    }

    /// <summary>
    /// Създава верифицирана референция за мултисемпъл; при зададена SET папка проверява наличието на .KMP файла в MULTISMP.
    /// </summary>
    public static SoundMultisampleReference CreateVerifiedReference(
        string sourcePcgFileName,
        string soundIdentifier,
        int slotIndex,
        int oscillatorIndex,
        string multisampleIdentifier,
        string targetKmpFileName,
        long byteOffset,
        string? setFolderPath = null)
    {
        // These checks throw before any disk access, so an invalid call creates no reference at
        // all.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePcgFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(soundIdentifier);
        ArgumentException.ThrowIfNullOrWhiteSpace(multisampleIdentifier);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetKmpFileName);

        // With no SET folder given, the file is assumed to exist and no reason is set.
        bool existsOnDisk = true;
        string? failReason = null;
        if (!string.IsNullOrWhiteSpace(setFolderPath))
        {
            // File.Exists follows the file system's case rules, while ResolveSetMultisamples
            // matches names ignoring case, so the two checks can disagree on case-sensitive
            // systems.
            existsOnDisk = File.Exists(Path.Combine(setFolderPath, "MULTISMP", targetKmpFileName));
            if (!existsOnDisk)
            {
                failReason = ReasonMissingMultisampleResource;
            }
        }

        // The status is Verified even when the KMP file is missing; in that case IsResourceFound
        // is false and the missing-resource reason is carried.
        return new SoundMultisampleReference(
            sourcePcgFileName,
            soundIdentifier,
            slotIndex,
            oscillatorIndex,
            multisampleIdentifier,
            targetKmpFileName,
            byteOffset,
            existsOnDisk,
            DependencyEvidenceStatus.Verified,
            failReason);
    }
}
