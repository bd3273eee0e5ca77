/*
 * Plans and applies copying entries from one bank file to another, possibly in another SET folder,
 * and deletes entries from a bank. Plan loads the source bank and the target bank if one exists,
 * and works out the target's bank number and index format. It then checks the inputs and gives
 * each requested source slot a target slot. Problems go into the plan's Errors instead of being
 * thrown. Apply passes the plan to Stage, which reloads the source from disk and writes into a
 * SetEditSession that is then committed. EntryDelete removes every item in the given slots and
 * drops the file once it is empty.
 */
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

public static class EntryTransfer
{
    public static SoundTransferPlan Plan(string sourceRoot, string sourceBank,
                                         IReadOnlyList<int> slots, string targetRoot, string targetBank,
                                         int startSlot, bool overwrite, int? targetCapacity = null)
    {
        // Both roots are made absolute so that the same-SET comparisons further down compare like
        // with like.
        sourceRoot = Path.GetFullPath(sourceRoot);
        targetRoot = Path.GetFullPath(targetRoot);

        var source = StyleTransfer.TryLoad(Path.Combine(sourceRoot, sourceBank), out var sourceError);
        var targetFile = Path.Combine(targetRoot, targetBank);
        var target = File.Exists(targetFile) ? StyleTransfer.TryLoad(targetFile, out _) : null;
        // A new file takes its bank number from the files beside it; failing that, and only when no file of its
        // family is in the target folder, from the same bank in the source SET.
        byte? derived = target is not null ? null : SetLayoutRules.BankNumberForNewFile(targetRoot, targetBank);
        byte? bank = target?.Bank ?? derived
                     ?? (target is not null || SetLayoutRules.HasFamilyFile(targetRoot, targetBank)
                         ? (byte?)null
                         : SetLayoutRules.BankNumberFromSource(sourceRoot, targetBank));
        // The extension is upper-cased, so ".prf" and ".PRF" count as the same type.
        var ext = Path.GetExtension(sourceBank).ToUpperInvariant();
        // The layout follows the folder's existing data (a new file piggybacks on a sibling); if there is
        // nothing to lean on, the source's own format is used.
        var format = target?.Format ?? SetLayoutRules.FormatOfSiblings(targetRoot, targetBank) ?? source?.Format ?? KorfIndexFormat.Unknown;

        var plan = new SoundTransferPlan
        {
            SourceRoot = sourceRoot, SourceBank = sourceBank,
            TargetRoot = targetRoot, TargetBank = targetBank,
            Format = format,
            TargetBankByte = bank ?? 0
        };

        // Each check returns at once, so a plan carries at most one of these fatal errors.
        if (ext != Path.GetExtension(targetBank).ToUpperInvariant()) { plan.Errors.Add(Loc.T("Kaynak ve hedef aynı türde olmalı.")); return plan; }
        if (source is null) { plan.Errors.Add(Loc.T("Kaynak bank okunamadı: {0} {1}", sourceBank, sourceError!)); return plan; }
        if (File.Exists(targetFile) && target is null) { plan.Errors.Add(Loc.T("Hedef bank okunamadı: {0}", targetBank)); return plan; }
        if (bank is null)
        {
            plan.Errors.Add(Loc.T("{0}: bank numarası bilinmiyor (komşu dosyalardan çıkarılamadı).", targetBank));
            return plan;
        }
        // The format may have come from the siblings or from the source, so this only fails when
        // an existing target or its siblings disagree with the source.
        if (format != source.Format)
        { plan.Errors.Add(Loc.T("Index formatları farklı (kaynak {0}, hedef {1}).", source.Format, format)); return plan; }

        if (target is null)
        {
            plan.Warnings.Add(derived is not null
                ? Loc.T("{0} yeni oluşturulacak (bank numarası 0x{1:X2}, komşu dosyalardan çıkarıldı).", targetBank, bank)
                : Loc.T("{0} yeni oluşturulacak (bank numarası 0x{1:X2}, kaynak SET'teki aynı bankdan).", targetBank, bank));
        }
        // These warnings apply only across SETs; within one root the referenced slots hold the
        // same content.
        if (ext == ".PRF" && !string.Equals(sourceRoot, targetRoot, StringComparison.OrdinalIgnoreCase))
        {
            plan.Warnings.Add(Loc.T("Performance'ların seçtiği kullanıcı sesleri aktarılmaz: hedef SET'te aynı slotlarda farklı sesler olabilir."));
        }
        else if (ext == ".PAD" && !string.Equals(sourceRoot, targetRoot, StringComparison.OrdinalIgnoreCase))
        {
            plan.Warnings.Add("The sounds a pad uses are not carried over: in the target SET the same places may hold different sounds.");
        }

        // Capacity is 8 slots, or 48 once the target already uses slots past 8; a caller may give its own,
        // and it never drops below the slots already present.
        var structure = (target is not null && target.Items.Any(i => i.Slot >= 8)) ? 48 : 8;
        // used is the highest slot plus one. With items at 0 and 12, used is 13, structure is 48,
        // and capacity is 48; a caller value of 10 still gives 13.
        var used = target?.Items.Count > 0 ? target.Items.Max(i => i.Slot) + 1 : 0;
        // A targetCapacity of zero, a negative value or null falls back to the structural size.
        var capacity = Math.Max(targetCapacity is > 0 ? targetCapacity.Value : structure, used);
        var sameBank = string.Equals(sourceRoot, targetRoot, StringComparison.OrdinalIgnoreCase)
                       && string.Equals(sourceBank, targetBank, StringComparison.OrdinalIgnoreCase);
        var occupied = target?.Items.Select(i => (int)i.Slot).ToHashSet() ?? new HashSet<int>();
        var reserved = new HashSet<int>();
        var next = startSlot;

        foreach (var slot in slots)
        {
            var item = source.Items.FirstOrDefault(i => i.Slot == slot);
            if (item is null) { plan.Errors.Add(Loc.T("Kaynak slot {0} boş.", slot + 1)); continue; }

            var target0 = next;
            // With overwrite set, target0 is simply next. Without it, slots already filled or
            // given out earlier in this plan are skipped. For example, starting at 2 with 2 and 3
            // occupied gives 4, and next becomes 5.
            if (!overwrite) while (target0 < capacity && (occupied.Contains(target0) || reserved.Contains(target0))) target0++;
            // next advances before the checks below, so a skipped item still uses up its position
            // in the run.
            next = target0 + 1;

            if (target0 >= capacity) { plan.Errors.Add(Loc.T("'{0}': hedef bankta yer yok (kapasite {1}).", item.Name, capacity)); continue; }
            // An item copied onto its own slot in the same bank would change nothing, so it is
            // left out of the plan and no error is added.
            if (sameBank && target0 == slot) continue;

            reserved.Add(target0);
            // The name is only used for the warning and for SoundPlanItem.Overwrites, which Stage
            // writes into its note.
            var victim = occupied.Contains(target0) ? target!.Items.First(i => i.Slot == target0).Name : null;
            var itemWarnings = new List<string>();
            if (victim is not null) itemWarnings.Add(Loc.T("'{0}' üzerine yazılacak", victim));
            plan.Items.Add(new SoundPlanItem(slot, item.Name, target0, victim, itemWarnings));
        }

        return plan;
    }

