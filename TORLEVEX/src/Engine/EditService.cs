/*
 * Builds previewable edit plans for entries of an opened SET: rename, swap within a bank, move to
 * another bank, and delete. Each public method validates its inputs, writes one readable line per
 * change, and passes those lines with any warnings and errors to Make, which wraps them in an
 * EditPlan. The real change is deferred to an apply delegate that receives OutputOptions. Whether
 * a bank exists as a directory under the set root decides between the folder path (EntryEdit,
 * StyleDelete) and the batch or file path (EntryBatch, EntryDelete).
 */
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
namespace TORLEVEX.Engine;

/// <summary>Edit actions over a SET, each with its own plan.</summary>
public static class EditService
{
    /// <summary>
    /// Shared refusal text for swapping or moving entries whose category is Sound.
    /// </summary>
    private const string NoSounds =
        "Sounds cannot be moved or swapped: styles and keyboard sets point to them by bank and number, a move would silently change what they play.";

    private static EditPlan Make(string headline, OpenedSet set, string pipeline,
        IReadOnlyList<string> lines, IReadOnlyList<string> warnings, IReadOnlyList<string> errors,
        Func<OutputOptions, SetEditResult> apply)
    {
        // Source and target roots are both the set root, since edits stay inside one set. Each
        // preview line becomes a CopyLine keyed by its position on both sides, so two lines yield
        // CopyLines 0 and 1.
        var plan = new CopyPlan(pipeline, set.Root, set.Root,
            lines.Select((t, i) => new CopyLine(i, t, i, null, [])).ToList(),
            warnings, errors, false, null, apply);
        return new EditPlan(headline, plan, lines);
    }

    /// <summary>
    /// The plan carries no lines and a single error, and its apply throws with that same message,
    /// so it can be shown but not run.
    /// </summary>
    private static EditPlan Refused(string headline, OpenedSet set, string pipeline, string error) =>
        Make(headline, set, pipeline, [], [], [error], _ => throw new InvalidOperationException(error));

    /// <summary>
    /// Falls back to "?" when the bank is null or the slot has no catalog entry, so preview lines
    /// still render.
    /// </summary>
    private static string NameOf(CatalogBank? bank, int slot) =>
        bank is not null && bank.Entries.TryGetValue(slot, out var entry) ? entry.Name : "?";

    /// <summary>Renames an entry in place, at its own slot.</summary>
    public static EditPlan Rename(OpenedSet set, SetItem item, string newName)
    {
        // A bank present as a directory counts as a style folder, and the flag selects the name
        // rules that CheckName applies.
        var style = Directory.Exists(Path.Combine(set.Root, item.BankRel));
        var check = EntryEdit.CheckName(newName, style);
        var headline = $"Rename '{item.Name}' to '{newName}'";
        // A non-null result from CheckName is itself the refusal message.
        if (check is not null) return Refused(headline, set, "rename", check);

        // Slots are zero-based internally and shown one-based. The new name is trimmed both in the
        // preview and when applied.
        return Make(headline, set, "rename",
            [$"{item.BankName}, slot {item.Slot + 1}:  {item.Name}  →  {newName.Trim()}"],
            [], [], o => EntryEdit.Rename(set.Root, item.BankRel, item.Slot, newName.Trim(), o));
    }

    /// <summary>Swaps two entries inside one bank.</summary>
    public static EditPlan Swap(OpenedSet set, SetItem a, SetItem b)
    {
        var headline = $"Swap '{a.Name}' and '{b.Name}'";
        if (a.Category == SetCategory.Sound) return Refused(headline, set, "swap", NoSounds);
        // Bank paths are compared ordinally, ignoring case.
        if (!string.Equals(a.BankRel, b.BankRel, StringComparison.OrdinalIgnoreCase))
            return Refused(headline, set, "swap",
                "Swap works inside one bank. Use Cut and Paste here to move an item to another bank.");

        return Make(headline, set, "swap",
            [$"{a.BankName}:  slot {a.Slot + 1} ({a.Name})  ↔  slot {b.Slot + 1} ({b.Name})"],
            [], [], o => EntryEdit.Move(a.Category, set.Root, a.BankRel, a.Slot, b.Slot, o));
    }

