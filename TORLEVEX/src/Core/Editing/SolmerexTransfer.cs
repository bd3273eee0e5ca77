using System.IO;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// Pa5X SOLMEREX banks.
///
/// Every record of a .SOLMEREX bank is copied as a whole file: header, block
/// structure and name travel with it.
///
/// Pa800 SET &lt;-> Pa5X SOLMEREX is out of scope: the two formats do not store
/// the same things, and pretending they do would be the kind of silent
/// corruption this tool refuses to commit.
///
/// Two planes to keep apart: SOURCE paths are what was read (they live in
/// the loaded catalog), TARGET paths are what gets written — always under
/// the edited copy, never into the read-only source KSD.
/// </summary>
public static class SolmerexTransfer
{
    /// <summary>
    /// Slots are 0-based, so a destination must lie in 0..39; display numbers add 1.
    /// </summary>
    public const int BankCapacity = 40; // Pa5X manual (Stili Seçme)

    /// <summary>
    /// Pad files carry no slot prefix in their name; every other category is numbered.
    /// </summary>
    static bool Numbered(SetCategory category) => category != SetCategory.Pad;

    /// <summary>
    /// Builds a plan without writing anything. Problems go into Errors per slot instead of
    /// throwing, so one bad slot does not drop the rest.
    /// </summary>
    public static SolmerexTransferPlan Plan(SetCategory category, string sourceRoot, string sourceBank,
        IReadOnlyList<int> slots, string targetRoot, string targetBank, int startSlot, bool overwrite,
        bool copySoundLibrary = false, bool bringSounds = false)
    {
        // Normalised so that a relative and an absolute path to the same folder count as one set.
        sourceRoot = Path.GetFullPath(sourceRoot);
        targetRoot = Path.GetFullPath(targetRoot);
        var otherSet = !string.Equals(sourceRoot, targetRoot, StringComparison.OrdinalIgnoreCase);
        // Sound options only apply across sets. Bringing sounds is dropped when the whole library
        // is copied, since the library already contains them.
        var plan = new SolmerexTransferPlan
        {
            Category = category,
            SourceRoot = sourceRoot,
            TargetRoot = targetRoot,
            TargetBank = targetBank,
            CopySoundLibrary = copySoundLibrary && otherSet,
            BringSounds = bringSounds && otherSet && !copySoundLibrary,
        };

        if (!SetCatalog.SolmerexExtensions.TryGetValue(category, out var ext))
        {
            plan.Errors.Add(Loc.T("Bu tür SOLMEREX'de dosya olarak aktarılmıyor."));
            return plan;
        }
        var sourceBankDir = Path.Combine(sourceRoot, sourceBank);
        var targetBankDir = Path.Combine(targetRoot, targetBank);
        // Pa800 SET <-> Pa5X SOLMEREX is deliberately refused, not misparsed:
        // the two formats do not store the same things, and pretending they
        // do would be silent corruption.
        if (!Directory.Exists(sourceBankDir) || !Directory.Exists(targetBankDir))
        {
            plan.Errors.Add(Loc.T("Pa800 SET ile Pa5X SOLMEREX arasında dönüştürme bu sürümde yok: kaynak ve hedef ikisi de SOLMEREX bankı olmalı."));
            return plan;
        }
        var fileExt = ext;
        var source = SetCatalog.ReadFolderBank(category, sourceBankDir, fileExt);
        var target = SetCatalog.ReadFolderBank(category, targetBankDir, fileExt);
        // True when source and target resolve to the same bank folder.
        var crossBank = string.Equals(sourceBankDir, targetBankDir, StringComparison.OrdinalIgnoreCase);

        // Occupied target slots, plus slots and file names already claimed by earlier items of
        // this plan. Names compare case-insensitively like the file system.
        var taken = target.Entries.Keys.ToHashSet();
        var plannedSlots = new HashSet<int>();
        var plannedNames = Directory.EnumerateFiles(targetBankDir)
            .Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase)!;

