/*
 * Plans and applies moving single sounds between sound banks, using the same slot-assignment loop
 * as EntryTransfer.Plan. It differs in four ways: the bank number comes only from an existing
 * target or from the file name, capacity is the fixed SetLayoutRules.SoundCapacity, drum and
 * melodic banks may not be mixed, and copies to another SET get RAM warnings. These warnings are
 * built from the target SET's RAM.KMP multisample table and its user bank layout. Apply writes the
 * planned items into a SetEditSession and commits it.
 */
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

// A single sound moved to another bank/slot (entry level — without dragging the styles around).
public sealed record SoundPlanItem(int SourceSlot, string Name, int TargetSlot, string? Overwrites, IReadOnlyList<string> Warnings);

/// <summary>
/// Holds the result of both Plan methods. CanApply needs no errors and at least one item, so a plan
/// whose every sound stayed on its own slot cannot be applied.
/// </summary>
public sealed class SoundTransferPlan
{
    public string SourceRoot { get; init; } = "";
    public string SourceBank { get; init; } = "";
    public string TargetRoot { get; init; } = "";
    public string TargetBank { get; init; } = "";
    public KorfIndexFormat Format { get; init; }
    /// <summary>
    /// This is 0 when the bank number is unknown, but Plan then records an error, so CanApply is
    /// false.
    /// </summary>
    public byte TargetBankByte { get; init; }

    public List<SoundPlanItem> Items { get; } = new();
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();

    public bool CanApply => Errors.Count == 0 && Items.Count > 0;
}

public static class SoundTransfer
{
    public static SoundTransferPlan Plan(string sourceRoot, string sourceBank,
                                         IReadOnlyList<int> slots, string targetRoot, string targetBank,
                                         int startSlot, bool overwrite)
    {
        sourceRoot = Path.GetFullPath(sourceRoot);
        targetRoot = Path.GetFullPath(targetRoot);

        var source = StyleTransfer.TryLoad(Path.Combine(sourceRoot, sourceBank), out var sourceError);
        var targetFile = Path.Combine(targetRoot, targetBank);
        var target = File.Exists(targetFile) ? StyleTransfer.TryLoad(targetFile, out _) : null;
        // With no target file, the number comes only from the file name; neighbouring files and
        // the source SET are not consulted.
        var bank = target?.Bank ?? SetLayoutRules.KnownSoundBank(Path.GetFileName(targetBank));

        var plan = new SoundTransferPlan
        {
            SourceRoot = sourceRoot, SourceBank = sourceBank,
            TargetRoot = targetRoot, TargetBank = targetBank,
            Format = target?.Format ?? source?.Format ?? KorfIndexFormat.Unknown,
            TargetBankByte = bank ?? 0
        };

        if (source is null) { plan.Errors.Add(Loc.T("Kaynak bank okunamadı: {0} {1}", sourceBank, sourceError!)); return plan; }
        if (File.Exists(targetFile) && target is null) { plan.Errors.Add(Loc.T("Hedef bank okunamadı: {0}", targetBank)); return plan; }
        if (bank is null) { plan.Errors.Add(Loc.T("{0}: bank numarası bilinmiyor.", targetBank)); return plan; }
        // Unlike EntryTransfer, the format is only compared when the target exists, since a new
        // file takes the target's or the source's format.
        if (target is not null && target.Format != source.Format)
        { plan.Errors.Add(Loc.T("Index formatları farklı (kaynak {0}, hedef {1}).", source.Format, target.Format)); return plan; }

        var sourceDrum = SetLayoutRules.IsDrumBankFile(sourceBank);
        var targetDrum = SetLayoutRules.IsDrumBankFile(targetBank);
        // Both sides must be drum banks or both melodic, judged by their file names.
        if (sourceDrum != targetDrum) { plan.Errors.Add(Loc.T("Davul seti ile melodik ses bankları arasında kopyalanamaz.")); return plan; }

        // The table and layout are read once from the target root and reused for every item's RAM
        // warnings.
        var kmp = KmpMultisampleTable.LoadFromKmpFile(Path.Combine(targetRoot, "MULTISMP", "RAM.KMP"));
        var pa800 = UserBankMap.For(targetRoot).Layout == SoundBankLayout.Pa800;

        // Within the same SET no RAM warnings are needed; a sound staying on its own slot in the same bank is skipped.
        var sameBank = string.Equals(sourceRoot, targetRoot, StringComparison.OrdinalIgnoreCase);

        var occupied = target is null ? new HashSet<int>() : target.Items.Select(i => (int)i.Slot).ToHashSet();
        var reserved = new HashSet<int>();
        var next = startSlot;

        foreach (var slot in slots)
        {
            var item = source.Items.FirstOrDefault(i => i.Slot == slot);
            if (item is null) { plan.Errors.Add(Loc.T("Kaynak slot {0} boş.", slot + 1)); continue; }

            var target0 = next;
            // The loop is the same as in EntryTransfer, but capped at the fixed sound capacity
            // instead of a per-bank value.
            if (!overwrite) while (target0 < SetLayoutRules.SoundCapacity && (occupied.Contains(target0) || reserved.Contains(target0))) target0++;
            next = target0 + 1;

            if (target0 >= SetLayoutRules.SoundCapacity) { plan.Errors.Add(Loc.T("'{0}': hedef bankta yer yok (kapasite {1}).", item.Name, SetLayoutRules.SoundCapacity)); continue; }
            // Skipping needs both the same root and the same bank file; the same root alone only
            // turns off RAM warnings.
            if (sameBank && string.Equals(sourceBank, targetBank, StringComparison.OrdinalIgnoreCase) && target0 == slot) continue;

            reserved.Add(target0);
            var victim = occupied.Contains(target0) ? target!.Items.First(i => i.Slot == target0).Name : null;
            // Warnings are only built across SETs. The list must be mutable because the overwrite
            // warning is inserted next.
            var itemWarnings = sameBank ? new List<string>() : StyleTracks.RamWarnings(item, targetDrum, kmp, pa800);
            // The overwrite warning is put first, ahead of any RAM warnings.
            if (victim is not null) itemWarnings.Insert(0, Loc.T("'{0}' sesinin üzerine yazılacak; onu kullanan stiller bu sesi çalacak", victim));
            plan.Items.Add(new SoundPlanItem(slot, item.Name, target0, victim, itemWarnings));
        }

        return plan;
    }

    public static SetEditResult Apply(SoundTransferPlan plan, OutputOptions output)
    {
        // Apply throws if the plan has errors or no items.
        if (!plan.CanApply) throw new InvalidOperationException(string.Join("; ", plan.Errors));

        var session = new SetEditSession(plan.TargetRoot);
        var source = KorfDocument.Load(Path.Combine(plan.SourceRoot, plan.SourceBank));
        var target = session.OpenOrCreate(plan.TargetBank, () => KorfDocument.CreateEmpty(plan.Format));

        foreach (var it in plan.Items)
        {
            var item = source.Items.Single(i => i.Slot == it.SourceSlot);
            SetLayoutRules.PutSingle(target, item.WithBankSlot(plan.TargetBankByte, (byte)it.TargetSlot));
            session.Touch(plan.TargetBank, item.Kind, (byte)it.TargetSlot);
            // Each item's warnings go into the session note, so they stay attached to the change
            // in the committed result.
            session.Note($"Ses '{it.Name}': {plan.SourceBank} #{it.SourceSlot + 1} → {plan.TargetBank} #{it.TargetSlot + 1}"
                         + (it.Warnings.Count > 0 ? " — " + string.Join("; ", it.Warnings) : ""));
        }
        return session.Commit(output);
    }
}
