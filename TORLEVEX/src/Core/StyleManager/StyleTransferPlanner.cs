/*
 * Builds a read-only preview plan for moving selected styles from a source SET folder to a target
 * SET folder, prints that plan as a text report, and declines any actual merge. Build filters the
 * selection and checks both sides' models and folders. It looks for slot and name collisions in
 * the target and walks the style → sound/drum kit → multisample → sample → PCM chain through the
 * resolver services. It also compares same-named PCM and KMP files in both SETs by size and
 * SHA-256. The resulting blockers, warnings, dependency preview and status go into a
 * StyleTransferPlan, which FormatReport prints and ExecuteMerge checks; nothing here writes to
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using TORLEVEX.Core.Explorer;
using TORLEVEX.Core.KeyboardModel;
using TORLEVEX.Core.SoundMemory;

namespace TORLEVEX.Core.StyleManager;

/// <summary>
/// Безопасен трансферен ПЛАН за стилове между два SET-а.
///  - Тази версия е САМО ПРЕГЛЕД. Не се записва нито един файл, не се копира нищо
///    и не се създава нито изходен, нито целеви SET. Всички изпълнителни опити
///    връщат честен неуспех.
/// </summary>
public static class StyleTransferPlanner
{
    /// <summary>
    /// Build appends this text to every plan's blockers after all conditional checks, so it is
    /// always the last blocker in the list and in the report.
    /// </summary>
    public const string BlockerNoEngine =
        "Няма проверен трансферен енджин: границите на отделен стил в .STY банката и записът " +
        "в целева банка са UNKNOWN (STY_OBSERVED_STRUCTURE_SPEC #19–23).";

    /// <summary>
    /// Build also appends this unconditionally. The status decision then tests for this exact text
    /// with blockers.Contains, so the constant must stay the same instance that is added there.
    /// </summary>
    public const string BlockerUnknownDependencies =
        "Зависимостите на стиловете (User Sounds, Drum Kits, Multisamples, KMP, PCM) са UNKNOWN – " +
        "форматът на звуковите референции не е проверен (STYLE_MANAGER_ARCHITECTURE §7.8, TP-07).";

    // ----- план и преглед ---------------------------------------------------

    public static StyleTransferPlan Build(
        TransferSetSide source,
        TransferSetSide target,
        IEnumerable<StyleTransferItem> selection)
    {
        // Null sides throw at once, but a null selection is treated as empty and becomes a
        // blocker. Items with blank names or the placeholder "---" are dropped. Duplicates are
        // detected by bank key (ignoring case) plus slot index, keeping the first, so ("a1", 3)
        // and ("A1", 3) give one item.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Без празни позиции и без дублирани избори.
        var items = (selection ?? Enumerable.Empty<StyleTransferItem>())
            .Where(i => !string.IsNullOrWhiteSpace(i.StyleName) && i.StyleName != "---")
            .DistinctBy(i => (i.BankKey.ToUpperInvariant(), i.SlotIndex))
            .ToList();

        // Blockers are printed as reasons under the report's result line. Warnings are printed in
        // their own section and play no part in choosing the status at the end.
        var blockers = new List<string>();
        var warnings = new List<string>();

        // ----- базови проверки на модели / SET ------------------------------
        if (!source.Model.IsLoaded || !Directory.Exists(source.Model.SetFolderPath))
            blockers.Add("Не е избран валиден изходен (Source) SET.");
        // A side is valid only when its model is loaded and its folder exists on disk at planning
        // time. Both sides are checked independently, so one report can list both failures.
        if (!target.Model.IsLoaded || !Directory.Exists(target.Model.SetFolderPath))
            blockers.Add("Не е избран валиден целеви (Target) SET.");
        // Paths are compared after NormalizePath and ignoring case, so "C:\Sets\A\" and
        // "c:\sets\a" count as the same folder and block the plan.
        if (source.Model.IsLoaded && target.Model.IsLoaded &&
            string.Equals(NormalizePath(source.Model.SetFolderPath), NormalizePath(target.Model.SetFolderPath), StringComparison.OrdinalIgnoreCase))
            blockers.Add("Изходният и целевият SET са една и съща папка.");
        // This also fires when the selection had entries but all of them were filtered out as
        // blank or "---".
        if (items.Count == 0)
            blockers.Add("Не са избрани стилове за трансфер.");
        // A missing explicit model on either side blocks the plan and also skips the compatibility
        // check below. That leaves compat null, which the report shows as not assessed.
        if (!source.HasExplicitModel)
            blockers.Add("Моделът на изходния SET не е разпознат надеждно и не е избран изрично.");
        if (!target.HasExplicitModel)
            blockers.Add("Моделът на целевия SET не е разпознат надеждно и не е избран изрично.");

        // ----- съвместимост на моделите (само при изрични модели) ----------
        ModelCompatibilityResult? compat = null;
        if (source.HasExplicitModel && target.HasExplicitModel)
        {
            // Validation is done for the transfer/merge operation with no RAM option for the
            // target. Any status other than Compatible, or a result that cannot proceed, becomes a
            // blocker that carries the guard's own message.
            compat = ModelCompatibilityGuard.Validate(source.Profile, target.Profile,
                targetRamOption: null, ModelOperationKind.TransferOrMerge);
            if (compat.Status != ModelCompatibilityStatus.Compatible || !compat.CanProceed)
                blockers.Add($"Съвместимост ({compat.Status}): {compat.Message}");
        }
        // A model picked by hand is only a warning here, never a blocker.
        if (source.ModelSource == TransferModelSource.UserSelected || target.ModelSource == TransferModelSource.UserSelected)
            warnings.Add("Поне един модел е избран ръчно от потребителя, а не е разпознат от файловете.");

        // ----- сблъсъци в целевия SET ------------------------------------
        var collisions = new List<StyleCollision>();
        // Collisions are searched only in a loaded target model. Otherwise the list stays empty
        // and the occupied count is zero.
        if (target.Model.IsLoaded)
        {
            foreach (var item in items)
            {
                // The target bank is matched by key ignoring case. An item whose bank is absent
                // from the target, or whose slot index lies outside 0..SlotsPerBank-1, gets no
                // slot check but is still checked by name below.
                var targetBank = target.Model.Banks.FirstOrDefault(b =>
                    string.Equals(b.BankKey, item.BankKey, StringComparison.OrdinalIgnoreCase));
                if (targetBank != null && item.SlotIndex >= 0 && item.SlotIndex < StyleBank.SlotsPerBank)
                {
                    var occupant = targetBank.Slots[item.SlotIndex];
                    // A non-empty target slot at the same index is a SlotOccupied collision. It is
                    // described by the target bank name, page and page slot, plus the style
                    // already there.
                    if (!occupant.IsEmpty)
                        collisions.Add(new StyleCollision(item, StyleCollisionKind.SlotOccupied,
                            $"{targetBank.DisplayName} P{item.PageNumber} #{item.PageSlotNumber}: {occupant.StyleName}"));
                }
                // The name check scans every slot of every target bank, trimmed and ignoring case,
                // and adds one NameExists entry per match. An item whose name appears in three
                // target slots adds three entries. A same-named style sitting in the chosen slot
                // yields both a SlotOccupied and a NameExists entry.
                foreach (var bank in target.Model.Banks)
                    foreach (var slot in bank.Slots)
                        if (!slot.IsEmpty && string.Equals(slot.StyleName.Trim(), item.StyleName.Trim(), StringComparison.OrdinalIgnoreCase))
                            collisions.Add(new StyleCollision(item, StyleCollisionKind.NameExists,
                                $"{bank.DisplayName} P{slot.PageNumber} #{slot.PageSlotNumber}: {slot.StyleName}"));
            }
        }
        // Occupied slots block the plan because target content is never overwritten. Name matches,
        // counted next, are only a warning.
        var occupied = collisions.Count(c => c.Kind == StyleCollisionKind.SlotOccupied);
        if (occupied > 0)
            blockers.Add($"{occupied} стил(а) попадат в заети позиции на целевия SET – съдържанието на целта не може да бъде презаписано.");
        var nameExists = collisions.Count(c => c.Kind == StyleCollisionKind.NameExists);
        if (nameExists > 0)
            warnings.Add($"{nameExists} съвпадение(я) по име със съществуващи стилове в целевия SET.");

        // ----- евристични позиции (Candidate) ---------------------------------
        var candidates = items.Count(i => i.Confidence == StyleSlotConfidence.Candidate);
        // Candidate items have a heuristically read name or position; they produce a warning but
        // no blocker.
        if (candidates > 0)
            warnings.Add($"{candidates} избран(и) стил(а) са с евристично разчетено име/позиция (Candidate) – позицията не е потвърдена.");

        // ----- зависимости (само четене) -------------------------------------
        TransferDependencyPreview? dependencies = null;
        // These lists collect the dependency findings. They stay empty, and dependencies stays
        // null, when the source SET is not loaded or its folder is missing.
        var missingDependencies = new List<string>();
        var dedupCandidates = new List<string>();
        var sha256IdenticalFiles = new List<string>();
        var sameSizeDifferentContentFiles = new List<string>();
        var unresolvedDetails = new List<string>();
        var references = new List<StyleSoundReference>();
        var resolved = new List<StyleSoundReference>();
        var unresolved = new List<StyleSoundReference>();
        // The sound memory analysis uses the source profile and falls back to the active
        // keyboard's current profile when the source has none.
        if (source.Model.IsLoaded && Directory.Exists(source.Model.SetFolderPath))
        {
            // Read-only inventory of the directory on disk (no writing, no splitting of the STY file).
            var report = SoundMemoryService.Analyze(source.Model.SetFolderPath, source.Profile ?? ActiveKeyboardModelManager.CurrentProfile);
            // CountFiles counts every file directly in MULTISMP, whatever its extension, and gives
            // 0 when the folder is missing or cannot be listed.
            var sourceMultisampleCount = CountFiles(Path.Combine(source.Model.SetFolderPath, "MULTISMP"));

            // A missing SOUND folder and zero .PCG files are reported as one combined missing
            // dependency.
            if (!report.HasSoundFolder || report.PcgFileCount == 0)
                missingDependencies.Add("Липсва папка SOUND или .PCG звукови банки в изходния SET.");
            // A missing PCM folder matters only when MULTISMP holds files. With 12 files in
            // MULTISMP and no PCM folder this entry is added; with an empty or missing MULTISMP it
            // is not.
            if (!report.HasPcmFolder && sourceMultisampleCount > 0)
                missingDependencies.Add("Налични са мултисемпли в MULTISMP, но липсва папка PCM за Wave данни.");

            // ----- Верига STYLE → SOUND / DRUM KIT ---------------------------------
            foreach (var item in items)
            {
                // Each item is resolved on its own against the source folder. Its references are
                // appended in order and split by IsResolved, so resolved plus unresolved always
                // equals references.
                var found = StyleSoundDependencyResolver.ResolveStyleDependencies(item, source.Model.SetFolderPath);
                references.AddRange(found.References);
                foreach (var r in found.References)
                {
                    if (r.IsResolved) resolved.Add(r);
                    else unresolved.Add(r);
                }
            }

            // Ако STY банката липсва физически, това се отчита отделно.
            if (unresolved.Any(r => r.UnresolvedReason == StyleSoundDependencyResolver.ReasonMissingStyFile))
                missingDependencies.Add("Липсва файл на банката .STY в папка STYLE/ на изходния SET.");
            // Reasons are matched by exact string equality with the dependency resolver's reason
            // constants, both here and in the STY check above. The Contains guard skips this
            // message when the earlier SOUND/.PCG check already added its own.
            if (unresolved.Any(r => r.UnresolvedReason == StyleSoundDependencyResolver.ReasonMissingSoundFolder))
                if (!missingDependencies.Any(m => m.Contains("Липсва папка SOUND")))
                    missingDependencies.Add("В изходния SET липсва папка SOUND или няма .PCG звукови банки за избраните стилове.");

            // ----- SHA-256 сравнение с целевия SET ---------------------------------
            if (target.Model.IsLoaded && Directory.Exists(target.Model.SetFolderPath))
            {
                // Only PCM files whose names appear in both PCM folders are compared. Names come
                // from the source listing, and File.Exists checks the target side.
                var sourcePcm = Path.Combine(source.Model.SetFolderPath, "PCM");
                var targetPcm = Path.Combine(target.Model.SetFolderPath, "PCM");
                if (Directory.Exists(sourcePcm) && Directory.Exists(targetPcm))
                {
                    // Any exception while listing or sizing files ends this scan quietly, and
                    // entries added before the failure are kept.
                    try
                    {
                        foreach (var f in Directory.GetFiles(sourcePcm, "*.PCM", Fs.Ci))
                        {
                            string name = Path.GetFileName(f);
                            var targetFile = Path.Combine(targetPcm, name);
                            if (File.Exists(targetFile))
                            {
                                long szSrc = new FileInfo(f).Length;
                                long szTgt = new FileInfo(targetFile).Length;
                                // Hashes are computed only for equal, non-zero sizes. Files that
                                // differ in size, or are empty, are counted neither as identical
                                // nor as different.
                                if (szSrc == szTgt && szSrc > 0)
                                {
                                    // Изчисляване на криптографско съответствие SHA-256 (защита срещу съвпадение само по размер).
                                    string hsSrc = ComputeFileSha256(f);
                                    // ComputeFileSha256 returns an empty string on a read failure.
                                    // The IsNullOrEmpty test on the source hash stops two
                                    // unreadable files from matching, so such a pair lands in the
                                    // different-content list.
                                    string hsTgt = ComputeFileSha256(targetFile);
                                    if (!string.IsNullOrEmpty(hsSrc) && string.Equals(hsSrc, hsTgt, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Only the first 8 of the 64 hex characters are shown. The
                                        // same file also becomes a deduplication candidate, so the
                                        // identical and candidate lists grow together.
                                        sha256IdenticalFiles.Add($"PCM/{name} ({ExplorerItem.FormatBytes(szSrc)}, SHA-256: {hsSrc.Substring(0, 8)}...)");
                                        dedupCandidates.Add($"PCM/{name} ({ExplorerItem.FormatBytes(szSrc)})");
                                    }
                                    else
                                    {
                                        // Same size with a different hash is reported separately,
                                        // so equal size alone is never taken as a duplicate.
                                        sameSizeDifferentContentFiles.Add($"PCM/{name} ({ExplorerItem.FormatBytes(szSrc)}) - различен SHA-256");
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }

                var srcMultismp = Path.Combine(source.Model.SetFolderPath, "MULTISMP");
                var tgtMultismp = Path.Combine(target.Model.SetFolderPath, "MULTISMP");
                // The same comparison is repeated for .KMP files in MULTISMP, with shorter labels
                // that carry no size.
                if (Directory.Exists(srcMultismp) && Directory.Exists(tgtMultismp))
                {
                    try
                    {
                        foreach (var f in Directory.GetFiles(srcMultismp, "*.KMP", Fs.Ci))
                        {
                            string name = Path.GetFileName(f);
                            var targetFile = Path.Combine(tgtMultismp, name);
                            if (File.Exists(targetFile))
                            {
                                long szSrc = new FileInfo(f).Length;
                                long szTgt = new FileInfo(targetFile).Length;
                                if (szSrc == szTgt && szSrc > 0)
                                {
                                    string hsSrc = ComputeFileSha256(f);
                                    string hsTgt = ComputeFileSha256(targetFile);
                                    if (!string.IsNullOrEmpty(hsSrc) && string.Equals(hsSrc, hsTgt, StringComparison.OrdinalIgnoreCase))
                                    {
                                        sha256IdenticalFiles.Add($"MULTISMP/{name} (SHA-256: {hsSrc.Substring(0, 8)}...)");
                                        dedupCandidates.Add("MULTISMP/" + name);
                                    }
                                    else
                                    {
                                        sameSizeDifferentContentFiles.Add("MULTISMP/" + name + " - различен SHA-256");
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // These three detail lines are added for every loaded source, whatever the resolvers
            // found. The report prints them as unresolved structural levels.
            unresolvedDetails.Add("STYLE → SOUND/DRUM KIT: Битовите отмествания за Program/DK индекс в STY Performance/STS са UNRESOLVED (STY_OBSERVED_STRUCTURE_SPEC #23).");
            unresolvedDetails.Add("SOUND/DRUM KIT → MULTISAMPLE: PCG Oscillator към .KMP мапингът е UNRESOLVED (необходим е пълен PCG parser).");
            unresolvedDetails.Add("MULTISAMPLE → PCM: Вътрешното адресиране на KMP зони в RAM.PCM е UNRESOLVED.");

            // ----- статус на веригата STYLE → SOUND / DRUM KIT --------------------
            var chainStatus = resolved.Count > 0 && unresolved.Count == 0
                ? "Напълно разрешена STYLE → SOUND / DRUM KIT"
                : "Непълно разрешена: STYLE → SOUND / DRUM KIT (UNRESOLVED) → MULTISAMPLE → KMP / KSF → PCM (вътрешните референции са UNRESOLVED)";

            // ----- Верига SOUND / DRUM KIT → MULTISAMPLE (.KMP) -------------------
            var discoveredBanks = report.SoundBanks.Select(b => "SOUND/" + b.FileName).ToList();

            // Разрешаване на MULTISAMPLE (.KMP) ресурси за избраните стилове
            var resolvedMultis = SoundMultisampleDependencyResolver.ResolveSetMultisamples(
                source.Model.SetFolderPath,
                references,
                null);

            // Липсващите мултисемпъл ресурси се отчитат като липсващи зависимости.
            if (resolvedMultis.MissingResources.Count > 0)
            {
                // Each missing multisample resource becomes its own missing dependency. Every such
                // entry feeds the MissingDependencies status check.
                foreach (var miss in resolvedMultis.MissingResources)
                {
                    missingDependencies.Add("Липсва мултисемпъл ресурс на диска: " + miss);
                }
            }

            // ----- Верига MULTISAMPLE → KSF → PCM ----------------------------------
            var resolvedPcm = MultisamplePcmDependencyResolver.ResolveSetMultisamplePcm(
                source.Model.SetFolderPath,
                resolvedMultis.References,
                null,
                null);

            // Липсващ KSF или PCM се отчита като липсваща зависимост.
            if (resolvedPcm.MissingKsfFiles.Count > 0)
            {
                // Missing KSF and PCM files from the PCM resolver are listed the same way, each
                // with its own prefix.
                foreach (var miss in resolvedPcm.MissingKsfFiles)
                    missingDependencies.Add("Липсва KSF семпъл файл на диска: " + miss);
            }
            if (resolvedPcm.MissingPcmFiles.Count > 0)
            {
                foreach (var miss in resolvedPcm.MissingPcmFiles)
                    missingDependencies.Add("Липсва PCM wave файл на диска: " + miss);
            }

            // Each count is null unless its stage resolved at least one reference and left none
            // unresolved, and the chain status string follows the same all-or-nothing rule. For
            // example, 5 resolved and 1 unresolved sound reference give null for both user sounds
            // and drum kits. Multisamples are counted as distinct target KMP names, and the PCM
            // byte total also needs a verified waveform total. Arguments are positional, so their
            // order must match the constructor.
            dependencies = new TransferDependencyPreview(
                report,
                sourceMultisampleCount,

                // Броячи – само при напълно разрешени вериги.
                resolved.Count > 0 && unresolved.Count == 0 ? resolved.Count(r => !r.IsDrumKit) : (int?)null,
                resolved.Count > 0 && unresolved.Count == 0 ? resolved.Count(r => r.IsDrumKit) : (int?)null,
                resolvedMultis.ResolvedReferences.Count > 0 && resolvedMultis.UnresolvedReferences.Count == 0 ? resolvedMultis.ResolvedReferences.Select(r => r.TargetKmpFileName).Distinct().Count() : (int?)null,
                resolvedPcm.ResolvedKmpReferences.Count > 0 && resolvedPcm.UnresolvedKmpReferences.Count == 0 ? resolvedPcm.ResolvedKmpReferences.Count : (int?)null,
                resolvedPcm.ResolvedPcmReferences.Count > 0 && resolvedPcm.UnresolvedPcmReferences.Count == 0 && resolvedPcm.VerifiedWaveformTotalBytes.HasValue
                    ? resolvedPcm.VerifiedWaveformTotalBytes.Value
                    : (long?)null,
                sha256IdenticalFiles.Count > 0 ? sha256IdenticalFiles.Count : (int?)null,
                target.Profile?.FormatMemorySummary() ?? "UNKNOWN (моделът на целта не е установен)",
                target.Profile is { IsDisputedOrConflictNoted: true }
                    ? target.Profile.DocumentationConflictNote
                    : null,
                missingDependencies,
                dedupCandidates,
                unresolvedDetails,
                chainStatus,

                // Действителни структурни зависимости.
                discoveredBanks,
                references,
                resolved,
                unresolved,
                sha256IdenticalFiles,
                sameSizeDifferentContentFiles,

                // Зависимости SOUND / DRUM KIT → MULTISAMPLE.
                resolvedMultis.ObservedKmpFiles,
                resolvedMultis.ObservedKsfFiles,
                resolvedMultis.References,
                resolvedMultis.ResolvedReferences,
                resolvedMultis.UnresolvedReferences,
                resolvedMultis.MissingResources,

                // Зависимости SAMPLE REFERENCES (.KSF) → PCM WAVE DATA.
                resolvedPcm.ObservedPcmFiles,

                // Зависимости MULTISAMPLE (.KMP) → SAMPLE REFERENCES (.KSF).
                resolvedPcm.KmpReferences,
                resolvedPcm.ResolvedKmpReferences,
                resolvedPcm.UnresolvedKmpReferences,
                resolvedPcm.MissingKsfFiles,

                resolvedPcm.PcmReferences,
                resolvedPcm.ResolvedPcmReferences,
                resolvedPcm.UnresolvedPcmReferences,
                resolvedPcm.MissingPcmFiles,
                resolvedPcm.VerifiedWaveformTotalBytes);

            // The conflict note is set only when the target profile flags a disputed capacity, so
            // this warning and the report's conflict line appear together.
            if (dependencies.TargetDocumentationConflict != null)
                warnings.Add("Капацитетът на целевия модел има документиран конфликт – не се изчислява свободна памет.");
            // These files share a name and size with target files but hash differently. They are
            // warned about so that they are not mistaken for duplicates.
            if (sameSizeDifferentContentFiles.Count > 0)
                warnings.Add($"{sameSizeDifferentContentFiles.Count} файл(а) с еднакъв размер в целта имат различен SHA-256 хеш и НЕ са дубликати.");
            if (sha256IdenticalFiles.Count > 0)
                warnings.Add($"{sha256IdenticalFiles.Count} идентичен/ни ресурс(а) (SHA-256 match) са открити в целта и подлежат на дедупликация.");
        }

        // Both are added after every other check, so each plan carries at least these two
        // blockers, and they always come last.
        blockers.Add(BlockerUnknownDependencies);
        blockers.Add(BlockerNoEngine);

        StyleTransferStatus status;
        // The first matching rule wins. No explicit model on either side gives
        // CompatibilityUnknown. Invalid sides, an empty selection, the same folder, a
        // compatibility result that cannot proceed, or an occupied slot give ValidationFailed. A
        // non-Compatible status that can still proceed adds a blocker but does not cause
        // ValidationFailed. Because BlockerUnknownDependencies is always in the list, any plan
        // that passes the validation rule ends at MissingDependencies.
        if (!source.HasExplicitModel || !target.HasExplicitModel)
            status = StyleTransferStatus.CompatibilityUnknown;
        else if (!source.Model.IsLoaded || !target.Model.IsLoaded || items.Count == 0 ||
                 string.Equals(NormalizePath(source.Model.SetFolderPath), NormalizePath(target.Model.SetFolderPath), StringComparison.OrdinalIgnoreCase) ||
                 (compat != null && !compat.CanProceed) || occupied > 0)
            status = StyleTransferStatus.ValidationFailed;
        else if (missingDependencies.Count > 0 || blockers.Contains(BlockerUnknownDependencies))
            status = StyleTransferStatus.MissingDependencies;
        else if (blockers.Count > 0)
            status = StyleTransferStatus.Ready;
        else
            status = StyleTransferStatus.ReadyToMerge;

        // The plan holds the filtered, deduplicated items rather than the raw selection, and the
        // report and collision lookups use that list.
        return new StyleTransferPlan(source, target, items, collisions, compat,
            dependencies, blockers, warnings, status);
    }

    /// <summary>
    /// Only reads the plan and builds text, so it can be called any number of times for the same
    /// plan.
    /// </summary>
    public static string FormatReport(StyleTransferPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var sb = new StringBuilder();
        sb.AppendLine("ПРЕГЛЕД НА ТРАНСФЕР НА СТИЛОВЕ (само преглед – нищо не е записано)");
        sb.AppendLine(new string('=', 70));
        sb.AppendLine($"Статус на трансфера: [{plan.Status}]");
        sb.AppendLine(new string('-', 70));

        // Each side prints its folder, its model with how that model was determined, and the
        // number of populated slots across all banks.
        AppendSide(sb, "Изходен SET (само четене)", plan.Source);
        AppendSide(sb, "Целеви SET (не се променя)", plan.Target);

        sb.AppendLine();
        // A null Compatibility means Build skipped the check because a side had no explicit model.
        sb.AppendLine($"Съвместимост (TransferOrMerge): " +
                      (plan.Compatibility == null ? "не е оценена – липсва изричен модел" :
                       $"{plan.Compatibility.Status} – {plan.Compatibility.Message}"));
        var evidence = plan.Compatibility?.EvidenceReference;
        if (evidence != null)
            sb.AppendLine($"  Доказателство: {evidence}");

        sb.AppendLine();
        sb.AppendLine($"Избрани стилове: {plan.Items.Count}");
        foreach (var item in plan.Items)
        {
            // Collisions are matched to an item with ==, so one item can list several collisions
            // joined by semicolons. An item with none is shown as a free position.
            var itemCollisions = plan.Collisions.Where(c => c.Item == item).ToList();
            var where = itemCollisions.Count == 0
                ? "свободна позиция"
                : string.Join("; ", itemCollisions.Select(c => (c.Kind == StyleCollisionKind.SlotOccupied ? "ЗАЕТА позиция → " : "същото име → ") + c.TargetDescription));
            // Name and position are left-aligned and padded to 24 and 22 characters so rows line
            // up in a fixed-width view. Longer values are not cut.
            sb.AppendLine($"  • {item.StyleName,-24} {item.PositionLabel,-22} [{item.Confidence}] – {where}");
        }

        sb.AppendLine();
        sb.AppendLine("Зависимости и памет:");
        var dep = plan.Dependencies;
        // Dependencies is null when the source SET was not loaded or its folder was missing at
        // planning time; that case prints a single UNKNOWN line instead.
        if (dep != null)
        {
            var si = dep.SourceInventory;
            sb.AppendLine($"  Изходен SET на диска: {si.PcgFileCount} .PCG файла ({si.FormattedPcgSize}), {si.PcmFileCount} .PCM файла ({si.FormattedPcmSize}), {dep.SourceMultisampleFileCount} файла в MULTISMP");
            if (dep.ObservedSoundFiles != null && dep.ObservedSoundFiles.Count > 0)
            {
                sb.AppendLine($"    • Наблюдавани звукови банки на диска ({dep.ObservedSoundFiles.Count}): {string.Join(", ", dep.ObservedSoundFiles)}");
            }
            // This line prints when either list exists, treating a missing list as zero.
            if (dep.ObservedKmpFiles != null || dep.ObservedKsfFiles != null)
            {
                int kmp = dep.ObservedKmpFiles?.Count ?? 0;
                int ksf = dep.ObservedKsfFiles?.Count ?? 0;
                sb.AppendLine($"    • Наблюдавани мултисемпъл файлове в MULTISMP ({kmp + ksf}): {kmp} .KMP, {ksf} .KSF");
            }
            if (dep.ObservedPcmFiles != null && dep.ObservedPcmFiles.Count > 0)
            {
                sb.AppendLine($"    • Наблюдавани PCM wave файлове в PCM/ ({dep.ObservedPcmFiles.Count}): {string.Join(", ", dep.ObservedPcmFiles)}");
            }

            // Every stage prints its extracted, resolved and unresolved counts, using 0 for a null
            // list, so all four sections keep the same shape.
            sb.AppendLine("  Действителни зависимости на избраните стилове (STYLE → SOUND / DRUM KIT):");
            sb.AppendLine($"    • Извлечени референции: {dep.ReferencedSounds?.Count ?? 0}");
            sb.AppendLine($"    • Разрешени (VERIFIED): {dep.ResolvedSounds?.Count ?? 0}");
            sb.AppendLine($"    • Неразрешени (UNRESOLVED): {dep.UnresolvedReferences?.Count ?? 0}");

            sb.AppendLine("  Действителни зависимости SOUND / DRUM KIT → MULTISAMPLE (.KMP / .KSF):");
            sb.AppendLine($"    • Извлечени референции: {dep.ReferencedMultisamples?.Count ?? 0}");
            sb.AppendLine($"    • Разрешени (VERIFIED & налични на диска): {dep.ResolvedMultisamples?.Count ?? 0}");
            sb.AppendLine($"    • Неразрешени (UNRESOLVED): {dep.UnresolvedMultisamples?.Count ?? 0}");
            if (dep.MissingMultisampleFiles != null && dep.MissingMultisampleFiles.Count > 0)
            {
                sb.AppendLine($"    • Липсващи мултисемпъл файлове ({dep.MissingMultisampleFiles.Count}): {string.Join(", ", dep.MissingMultisampleFiles)}");
            }

            sb.AppendLine("  Действителни зависимости MULTISAMPLE (.KMP) → SAMPLE REFERENCES (.KSF):");
            sb.AppendLine($"    • Извлечени KSF референции: {dep.ReferencedKmpSamples?.Count ?? 0}");
            sb.AppendLine($"    • Разрешени (VERIFIED & налични на диска): {dep.ResolvedKmpSamples?.Count ?? 0}");
            sb.AppendLine($"    • Неразрешени (UNRESOLVED): {dep.UnresolvedKmpSamples?.Count ?? 0}");
            if (dep.MissingKsfFiles != null && dep.MissingKsfFiles.Count > 0)
            {
                sb.AppendLine($"    • Липсващи KSF семпъл файлове ({dep.MissingKsfFiles.Count}): {string.Join(", ", dep.MissingKsfFiles)}");
            }

            sb.AppendLine("  Действителни зависимости SAMPLE REFERENCES (.KSF) → PCM WAVE DATA:");
            sb.AppendLine($"    • Извлечени PCM референции: {dep.ReferencedPcmWaves?.Count ?? 0}");
            sb.AppendLine($"    • Разрешени (VERIFIED & проверен Wave размер): {dep.ResolvedPcmWaves?.Count ?? 0}");
            sb.AppendLine($"    • Неразрешени (UNRESOLVED): {dep.UnresolvedPcmWaves?.Count ?? 0}");
            if (dep.MissingPcmFiles != null && dep.MissingPcmFiles.Count > 0)
            {
                sb.AppendLine($"    • Липсващи PCM wave файлове ({dep.MissingPcmFiles.Count}): {string.Join(", ", dep.MissingPcmFiles)}");
            }
            // Unknown prints a number only for non-null counts, so these lines show UNKNOWN
            // whenever Build left a counter null for an incompletely resolved stage.
            sb.AppendLine($"  User Sounds за избраните стилове: {Unknown(dep.UserSoundsRequired)}");
            sb.AppendLine($"  Drum Kits за избраните стилове: {Unknown(dep.DrumKitsRequired)}");
            sb.AppendLine($"  Multisamples: {Unknown(dep.MultisamplesRequired)}");
            sb.AppendLine($"  KMP зони / семпли: {Unknown(dep.KmpZonesRequired)}");
            sb.AppendLine($"  PCM данни за пренос: {(dep.PcmBytesRequired.HasValue ? ExplorerItem.FormatBytes(dep.PcmBytesRequired.Value) : "UNKNOWN")}");
            sb.AppendLine($"  Дедупликирани зависимости (SHA-256): {Unknown(dep.DeduplicatedCount)}");
            sb.AppendLine($"  Документиран капацитет на целта: {dep.TargetDocumentedCapacity}");
            // Free memory in the target is never calculated; this line is fixed text.
            sb.AppendLine("  Необходимо разпределение / свободна памет в целта: UNKNOWN");
            if (dep.TargetDocumentationConflict != null)
                sb.AppendLine($"  {dep.TargetDocumentationConflict}");

            if (dep.Sha256IdenticalFiles is { Count: > 0 } sha256Identical)
            {
                sb.AppendLine($"  Криптографски идентични файлове в целта (SHA-256 match, {sha256Identical.Count}):");
                foreach (var f in sha256Identical)
                    sb.AppendLine($"    ✓ {f}");
            }
            if (dep.SameSizeDifferentContentFiles is { Count: > 0 } sameSize)
            {
                sb.AppendLine($"  Файлове с еднакъв размер, но РАЗЛИЧЕН SHA-256 (не са дубликати, {sameSize.Count}):");
                foreach (var f in sameSize)
                    sb.AppendLine($"    ≠ {f}");
            }

            // ----- верига на зависимостите и нерешени нива --------
            if (dep.DependencyChainStatus != null)
            {
                // This block prints only when the chain status is set, which Build does for every
                // preview it creates.
                sb.AppendLine();
                sb.AppendLine($"  Верига на зависимостите: {dep.DependencyChainStatus}");

                if (dep.UnresolvedDetails is { Count: > 0 } unresolved)
                {
                    sb.AppendLine("  Нерешени структурни нива:");
                    foreach (var detail in unresolved)
                        sb.AppendLine($"    • {detail}");
                }

                if (dep.DeduplicatedCandidateFiles is { Count: > 0 } dedupCandidates)
                {
                    sb.AppendLine($"  Кандидати за дедупликация в целта ({dedupCandidates.Count}):");
                    foreach (var f in dedupCandidates)
                        sb.AppendLine($"    ≈ {f}");
                }

                if (dep.MissingDependencies is { Count: > 0 } missingComponents)
                {
                    sb.AppendLine("  Липсващи ресурсни компоненти:");
                    foreach (var comp in missingComponents)
                        sb.AppendLine($"    ! {comp}");
                }
            }
        }
        else
        {
            sb.AppendLine("  UNKNOWN – изходният SET не е зареден.");
        }

        if (plan.Warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Предупреждения:");
            foreach (var w in plan.Warnings)
                sb.AppendLine($"  ! {w}");
        }

        sb.AppendLine();
        // The result line depends on CanExecute, while the blocker list is printed either way.
        // With Build's two fixed blockers, that list is never empty.
        sb.AppendLine(plan.CanExecute
            ? "Резултат: планът е изпълним."
            : "Резултат: ТРАНСФЕРЪТ Е БЛОКИРАН. Причини:");
        foreach (var b in plan.Blockers)
            sb.AppendLine($"  ✖ {b}");

        return sb.ToString();
    }

    /// <summary>
    /// Writes nothing. A plan that cannot execute gets a failure naming the count and text of its
    /// blockers. Any other plan still gets a failure, and both results carry null and 0 in their
    /// last two fields.
    /// </summary>
    public static StyleMergeResult ExecuteMerge(StyleTransferPlan plan, string outputDirectory)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (!plan.CanExecute)
            return new StyleMergeResult(false,
                $"Трансферът е блокиран ({plan.Blockers.Count} причини): {string.Join("; ", plan.Blockers)}",
                null, 0);

        return new StyleMergeResult(false,
            "Безопасният запис в нов изходен SET изисква завършен и сертифициран бинарен трансферен енджин.",
            null, 0);
    }

    // ----- помощни компоненти ----------------------------------------------

    private static void AppendSide(StringBuilder sb, string title, TransferSetSide side)
    {
        // Without a profile the model shows as UNKNOWN and its origin is not printed. Otherwise
        // the origin is turned into text, with an undetermined label for any other value.
        var modelText = side.Profile == null ? "UNKNOWN"
            : side.Profile.DisplayName + " (" + side.ModelSource switch
            {
                TransferModelSource.ReliablyDetected => "разпознат от файловете",
                TransferModelSource.UserSelected => "избран ръчно",
                _ => "неустановен"
            } + ")";
        // Sums the populated slots over all banks of the side's model.
        int populated = side.Model.Banks.Sum(b => b.PopulatedSlotsCount);
        sb.AppendLine($"{title}: {side.Model.SetFolderPath ?? "не е избран"}");
        sb.AppendLine($"  Модел: {modelText}; стилове: {populated}");
    }

    /// <summary>
    /// Null becomes the literal UNKNOWN and 0 prints as 0. Build passes null rather than 0 for an
    /// empty dedup count, so that line reads UNKNOWN.
    /// </summary>
    private static string Unknown(int? value) => value.HasValue ? value.Value.ToString() : "UNKNOWN";

    private static int CountFiles(string dir)
    {
        // Non-recursive count of files directly in dir; a missing folder or any listing error
        // gives 0.
        try { return Directory.Exists(dir) ? Directory.GetFiles(dir).Length : 0; }
        catch { return 0; }
    }

    private static string NormalizePath(string path)
    {
        // Returns the full path without trailing slashes, so "C:\A" and "C:\A\" compare equal. A
        // path that GetFullPath rejects is returned unchanged and compared as is.
        try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
        catch { return path; }
    }

    private static string ComputeFileSha256(string filePath)
    {
        try
        {
            // Opening with FileShare.Read lets other readers keep the file open. The hash comes
            // back as uppercase hex, and any failure gives an empty string, which callers treat as
            // no match.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = System.Security.Cryptography.SHA256.HashData(stream);
            return Convert.ToHexString(hash);
        }
        catch
        {
            return string.Empty;
        }
    }
}