        // Each item starts searching after the previous destination, so order is kept. With
        // startSlot 3 and slots 3 and 4 taken, the first item lands on 5 and the next search
        // starts at 6.
        var index = startSlot;
        foreach (var slot in slots)
        {
            var src = source.Get(slot);
            if (src is null) { plan.Errors.Add(Loc.T("Kaynak slot {0} boş.", slot + 1)); continue; }

            var dest = index;
            // "Boş slotlara yaz" otherwise lands on slots the tool has just filled.
            if (!overwrite)
                while (dest < BankCapacity && (taken.Contains(dest) || plannedSlots.Contains(dest))) dest++;
            // This advances even past capacity, so every later item also fails the capacity check.
            index = dest + 1;

            if (dest >= BankCapacity) { plan.Errors.Add(Loc.T("'{0}': hedef bankta yer yok (kapasite {1}).", src.Name, BankCapacity)); continue; }
            // The slot is already where it would go. Nothing is planned and it is not marked as
            // claimed.
            if (crossBank && dest == slot) continue; // same key, same place

            plannedSlots.Add(dest);
            var occupant = target.Get(dest);
            // Pad files carry no number: the name alone has to be unique or
            // several entries claim the same file at once.
            var fileName = Numbered(category) ? $"{dest + 1:D2} {src.Name}{ext.ToLowerInvariant()}" : src.Name + ext.ToLowerInvariant();
            // A clashing pad name gets " (2)", " (3)" and so on. A name equal to the occupant's
            // own file is kept, because that file is overwritten in place.
            if (!Numbered(category))
                for (var n = 2; plannedNames.Contains(fileName)
                    && !string.Equals(occupant?.FilePath is { } p ? Path.GetFileName(p) : null, fileName, StringComparison.OrdinalIgnoreCase); n++)
                    fileName = $"{src.Name} ({n}){ext.ToLowerInvariant()}";
            // Recorded so later items of the same plan see this name as used.
            plannedNames.Add(fileName);

            var warnings = new List<string>();
            if (occupant is not null && overwrite) warnings.Add(Loc.T("'{0}' üzerine yazılacak", occupant.Name));

            // A file that does not parse says so here, instead of being
            // copied in and found unloadable later.
            try { Pa5xTree.Load(src.FilePath); }
            catch (InvalidDataException e) { plan.Errors.Add($"'{src.Name}': {e.Message}"); continue; }

            // The target path is relative to the target root. OverwrittenRel lets Apply remove an
            // occupant whose file name differs.
            plan.Items.Add(new SolmerexPlanItem(
                slot, src.Name, dest, src.FilePath, Path.Combine(targetBank, fileName),
                Overwrites: occupant is not null && overwrite ? occupant.Name : null,
                OverwrittenRel: occupant is not null && overwrite ? Path.GetRelativePath(targetRoot, occupant.FilePath) : null,
                Warnings: warnings));
        }

        // Without the user sounds the transferred styles play other samples.
        if (otherSet && category is SetCategory.Style or SetCategory.Pad) CheckSounds(plan);
        else if (otherSet && category == SetCategory.Performance && plan.Items.Count > 0)
            plan.Warnings.Add("The sounds a keyboard set uses are not carried over and cannot be checked: in the other SET the same places may hold different sounds.");

        // 500L << 20 is 500 MiB (524,288,000 bytes); the reported size is truncated to whole MiB.
        var targetSize = Directory.EnumerateFiles(targetRoot, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        if (targetSize > 500L << 20)
            plan.Warnings.Add(Loc.T("Hedef SOLMEREX büyük ({0} MB): tam kopya yazmak biraz sürebilir.", targetSize >> 20));

        return plan;
    }