    /// <summary>Moves items to another bank, starting at a slot. The keyboard's own Cut and Paste.</summary>
    public static EditPlan Move(OpenedSet set, SetCategory category, string fromBankRel,
        IReadOnlyList<int> slots, string toBankRel, int startSlot)
    {
        var headline = $"Move {slots.Count} item(s)";
        if (category == SetCategory.Sound) return Refused(headline, set, "move", NoSounds);

        // Banks are matched by exact equality of their relative path.
        var from = set.Banks(category).FirstOrDefault(b => set.RelPath(b) == fromBankRel);
        var to = set.Banks(category).FirstOrDefault(b => set.RelPath(b) == toBankRel);
        if (from is null || to is null)
            return Refused(headline, set, "move", "That bank was not found in this SET.");

        var style = Directory.Exists(Path.Combine(set.Root, fromBankRel));
        // Slots are sorted ascending, so a selection of 5 and 2 is planned as 2 then 5.
        var order = slots.OrderBy(s => s).ToList();

        if (!style)
        {
            var plan = EntryBatch.Plan(set.Root, category,
                order.Select(s => new EntryAddress(fromBankRel, s)).ToList(),
                EntryBatchMode.Move, toBankRel, startSlot);
            // A change with no target slot is shown as slot 1, because the null is replaced by 0
            // before one is added.
            var lines = plan.Changes.Select(c =>
                $"{NameOf(from, c.Source.Slot)}:  {from.FileName} slot {c.Source.Slot + 1}  →  {to.FileName} slot {(c.Target?.Slot ?? 0) + 1}"
                + (c.SwapsWith is null ? "" : $"   (swaps with {c.SwapsWith})")).ToList();
            return Make(headline, set, "move", lines, plan.Warnings, plan.Errors,
                o => EntryBatch.Apply(plan, o));
        }

        // Directory banks accept exactly one slot per move, so an empty selection is refused here
        // as well.
        if (order.Count != 1) return Refused(headline, set, "move", "In a Pa5X SOLMEREX, Cut moves one item at a time.");

        var src = order[0];
        // The swap note appears only when the target slot is occupied and is not the source
        // itself. Moving slot 3 onto slot 3 in the same bank shows no note.
        var occupant = to.Entries.TryGetValue(startSlot, out var o0) && (fromBankRel != toBankRel || src != startSlot)
            ? $"   (swaps with {o0.Name})" : "";
        return Make(headline, set, "move",
            [$"{NameOf(from, src)}:  {from.FileName} slot {src + 1}  →  {to.FileName} slot {startSlot + 1}{occupant}"],
            [], [],
            o => EntryEdit.MoveToBank(category, set.Root, fromBankRel, src, toBankRel, startSlot, o));
    }

    /// <summary>Deletes items, optionally taking the sounds only they use.</summary>
    public static EditPlan Delete(OpenedSet set, SetCategory category, string bankRel,
        IReadOnlyList<int> slots, bool withSounds)
    {
        var bank = set.Banks(category).FirstOrDefault(b => set.RelPath(b) == bankRel);
        var what = $"Delete {slots.Count} item(s)" + (withSounds ? " and the sounds only they use" : "");

        // Sound banks stored as directories are refused. File banks are deleted through
        // EntryDelete. If the bank is not found, the lines show an empty file name and "?".
        if (category == SetCategory.Sound)
        {
            if (Directory.Exists(Path.Combine(set.Root, bankRel)))
                return Refused(what, set, "delete", "Sounds of a Pa5X SOLMEREX cannot be deleted here.");

            return Make(what, set, "delete",
                slots.OrderBy(s => s).Select(s => $"{bank?.FileName}, slot {s + 1}:  {NameOf(bank, s)}").ToList(),
                ["Styles and keyboard sets that use a deleted sound will play something else. Check with Fix sounds first."],
                [], o => EntryDelete.Apply(set.Root, bankRel, slots, o));
        }

        // withSounds is passed to StyleDelete.Plan, so any sound removals it returns are listed
        // after the entry lines.
        var p = StyleDelete.Plan(category, set.Root, bankRel, slots, withSounds);
        // A fresh list is built so the sound lines can be appended without changing p.Entries.
        var lines = p.Entries.Select(e => e).ToList();
        lines.AddRange(p.Sounds.Select(s => $"sound also removed: {s.Name}  ({s.BankFile}, slot {s.Slot + 1})"));
        var warnings = p.Warnings.ToList();
        // Sounds still used elsewhere are only counted in a warning and are not listed.
        if (p.Shared.Count > 0) warnings.Add($"{p.Shared.Count} sound(s) stay because something else still uses them.");
        return Make(what, set, "delete", lines, warnings, p.Errors, o => StyleDelete.Apply(p, o));
    }
}