    public static SetEditResult Apply(SoundTransferPlan plan, OutputOptions output) => Stage(plan).Commit(output);

    // The target session Apply commits, with the plan's entries put in.
    internal static SetEditSession Stage(SoundTransferPlan plan)
    {
        // Stage throws instead of returning a partial session, because a plan with errors or with
        // no items cannot be applied.
        if (!plan.CanApply) throw new InvalidOperationException(string.Join("; ", plan.Errors));

        var session = new SetEditSession(plan.TargetRoot);
        var source = KorfDocument.Load(Path.Combine(plan.SourceRoot, plan.SourceBank));
        var target = session.OpenOrCreate(plan.TargetBank, () => KorfDocument.CreateEmpty(plan.Format));

        foreach (var it in plan.Items)
        {
            var item = source.Items.Single(i => i.Slot == it.SourceSlot);
            // WithBankSlot gives the copied item the target's bank number and slot before it is
            // put into the target document.
            SetLayoutRules.PutSingle(target, item.WithBankSlot(plan.TargetBankByte, (byte)it.TargetSlot));
            session.Touch(plan.TargetBank, item.Kind, (byte)it.TargetSlot);
            session.Note($"'{it.Name}': {plan.SourceBank} #{it.SourceSlot + 1} → {plan.TargetBank} #{it.TargetSlot + 1}"
                         + (it.Overwrites is not null ? Loc.T(" (üzerine yazıldı: '{0}')", it.Overwrites) : ""));
        }
        return session;
    }
}

public static class EntryDelete
{
    public static SetEditResult Apply(string root, string bankFile, IReadOnlyCollection<int> slots, OutputOptions output)
    {
        var session = new SetEditSession(root);
        // Open returning null means the file is missing, which is reported as an exception instead
        // of an empty result.
        var bank = session.Open(bankFile) ?? throw new FileNotFoundException(bankFile);

        // Distinct keeps a slot that is listed twice from being processed and noted twice.
        foreach (var slot in slots.Distinct())
        {
            var removed = bank.Items.Where(i => i.Slot == slot).ToList();
            if (removed.Count == 0) continue;
            // When several items share a slot, the note uses the Style entry's name if one exists,
            // otherwise the first item's name.
            var name = removed.FirstOrDefault(i => i.Kind == KorfKind.Style)?.Name ?? removed[0].Name;
            SetLayoutRules.RemoveSlot(bank, slot);
            foreach (var it in removed) session.Touch(bankFile, it.Kind, it.Slot);
            session.Note($"Silindi: {bankFile} #{slot + 1} '{name}'");
        }

        // A bank left with no items is removed from the set instead of being written back empty.
        if (bank.Items.Count == 0) session.RemoveFile(bankFile);
        return session.Commit(output);
    }
}