    /// <summary>
    /// A sound is one record shared by the whole set. Each named sound is
    /// checked against the target's bank on its own slot; with the sound
    /// library copied the target takes the source's banks.
    /// </summary>
    static void CheckSounds(SolmerexTransferPlan plan)
    {
        // With the library copied, the target will hold the source's sounds, so the source catalog
        // stands in for it.
        var source = SetCatalog.Load(plan.SourceRoot);
        var target = plan.CopySoundLibrary ? source : SetCatalog.Load(plan.TargetRoot);

        // { target bank, program } -> the names of the moving items that use it
        var named = new SortedDictionary<(string Bank, int Program), SortedSet<string>>();
        foreach (var item in plan.Items)
            foreach (var sound in Pa5xSounds.RefsOf(item.SourceFile))
                if (sound.UserBank is not null)
                {
                    if (!named.TryGetValue((sound.UserBank, sound.Program), out var names))
                        named[(sound.UserBank, sound.Program)] = names = new SortedSet<string>();
                    names.Add(item.Name);
                }

        foreach (var ((bank, program), users) in named)
        {
            var src = Pa5xSounds.NameIn(source, bank, program);
            var dst = Pa5xSounds.NameIn(target, bank, program);
            // Same needs a source name, so a sound missing on both sides never counts as matching.
            plan.Sounds.Add(new SolmerexSoundCheck(bank, program, src, dst,
                Same: src is not null && string.Equals(src, dst, StringComparison.Ordinal),
                UsedBy: [.. users]));
        }

        // Sounds the source itself lacks are not counted, since bringing cannot help them.
        var differing = plan.Sounds.Count(x => !x.Same && x.SourceName is not null);
        // Bringing the sounds replaces the warnings below.
        if (plan.BringSounds)
        {
            PlanMoves(plan, source);
            return;
        }

        if (plan.CopySoundLibrary)
        {
            plan.Warnings.Add(Loc.T("Kaynağın tüm ses kütüphanesi (SOUND, MULTISMP, PCM) hedefe yazılacak: hedefin kendi kullanıcı sesleri ve sample'ları yerini kaynağınkilere bırakır, hedefteki diğer stiller de bu sesleri çalar."));
            return;
        }
        if (differing > 0)
            plan.Warnings.Add(Loc.T("{0} kullanıcı sesi hedef SOLMEREX'de aynı slotta yok veya farklı: stiller orada başka ses çalar. Çözüm: 'Ses kütüphanesini de kopyala'.", differing));
    }

