/*
 * Renames, moves and renumbers entries in a set's banks, where a bank is either a directory of
 * files (SOLMEREX) or a single KORF file; the kind is chosen by whether root plus the bank path
 * exists as a directory. Rename, Move, MoveToBank and Arrange first validate their input and
 * return a failed SetEditResult carrying one localized reason when they refuse. Otherwise they
 * stage the change in a new SetEditSession through file removals and additions, replaced items,
 * Touch marks and a Note, and then call Commit with the output options. For directory banks,
 * SolmerexEntries reads the folder through SetCatalog so slots match the catalog, and FileAt
 * rebuilds each file name at a new slot. StageRename and MoveSolmerexToBank stage only and leave
 * Commit to their caller.
 */
using System.Text.RegularExpressions;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// Set içindeki kayıtları yeniden adlandırma, taşıma ve sıralama. SOLMEREX klasörlerinde dosya adları,
/// KORF dosyalarında ise kayıtlar değiştirilir.
/// </summary>
public static class EntryEdit
{
    /// <summary>
    /// Limit for KORF names; it equals SoundNameLength, so a name that passes CheckName pads to
    /// exactly the 16 bytes RenameSoundBlock writes into a sound block.
    /// </summary>
    public const int MaxNameLength = 16;
    /// <summary>
    /// Applies when CheckName is called with solmerex true, which StageRename does for entries of
    /// directory banks.
    /// </summary>
    public const int MaxSolmerexNameLength = 24;

    private const int SoundNameOffset = 2;  // KORF ses bloğunda ad: 2. bayttan itibaren 16 bayt
    private const int SoundNameLength = 16;