    /// <summary>
    /// A user sound is a pointer at a program number, not the sound itself, so
    /// "bring it to its slot" is not a whole-program copy: the sound's own
    /// records travel to a free program of the target bank and the moving slots
    /// are pointed at them.
    /// </summary>
    static void PlanMoves(SolmerexTransferPlan plan, SetCatalog source)
    {
        // Read from disk, since CopySoundLibrary is never set together with BringSounds.
        var target = SetCatalog.Load(plan.TargetRoot);
        foreach (var group in plan.Sounds.Where(x => !x.Same && x.SourceName is not null).GroupBy(x => x.Bank))
        {
            var srcBank = source.GetBanks(SetCategory.Sound)
                .FirstOrDefault(b => string.Equals(b.Key, group.Key, StringComparison.OrdinalIgnoreCase));
            var dstBank = target.GetBanks(SetCategory.Sound)
                .FirstOrDefault(b => string.Equals(b.Key, group.Key, StringComparison.OrdinalIgnoreCase));
            // A bank the target does not have cannot be created by merging, so
            // it takes the whole SOUND.PRG over, exactly as a copied library
            // would; that is refused (not planned) when SOUND/MULTISMP/PCM sit
            // somewhere the raw file cannot reach for either set.
            var target0 = srcBank is not null && dstBank is null
                ? Path.Combine("SOUND", Path.GetFileName(srcBank.FilePath)) : null;
            // A whole bank is only taken when the source has it, the target lacks it, and no
            // refusal comes back.
            var wholeBank = target0 is not null && Pa5xSoundTransfer.NewBankRefusal(plan.SourceRoot, plan.TargetRoot, target0) is null;
            // A merge needs an existing target bank file, otherwise the group is skipped with a
            // warning.
            if (srcBank is null || (!wholeBank && (dstBank is null || !File.Exists(dstBank.FilePath))))
            {
                plan.Warnings.Add(Loc.T("Hedef SOLMEREX'de {0} ses bankı yok: bu sesler getirilemez ({1} ses).", group.Key, group.Count()));
                continue;
            }
            var src = KorfDocument.Load(srcBank.FilePath);
            // The whole-bank case starts from an empty document with the
            // source's header; the merge case reads the existing document.
            var dst = wholeBank ? KorfDocument.CreateEmpty(src.Format, src.HeaderBlock) : KorfDocument.Load(dstBank!.FilePath);
            // Program numbers already used in the target document.
            var taken = new HashSet<int>(dst.Items.Select(i => (int)i.Slot));

            var portions = new List<int>();
            var destinations = new List<int>();
            foreach (var x in group)
            {
                // A program with no record in the source bank is skipped silently.
                var s = src.At(x.Program).FirstOrDefault();
                if (s is null) continue;
                // The same record is already in the target bank: reuse it
                // instead of writing a second copy.
                var copy = dst.Items.FirstOrDefault(i => i.SameBlock(s));
                // A reused record still counts as a move. Its slot may differ from the program,
                // and then it is renumbered too.
                if (copy is not null) { plan.Moves.Add(new(group.Key, x.Program, copy.Slot, s.Name, false)); continue; }

                // Keeps the same program number when free, else the lowest free of 0..127, or -1
                // when the bank is full.
                var free = !taken.Contains(x.Program) ? x.Program : Enumerable.Range(0, 128).FirstOrDefault(i => !taken.Contains(i), -1);
                if (free < 0) { plan.Warnings.Add(Loc.T("{0} dolu: '{1}' getirilemedi, stil orada başka ses çalar.", group.Key, s.Name)); continue; }
                // Claimed at once, so two sounds of the group never pick the same free program.
                taken.Add(free);
                plan.Moves.Add(new(group.Key, x.Program, free, s.Name, true));
                // Parallel lists: the program in portions[i] goes to destinations[i].
                portions.Add(x.Program);
                destinations.Add(free);
            }
            if (portions.Count == 0) continue;

            var bank = wholeBank ? target0! : Path.GetRelativePath(plan.TargetRoot, dstBank!.FilePath);
            var sound = Pa5xSoundTransfer.Plan(plan.SourceRoot, Path.GetRelativePath(plan.SourceRoot, srcBank.FilePath),
                portions, plan.TargetRoot, bank, 0, false, destinations);
            plan.Errors.AddRange(sound.Errors);
            plan.SoundPlans.Add(sound);
        }
        // This counts every renumbered sound, copied or reused.
        var rewired = plan.Moves.Count(m => m.From != m.To);
        if (plan.Moves.Count > 0)
            plan.Warnings.Add(Loc.T("{0} kullanıcı sesi sample'larıyla getirilecek; {1} tanesi başka slota gittiği için stillerde ses numarası değişecek.",
                plan.Moves.Count(m => m.Copy), rewired));
    }

    /// <summary>Writes the transferred slots, bringing over each one's samples.</summary>
    public static SetEditResult Apply(SolmerexTransferPlan plan, OutputOptions output)
    {
        // Applying an unfinished plan is refused with its errors joined.
        if (!plan.CanApply)
            throw new InvalidOperationException(string.Join("; ", plan.Errors));
        var session = new SetEditSession(plan.TargetRoot);
        // Sound records are staged before the items. Renames use the upper-cased bank, so bank
        // case does not matter when matching.
        Pa5xSoundTransfer.Stage(plan.SoundPlans, session);
        // A sound whose slot got a different number tags its programs with the
        // new one; every tag carrying the old number has to say the new one, or
        // programs that travelled together keep pointing at different places.
        var renames = plan.Moves.Where(m => m.From != m.To)
            .ToDictionary(m => (m.Bank.ToUpperInvariant(), m.From), m => m.To);

        // The sound library is the one thing SOLMEREX items never carry their own
        // copy of: copying it over makes the target's styles play the SAME
        // voice as the source's. What the target had only under the old
        // library has to go, or it silently changes voice too.
        if (plan.CopySoundLibrary)
        {
            // Target library files absent from the source are removed, then every source library
            // file is written over.
            var wanted = Pa5xSounds.LibraryFiles(plan.SourceRoot).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Pa5xSounds.LibraryFiles(plan.TargetRoot))
                if (!wanted.Contains(file)) session.RemoveRawFile(file);
            foreach (var rel in wanted)
                session.PutRawFileFrom(rel, Path.Combine(plan.SourceRoot, rel));
            session.Note(Loc.T("Ses kütüphanesi kopyalandı: {0} dosya (SOUND, MULTISMP, PCM)", wanted.Count));
        }

        foreach (var item in plan.Items)
        {
            // An occupant under another file name is removed, or two files would claim the same
            // slot. The same name is simply overwritten.
            if (item.OverwrittenRel is not null && !string.Equals(item.OverwrittenRel, item.TargetRel, StringComparison.OrdinalIgnoreCase))
                session.RemoveRawFile(item.OverwrittenRel);
            // The record is read when the plan is applied, not when it is planned.
            var record = File.ReadAllBytes(item.SourceFile);
            var wired = 0;
            // References are remapped only when some sound changed number; wired counts the
            // rewritten ones.
            if (renames.Count > 0)
                (record, wired) = Pa5xSounds.RemapUserPrograms(record, renames);
            session.PutRawFile(item.TargetRel, record);
            session.Note($"'{item.Name}': → {item.TargetRel}{(item.Overwrites is not null ? Loc.T(" (üzerine yazıldı: '{0}')", item.Overwrites) : "")}"
                + (wired > 0 ? Loc.T(" ({0} ses numarası yeni slota yönlendirildi)", wired) : ""));
        }
        var written = session.Commit(output);
        // Without sound plans there is nothing further to verify.
        if (!written.Success || plan.SoundPlans.Count == 0) return written;

        var issues = plan.SoundPlans.SelectMany(p => Pa5xSoundTransfer.Verify(p, written.OutputRoot)).ToList();
        if (issues.Count == 0) return written;
        // Only a new output folder is removed on a failed check; other output modes are left as
        // committed.
        if (output.Mode == OutputMode.NewFolder)
            try { Directory.Delete(written.OutputRoot, true); } catch (IOException) { }
        return new SetEditResult { Success = false, Issues = issues, Log = written.Log };
    }

    /// <summary>Removes slots from a SOLMEREX bank on disk.</summary>
    public static SetEditResult Delete(SetCategory category, string root, string bank, IReadOnlyCollection<int> slots, OutputOptions output)
    {
        // Only categories with a SOLMEREX file extension can be deleted here.
        if (!SetCatalog.SolmerexExtensions.TryGetValue(category, out var ext)) throw new InvalidOperationException("not a SOLMEREX category");
        var loaded = SetCatalog.ReadFolderBank(category, Path.Combine(root, bank), ext);
        var session = new SetEditSession(root);
        // Distinct keeps a slot listed twice from being removed twice.
        foreach (var slot in slots.Distinct())
        {
            var entry = loaded.Get(slot);
            // Empty slots are skipped without a note.
            if (entry is null) continue;
            session.RemoveRawFile(Path.GetRelativePath(root, entry.FilePath));
            session.Note(Loc.T("Silindi: {0} #{1} '{2}'", bank, slot + 1, entry.Name));
        }
        return session.Commit(output);
    }
}