    /// <summary>
    /// Returns null when the name is acceptable, otherwise the first localized reason found. The
    /// checks run in this order: blank, too long, outside printable ASCII (space through '~'), then
    /// file-name characters for directory banks only. Leading or trailing spaces pass here, so
    /// callers trim first. For example, a 17-character name is refused for a KORF bank but accepted
    /// for a directory bank.
    /// </summary>
    public static string? CheckName(string name, bool solmerex = false)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return Loc.T("Ad boş olamaz.");
        }

        var max = solmerex ? MaxSolmerexNameLength : MaxNameLength;
        if (name.Length > max)
        {
            return Loc.T("Ad en fazla {0} karakter olabilir.", max);
        }

        // Yalnız yazdırılabilir ASCII karakterlere izin verilir.
        if (name.Any(c => c < ' ' || c > '~'))
        {
            return Loc.T("Adda yalnızca Latin harfleri, rakamlar ve basit işaretler kullanılabilir.");
        }

        // SOLMEREX names become file names, so characters that file systems reject are refused as well.
        if (solmerex && name.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
        {
            return Loc.T("Ad dosya adında kullanılamayan bir işaret içeriyor.");
        }

        return null;
    }

    /// <summary>
    /// StageRename sets session whenever it returns null, which is what makes the null-forgiving
    /// Commit call hold. A missing KORF file surfaces as FileNotFoundException rather than as a
    /// failed result.
    /// </summary>
    public static SetEditResult Rename(string root, string bankRel, int slot, string newName, OutputOptions output)
        => StageRename(root, bankRel, slot, newName, out var session) ?? session!.Commit(output);

    // The session Rename commits, with the new name staged; the refusal instead when there is none.
    internal static SetEditResult? StageRename(string root, string bankRel, int slot, string newName, out SetEditSession? session)
    {
        // Cleared first so that a refusal from name validation hands back no session.
        session = null;
        // The bank is a SOLMEREX folder when the path is a directory. Otherwise it is opened as a KORF
        // file.
        var solmerex = Directory.Exists(Path.Combine(root, bankRel));
        // The trimmed value is both validated and stored, so "  Bass " is saved as "Bass".
        newName = newName.Trim();
        if (CheckName(newName, solmerex) is { } reason)
        {
            return Fail(reason);
        }

        // A session is created only once the name has passed, and both rename paths stage into it.
        session = new SetEditSession(root);
        return solmerex
            ? RenameSolmerex(session, root, bankRel, slot, newName)
            : RenameKorf(session, bankRel, slot, newName);
    }

    /// <summary>
    /// Renames every item at the slot, for example both halves of a two-part style, not just the
    /// first. The old name comes from the first matching item and is compared ordinally, so a
    /// change of case alone still counts as a change. Returns null on success so the caller
    /// commits.
    /// </summary>
    private static SetEditResult? RenameKorf(SetEditSession session, string bankRel, int slot, string newName)
    {
        var doc = session.Open(bankRel) ?? throw new FileNotFoundException(bankRel);
        var indices = doc.Items
            .Select((it, i) => (it, i))
            .Where(x => x.it.Slot == slot)
            .ToList();
        if (indices.Count == 0)
        {
            return Fail(Loc.T("Bu slotta kayıt yok."));
        }

        var oldName = indices[0].it.Name;
        if (string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            return Fail(Loc.T("Değişiklik yok."));
        }

        foreach (var (it, i) in indices)
        {
            var updated = it.WithName(newName);
            // Only sound items whose block is longer than 8 bytes go through RenameSoundBlock; all
            // other items get only WithName.
            if (it.Kind == KorfKind.Sound && it.Block.Length > 8)
            {
                // Sesin adı bloğun içinde de durur. Çözülemeyen öğeye dokunulmaz.
                updated = RenameSoundBlock(updated, oldName, newName);
            }

            doc.Items[i] = updated;
            // The slot is unchanged by a rename, so each kind is touched at its existing slot.
            session.Touch(bankRel, it.Kind, it.Slot);
        }

        // Slots are 0-based internally and shown 1-based in the note, so slot 4 appears as #5.
        session.Note(Loc.T("Yeniden adlandırıldı: {0} #{1} '{2}' → '{3}'", bankRel, slot + 1, oldName, newName));
        return null;
    }

    // Blok içindeki ad yalnızca eski adla gerçekten aynıysa değiştirilir: aynı konumda
    // başka anlamda bir değer olabilir.
    private static KorfItem RenameSoundBlock(KorfItem item, string oldName, string newName)
    {
        // Returns the item unchanged when decoding throws InvalidDataException or the decoded data
        // is shorter than 18 bytes. It also returns it unchanged when the stored name differs from
        // the old one after trailing spaces and NULs are stripped from both. For example, bytes
        // 2–17 holding "Piano" plus padding match oldName "Piano", and "Strings" padded with
        // spaces to 16 bytes is written over them. Padding is always spaces, even where the
        // original used NULs.
        byte[] raw;
        try
        {
            raw = item.Decode();
        }
        catch (InvalidDataException)
        {
            return item;
        }

        if (raw.Length < SoundNameOffset + SoundNameLength)
        {
            return item;
        }

        var current = System.Text.Encoding.Latin1.GetString(raw, SoundNameOffset, SoundNameLength).TrimEnd(' ', '\0');
        if (!string.Equals(current, oldName.TrimEnd(' ', '\0'), StringComparison.Ordinal))
        {
            return item;
        }

        // The write goes into a copy, which WithContent receives as the item's new content.
        var clone = (byte[])raw.Clone();
        System.Text.Encoding.Latin1.GetBytes(newName.PadRight(SoundNameLength)).CopyTo(clone, SoundNameOffset);
        return item.WithContent(clone);
    }

    // Dosya adındaki numara ve ayırıcı olduğu gibi korunur; yalnız ad kısmı değişir.
    private static SetEditResult? RenameSolmerex(SetEditSession session, string root, string bankRel, int slot, string newName)
    {
        // Looks the entry up by the slot the catalog assigned, not by the number in the file name.
        var entry = SolmerexEntries(root, bankRel).FirstOrDefault(e => e.Slot == slot);
        if (entry is null)
        {
            return Fail(Loc.T("Bu slotta kayıt yok."));
        }

        // For example, "05  Lead" with a two-space separator renamed to "Pad" becomes "05  Pad".
        // An unnumbered entry has an empty Number and Separator, so its file becomes just the new
        // name plus the extension.
        var newRel = Path.Combine(bankRel, entry.Number + entry.Separator + newName + entry.Extension);
        if (string.Equals(newRel, entry.Rel, StringComparison.Ordinal))
        {
            return Fail(Loc.T("Değişiklik yok."));
        }

        // The rename is staged as removing the old relative path and adding a file at the new path
        // whose content comes from the original file under root.
        session.RemoveRawFile(entry.Rel);
        session.PutRawFileFrom(newRel, Path.Combine(root, entry.Rel));
        session.Note(Loc.T("Yeniden adlandırıldı: {0} → {1}", entry.Rel, newRel));
        return null;
    }

    /// <summary>
    /// Checks run in order: sound category, same slot, then range. Only the target has an upper
    /// bound of 255, because KORF slots are stored as a byte via the (byte) cast in MoveKorf.
    /// </summary>
    public static SetEditResult Move(SetCategory category, string root, string bankRel, int from, int to, OutputOptions output)
    {
        // Sesler taşınmaz: stiller ve performance'lar onlara bank/numara ile bağlıdır.
        if (category == SetCategory.Sound)
        {
            return Fail(Loc.T("Sesler taşınamaz: stiller ve performance'lar onlara bank/numara ile bağlıdır."));
        }

        if (from == to)
        {
            return Fail(Loc.T("Değişiklik yok."));
        }

        if (from < 0 || to < 0 || to > 255)
        {
            return Fail(Loc.T("Geçersiz slot."));
        }

        var session = new SetEditSession(root);
        return Directory.Exists(Path.Combine(root, bankRel))
            ? MoveSolmerex(session, root, bankRel, from, to, output)
            : MoveKorf(session, category, bankRel, from, to, output);
    }

    /// <summary>
    /// Moves the slot's items when the target is empty and swaps the two slots when it is filled.
    /// The style capacity check runs before the check that the source slot is used.
    /// </summary>
    private static SetEditResult MoveKorf(SetEditSession session, SetCategory category, string bankRel, int from, int to, OutputOptions output)
    {
        var doc = session.Open(bankRel) ?? throw new FileNotFoundException(bankRel);

        // Stil bankının kapasitesi dışındaki bir slota taşınamaz.
        if (category == SetCategory.Style && to >= SetLayoutRules.StyleCapacity(doc, doc.Format))
        {
            return Fail(Loc.T("Bu bankta {0}. slot yok.", to + 1));
        }

        if (!doc.IsSlotUsed(from))
        {
            return Fail(Loc.T("Bu slotta kayıt yok."));
        }

        // The first item at each slot supplies the name for the note; a null displacedName selects
        // the "moved" wording over the "swapped" one.
        var movedName = doc.At(from).First().Name;
        var displacedName = doc.At(to).FirstOrDefault()?.Name;

        // Hedef slot boşsa kayıt taşınır, doluysa iki slot yer değiştirir.
        for (var i = 0; i < doc.Items.Count; i++)
        {
            // Each index is read once and tested with else-if against its original slot, so an
            // item moved into one slot is never swapped back in the same pass. Bank values are
            // kept.
            var it = doc.Items[i];
            if (it.Slot == from)
            {
                doc.Items[i] = it.WithBankSlot(it.Bank, (byte)to);
            }
            else if (it.Slot == to)
            {
                doc.Items[i] = it.WithBankSlot(it.Bank, (byte)from);
            }
            else
            {
                continue;
            }

            // Both slots are touched for each affected item's kind, since each slot's content
            // changes.
            session.Touch(bankRel, it.Kind, (byte)from);
            session.Touch(bankRel, it.Kind, (byte)to);
        }

        session.Note(displacedName is null
            ? Loc.T("Taşındı: {0} '{1}' #{2} → #{3}", bankRel, movedName, from + 1, to + 1)
            : Loc.T("Yer değiştirildi: {0} '{1}' #{2} ↔ '{3}' #{4}", bankRel, movedName, from + 1, displacedName, to + 1));
        return session.Commit(output);
    }

    private static SetEditResult MoveSolmerex(SetEditSession session, string root, string bankRel, int from, int to, OutputOptions output)
    {
        // Nothing at the target means a plain move; an entry there is moved to the source slot.
        var entries = SolmerexEntries(root, bankRel);
        var mover = entries.FirstOrDefault(e => e.Slot == from);
        if (mover is null)
        {
            return Fail(Loc.T("Bu slotta kayıt yok."));
        }

        var displaced = entries.FirstOrDefault(e => e.Slot == to);
        // The width comes from the mover and is used for both files. For example, mover "7 Lead"
        // at slot 6 moved to slot 11 becomes "12 Lead". The displaced "012 Pad" sent to slot 6
        // becomes "07 Pad", so its own three-digit width is not kept.
        var digits = Math.Max(2, mover.Number.Length);

        // Önce iki dosya da kaldırılır, sonra yeni numaralarıyla yeniden eklenir.
        session.RemoveRawFile(mover.Rel);
        if (displaced is not null)
        {
            session.RemoveRawFile(displaced.Rel);
        }

        session.PutRawFileFrom(
            Path.Combine(bankRel, mover.FileAt(to, digits)),
            Path.Combine(root, mover.Rel));
        if (displaced is not null)
        {
            session.PutRawFileFrom(
                Path.Combine(bankRel, displaced.FileAt(from, digits)),
                Path.Combine(root, displaced.Rel));
        }

        session.Note(displaced is null
            ? Loc.T("Taşındı: {0} '{1}' #{2} → #{3}", bankRel, mover.Name, from + 1, to + 1)
            : Loc.T("Yer değiştirildi: {0} '{1}' #{2} ↔ '{3}' #{4}", bankRel, mover.Name, from + 1, displaced.Name, to + 1));
        return session.Commit(output);
    }

    /// <summary>
    /// Slotu başka bankın bir slotuna taşır. Aynı bank verilirse <see cref="Move"/> çalışır.
    /// Hedefte kayıt varsa iki kayıt yer değiştirir.
    /// </summary>
    public static SetEditResult MoveToBank(SetCategory category, string root, string fromBank, int fromSlot, string toBank, int toSlot, OutputOptions output)
    {
        // Bank paths that differ only by case are treated as the same bank and handed to Move,
        // which performs its own checks.
        if (string.Equals(fromBank, toBank, StringComparison.OrdinalIgnoreCase))
        {
            return Move(category, root, fromBank, fromSlot, toSlot, output);
        }

        if (category == SetCategory.Sound)
        {
            return Fail(Loc.T("Sesler taşınamaz: stiller ve performance'lar onlara bank/numara ile bağlıdır."));
        }

        if (fromSlot < 0 || toSlot < 0 || toSlot > 255)
        {
            return Fail(Loc.T("Geçersiz slot."));
        }

        // A move between a directory bank and a KORF file is refused.
        var solmerexFrom = Directory.Exists(Path.Combine(root, fromBank));
        var solmerexTo = Directory.Exists(Path.Combine(root, toBank));
        if (solmerexFrom != solmerexTo)
        {
            return Fail(Loc.T("Geçersiz slot."));
        }

        var session = new SetEditSession(root);
        // MoveSolmerexToBank returns null on success, and only then is the session committed.
        return solmerexFrom
            ? MoveSolmerexToBank(session, root, fromBank, fromSlot, toBank, toSlot) ?? session.Commit(output)
            : MoveKorfToBank(session, category, fromBank, fromSlot, toBank, toSlot, output);
    }

    private static SetEditResult MoveKorfToBank(SetEditSession session, SetCategory category, string fromBank, int fromSlot, string toBank, int toSlot, OutputOptions output)
    {
        // Both files are opened in the same session, so both edits commit together; either missing
        // file throws.
        var source = session.Open(fromBank) ?? throw new FileNotFoundException(fromBank);
        var target = session.Open(toBank) ?? throw new FileNotFoundException(toBank);

        // Stil bankının kapasitesi dışındaki bir slota taşınamaz.
        if (category == SetCategory.Style && toSlot >= SetLayoutRules.StyleCapacity(target, target.Format))
        {
            return Fail(Loc.T("Bu bankta {0}. slot yok.", toSlot + 1));
        }

        if (source.Format != target.Format)
        {
            return Fail(Loc.T("Geçersiz slot."));
        }

        // Both item lists are captured before RemoveSlot runs, so they still hold the items
        // afterwards.
        var moving = source.Items.Where(i => i.Slot == fromSlot).ToList();
        if (moving.Count == 0)
        {
            return Fail(Loc.T("Bu slotta kayıt yok."));
        }

        var displaced = target.Items.Where(i => i.Slot == toSlot).ToList();

        // Moved items take the target's bank, falling back to a displaced item's bank and then to
        // the source's bank. Displaced items take the source's bank, falling back to the first
        // moved item's bank.
        var bankA = source.Bank ?? moving[0].Bank;
        var bankB = target.Bank ?? displaced.FirstOrDefault()?.Bank ?? bankA;
        // When the target has no bank and no items at all, bankB would only be the source's bank,
        // so the move is refused. A target with items but none at toSlot and no bank still falls
        // back to bankA.
        if (target.Bank is null && target.Items.Count == 0)
        {
            // Öğesi olmayan ve bankı bilinmeyen bir dosyanın bankı belirlenemez.
            return Fail(Loc.T("Geçersiz slot."));
        }

        SetLayoutRules.RemoveSlot(source, fromSlot);
        SetLayoutRules.RemoveSlot(target, toSlot);
        Put(target, moving.Select(i => i.WithBankSlot(bankB, (byte)toSlot)).ToList());
        if (displaced.Count > 0)
        {
            Put(source, displaced.Select(i => i.WithBankSlot(bankA, (byte)fromSlot)).ToList());
        }

        // İki parçalı stil kaydı birlikte yerleştirilir; diğer öğeler tek tek.
        void Put(KorfDocument doc, List<KorfItem> items)
        {
            // Items go through PutStyle only when they are exactly one StyleHeader and one Style;
            // any other mix goes through PutSingle one item at a time.
            var header = items.FirstOrDefault(i => i.Kind == KorfKind.StyleHeader);
            var style = items.FirstOrDefault(i => i.Kind == KorfKind.Style);
            if (header is not null && style is not null && items.Count == 2)
            {
                SetLayoutRules.PutStyle(doc, style, header);
            }
            else
            {
                foreach (var it in items)
                {
                    SetLayoutRules.PutSingle(doc, it);
                }
            }
        }

        // Each moved or displaced item's kind is touched at both positions in both banks.
        foreach (var it in moving)
        {
            session.Touch(fromBank, it.Kind, (byte)fromSlot);
            session.Touch(toBank, it.Kind, (byte)toSlot);
        }

        foreach (var it in displaced)
        {
            session.Touch(fromBank, it.Kind, (byte)fromSlot);
            session.Touch(toBank, it.Kind, (byte)toSlot);
        }

        // A source file left with no items, which happens when nothing was displaced back into it,
        // is removed from the set.
        if (source.Items.Count == 0)
        {
            session.RemoveFile(fromBank);
        }

        var name = moving[0].Name;
        session.Note(displaced.Count == 0
            ? Loc.T("Taşındı: '{0}' {1} #{2} → {3} #{4}", name, Path.GetFileNameWithoutExtension(fromBank), fromSlot + 1, Path.GetFileNameWithoutExtension(toBank), toSlot + 1)
            : Loc.T("Yer değiştirildi: '{0}' {1} #{2} ↔ '{3}' {4} #{5}", name, Path.GetFileNameWithoutExtension(fromBank), fromSlot + 1, displaced[0].Name, Path.GetFileNameWithoutExtension(toBank), toSlot + 1));
        return session.Commit(output);
    }

    // Stages the move in the session MoveToBank commits; the refusal instead when there is none.
    internal static SetEditResult? MoveSolmerexToBank(SetEditSession session, string root, string fromBank, int fromSlot, string toBank, int toSlot)
    {
        // Entries are read from each folder separately, so slot numbers follow each folder's own
        // catalog reading.
        var mover = SolmerexEntries(root, fromBank).FirstOrDefault(e => e.Slot == fromSlot);
        if (mover is null)
        {
            return Fail(Loc.T("Bu slotta kayıt yok."));
        }

        var displaced = SolmerexEntries(root, toBank).FirstOrDefault(e => e.Slot == toSlot);

        // Numaranın basamak sayısı taşınan dosyanınkine göre korunur.
        var digits = Math.Max(2, mover.Number.Length);
        session.RemoveRawFile(mover.Rel);
        if (displaced is not null)
        {
            session.RemoveRawFile(displaced.Rel);
        }

        // Both new files are named from the mover's width, and each lands in the other folder at
        // the other's slot.
        session.PutRawFileFrom(Path.Combine(toBank, mover.FileAt(toSlot, digits)), Path.Combine(root, mover.Rel));
        if (displaced is not null)
        {
            session.PutRawFileFrom(Path.Combine(fromBank, displaced.FileAt(fromSlot, digits)), Path.Combine(root, displaced.Rel));
        }

        // Folder names come from Path.GetFileName, and the note uses the "moved" wording even when
        // an entry was swapped.
        session.Note(Loc.T("Taşındı: '{0}' {1} #{2} → {3} #{4}", mover.Name, Path.GetFileName(fromBank), fromSlot + 1, Path.GetFileName(toBank), toSlot + 1));
        return null;
    }

    /// <summary>
    /// Eski→yeni slot eşlemesi üretir: <paramref name="sort"/> doğruysa kayıtlar kullanılan slotlara
    /// ada göre dizilir, değilse boşluklar kapatılarak baştan sıkıştırılır.
    /// Yalnız yeri değişen kayıtlar döner.
    /// </summary>
    public static IReadOnlyDictionary<int, int> ArrangeMap(IReadOnlyDictionary<int, string> names, bool sort)
    {
        // Example with sort true and names {3:"b", 7:"A", 9:"c"}: used is [3,7,9] and target is
        // [7,3,9] (case-insensitive, ties broken by slot), giving {7→3, 3→7}. With sort false the
        // same names give {3→0, 7→1, 9→2}. Empty names give an empty map, which Arrange refuses as
        // no change.
        var used = names.Keys.OrderBy(s => s).ToList();
        var target = sort
            ? names.OrderBy(p => p.Value, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Key).Select(p => p.Key).ToList()
            : used;

        var map = new Dictionary<int, int>();
        for (var i = 0; i < target.Count; i++)
        {
            var slot = sort ? used[i] : i;
            if (target[i] != slot)
            {
                map[target[i]] = slot;
            }
        }

        return map;
    }

    /// <summary>
    /// Bir bankın kayıtlarını verilen eski→yeni eşlemesine göre yeniden numaralar.
    /// Sonuçta bir slot iki kez kullanılacaksa işlem reddedilir.
    /// </summary>
    public static SetEditResult Arrange(SetCategory category, string root, string bankRel, IReadOnlyDictionary<int, int> map, OutputOptions output)
    {
        // All refusals come before anything is staged: sound category, empty map, then keys below
        // 0 or targets outside 0–255.
        if (category == SetCategory.Sound)
        {
            return Fail(Loc.T("Sesler taşınamaz: stiller ve performance'lar onlara bank/numara ile bağlıdır."));
        }

        if (map.Count == 0)
        {
            return Fail(Loc.T("Değişiklik yok."));
        }

        if (map.Any(m => m.Key < 0 || m.Value is < 0 or > 255))
        {
            return Fail(Loc.T("Geçersiz slot."));
        }

        var session = new SetEditSession(root);

        if (Directory.Exists(Path.Combine(root, bankRel)))
        {
            // Uniqueness is checked against the slots the catalog assigned, so a map onto a slot
            // held by an unmoved file is refused.
            var entries = SolmerexEntries(root, bankRel);
            if (!StaysUnique(entries.Select(e => e.Slot), map))
            {
                return Fail(Loc.T("Geçersiz slot."));
            }

            // Önce hareket eden dosyaların tamamı kaldırılır, sonra yeni numaralarıyla yazılır:
            // böylece yer değiştiren dosyalar birbirinin üzerine yazılmaz.
            var moving = entries.Where(e => map.ContainsKey(e.Slot)).ToList();
            foreach (var e in moving)
            {
                session.RemoveRawFile(e.Rel);
            }

            foreach (var e in moving)
            {
                session.PutRawFileFrom(
                    Path.Combine(bankRel, e.FileAt(map[e.Slot], Math.Max(2, e.Number.Length))),
                    Path.Combine(root, e.Rel));
            }

            session.Note($"{bankRel}: {moving.Count} entries moved to new numbers");
            return session.Commit(output);
        }
        else
        {
            var doc = session.Open(bankRel) ?? throw new FileNotFoundException(bankRel);
            // Slots are made distinct because several items can share one slot, such as a style's
            // two parts.
            if (!StaysUnique(doc.Items.Select(i => (int)i.Slot).Distinct(), map))
            {
                return Fail(Loc.T("Geçersiz slot."));
            }

            // Every target must fit the style capacity, even one whose key matches no item.
            if (category == SetCategory.Style && map.Values.Any(t => t >= SetLayoutRules.StyleCapacity(doc, doc.Format)))
            {
                return Fail(Loc.T("Geçersiz slot."));
            }

            var moved = 0;
            for (var i = 0; i < doc.Items.Count; i++)
            {
                var it = doc.Items[i];
                // Each item is looked up by its original slot and read once, so chained mappings
                // such as {3→7, 7→3} swap rather than cascade.
                if (!map.TryGetValue(it.Slot, out var to))
                {
                    continue;
                }

                doc.Items[i] = it.WithBankSlot(it.Bank, (byte)to);
                session.Touch(bankRel, it.Kind, it.Slot);
                session.Touch(bankRel, it.Kind, (byte)to);
                // This counts items rather than slots, while the note reports map.Count.
                moved++;
            }

            if (moved == 0)
            {
                return Fail(Loc.T("Bu slotta kayıt yok."));
            }

            session.Note($"{bankRel}: {map.Count} entries moved to new numbers");
            return session.Commit(output);
        }
    }

    /// <summary>
    /// Number keeps the original digits, for example "007", so its length sets the padding width
    /// callers pass to FileAt.
    /// </summary>
    private sealed record SolmerexEntry(int Slot, string Rel, string Number, string Separator, string Name, string Extension)
    {
        // The file name at another slot: a numbered file takes that slot's number, padded to the
        // given width; an unnumbered one (a Pa5X pad) keeps its name, as the catalog places it by name.
        public string FileAt(int slot, int digits)
            => (Number.Length == 0 ? "" : (slot + 1).ToString().PadLeft(digits, '0') + Separator) + Name + Extension;
    }

    /// <summary>
    /// Matches 1–3 leading digits and at least one whitespace character, kept exactly as the
    /// separator; the rest is the name, which may be empty. For example, "12 Bass" gives "12", " "
    /// and "Bass", while "1234 X" does not match.
    /// </summary>
    private static readonly Regex Numbered = new(@"^(?<n>\d{1,3})(?<sep>\s+)(?<name>.*)$");

    // Eşleme uygulandıktan sonra hiçbir slot iki kez kullanılmıyorsa doğru döner.
    internal static bool StaysUnique(IEnumerable<int> used, IReadOnlyDictionary<int, int> map)
    {
        var after = used.Select(s => map.TryGetValue(s, out var to) ? to : s).ToList();
        return after.Distinct().Count() == after.Count;
    }

    private static List<SolmerexEntry> SolmerexEntries(string root, string bankRel)
    {
        var result = new List<SolmerexEntry>();
        // A bank folder sits in its category's folder and the catalog reads it with that category's
        // extension; reading it the same way finds each file at the slot the catalog shows.
        var top = bankRel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        var (category, ext) = SetCatalog.SolmerexExtensions.FirstOrDefault(e => SetCatalog.Layout[e.Key].Folders.Contains(top, StringComparer.OrdinalIgnoreCase));
        if (ext is null)
        {
            return result;
        }

        foreach (var entry in SetCatalog.ReadFolderBank(category, Path.Combine(root, bankRel), ext).Entries.Values)
        {
            var file = entry.FilePath;
            // Relative paths are rebuilt from the bank path and the file name, which is the form
            // the session's raw-file calls take.
            var rel = Path.Combine(bankRel, Path.GetFileName(file));
            var m = Numbered.Match(Path.GetFileNameWithoutExtension(file));
            // A file the catalog did not place by its number (no number, number 0, or a number
            // another file took) keeps no number: its whole stem is its name.
            if (!m.Success || !int.TryParse(m.Groups["n"].Value, out var number) || number - 1 != entry.Slot)
            {
                result.Add(new SolmerexEntry(entry.Slot, rel, "", "", Path.GetFileNameWithoutExtension(file), Path.GetExtension(file)));
                continue;
            }

            result.Add(new SolmerexEntry(entry.Slot, rel,
                m.Groups["n"].Value, m.Groups["sep"].Value, m.Groups["name"].Value,
                Path.GetExtension(file)));
        }

        return result;
    }

    /// <summary>
    /// Every refusal in this class goes through here, carrying exactly one issue.
    /// </summary>
    private static SetEditResult Fail(string why) => new() { Success = false, Issues = [why] };
}
