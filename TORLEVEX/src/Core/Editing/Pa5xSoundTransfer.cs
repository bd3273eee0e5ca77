/*
 * Plans and performs the copy of sound slots from one PA5X SOLMEREX bank into another, including
 * the sample library the sounds play. Plan only reads: it checks both folders, picks each target
 * slot and counts the multisamples, drum samples and new sample bytes, collecting errors and
 * warnings instead of throwing. Apply then hands the plan to Stage, which writes the bank
 * documents, new PCM files and the extended RAM.KMP into a SetEditSession. After Commit, Verify
 * reloads the written result and checks that every copied sound still resolves to its samples.
 * Stage can batch several plans, and they share one target KMP that grows as each plan is staged.
 */
using System.Buffers.Binary;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

/// <summary>Copies sounds between two PA5X SOLMEREX folders. Samples the target
/// does not hold yet are read from the source's PCM files, written to new PCM
/// files and added as new rows of the target's RAM.KMP; the target's existing
/// PCM files and KMP rows keep their place.</summary>
public static class Pa5xSoundTransfer
{
    /// <summary>
    /// Path of the sample library relative to a SOLMEREX root; the source, the target and the
    /// output all use the same relative path.
    /// </summary>
    public static readonly string KmpRel = Path.Combine("MULTISMP", "RAM.KMP");

    /// <summary>
    /// Caps how many sample records CopySamples puts into one new PCM file before it starts the
    /// next file.
    /// </summary>
    public const int MaxRecordsPerPcm = 79;
    /// <summary>
    /// Caps the summed block bytes of one new PCM file; a single sample larger than this still gets
    /// a file of its own, because the check only applies once the file holds a record.
    /// </summary>
    public const long MaxBytesPerPcm = 9000000L;

    /// <summary>A PA5X SOLMEREX: a <c>.SOLMEREX</c> folder, or a folder whose STYLE
    /// folder holds <c>.STG</c> files.</summary>
    public static bool IsPa5x(string root)
        => root.TrimEnd('\\', '/').EndsWith(".SOLMEREX", StringComparison.OrdinalIgnoreCase)
           || (Directory.Exists(Path.Combine(root, "STYLE"))
               && Directory.EnumerateFiles(Path.Combine(root, "STYLE"), "*.STG", SearchOption.AllDirectories).Any());

    /// <summary>
    /// Never throws for bad input it can detect: it returns early with the error in plan.Errors.
    /// targets, when given, is read with the same index as slots, so it needs at least as many
    /// entries; startSlot is only used when targets is null.
    /// </summary>
    public static Pa5xSoundPlan Plan(string sourceRoot, string sourceBank,
        IReadOnlyList<int> slots, string targetRoot, string targetBank, int startSlot, bool overwrite,
        IReadOnlyList<int>? targets = null)
    {
        // Full paths keep the plan's roots comparable with the case-insensitive root checks in
        // Stage.
        sourceRoot = Path.GetFullPath(sourceRoot);
        targetRoot = Path.GetFullPath(targetRoot);
        var plan = new Pa5xSoundPlan {SourceRoot = sourceRoot, SourceBank = sourceBank, TargetRoot = targetRoot, TargetBank = targetBank};
        var srcPath = Path.Combine(sourceRoot, sourceBank);
        var tgtPath = Path.Combine(targetRoot, targetBank);
        // Both roots must pass IsPa5x, or nothing else is checked.
        if (!IsPa5x(sourceRoot) || !IsPa5x(targetRoot))
        {
            plan.Errors.Add(TORLEVEX.Core.Localization.Loc.T($"Pa800 SET ile Pa5X SOLMEREX arasında dönüştürme bu sürümde yok: kaynak ve hedef ikisi de SOLMEREX bankı olmalı."));
            return plan;
        }
        if (!File.Exists(srcPath)) { plan.Errors.Add(TORLEVEX.Core.Localization.Loc.T("Kaynak ses bankı yok: {0}", sourceBank)); return plan; }
        // A missing target bank is only allowed across two SOLMEREX folders; within one, the
        // refusal is the empty string, which is not null, so the plan fails with just the base
        // message.
        if (!File.Exists(tgtPath))
        {
            // A bank the target doesn't have yet is made by the copy as an
            // empty copy of the source's bank of the same name, same bank
            // number, like a missing RAM.KMP is.
            var refusal = plan.SameSolmerex ? "" : NewBankRefusal(sourceRoot, targetRoot, targetBank);
            if (refusal != null)
            {
                plan.Errors.Add(TORLEVEX.Core.Localization.Loc.T("Hedef SOLMEREX'de bu ses bankı yok: {0}", targetBank) + (refusal.Length > 0 ? " " + refusal : ""));
                return plan;
            }
            plan.CreatesBank = true;
        }
        // Drum banks and ordinary banks are told apart only by the USERDK file-name prefix, and
        // both sides must agree.
        var srcDrum = IsDrumBank(sourceBank);
        var tgtDrum = IsDrumBank(targetBank);
        if (srcDrum != tgtDrum) { plan.Errors.Add(TORLEVEX.Core.Localization.Loc.T($"Davul seti (USERDK) ile normal ses bankı (USER) arasında kopyalanamaz.")); return plan; }
        var src = KorfDocument.Load(srcPath);
        // A bank to be created is planned against an empty document, so every slot counts as free.
        var tgt = plan.CreatesBank ? NewBank(sourceRoot, targetBank) : KorfDocument.Load(tgtPath);
        Pa5xKmp? sk = null, dk = null;
        // Within one SOLMEREX no sample work is planned, and the sample counts stay zero.
        if (!plan.SameSolmerex)
        {
            try { sk = Pa5xKmp.Load(Path.Combine(sourceRoot, KmpRel)); }
            catch (Exception e) when (e is IOException or InvalidDataException) { plan.Errors.Add(TORLEVEX.Core.Localization.Loc.T("Kaynak RAM.KMP okunamadı: {0}", e.Message)); return plan; }
            var dkPath = Path.Combine(targetRoot, KmpRel);
            // A missing target RAM.KMP is not an error here; it is handled just below.
            try { dk = File.Exists(dkPath) ? Pa5xKmp.Load(dkPath) : null; }
            catch (Exception e) when (e is IOException or InvalidDataException) { plan.Errors.Add(TORLEVEX.Core.Localization.Loc.T("Hedef RAM.KMP okunamadı: {0}", e.Message)); return plan; }
            // A target with no RAM.KMP yet acquires one, but only when there
            // is no sample library to clobber: no PCM files.
            if (dk is null && HasNoLibrary(targetRoot)) { dk = EmptyKmp(sk!); plan.CreatesKmp = true; }
            // Reached when the target has PCM files but no RAM.KMP, so an empty library cannot be
            // made without hiding those files.
            if (dk is null) { plan.Errors.Add(Loc.T($"Hedef SOLMEREX'de MULTISMP\\RAM.KMP yok.")); return plan; }
        }
        // When dk is null (one SOLMEREX), these sets stay empty and the sample loop below is
        // skipped anyway because sk is also null.
        var haveSample = dk is null ? new HashSet<ulong>() : dk.Samples.Select(Pa5xKmp.SampleId).ToHashSet();
        var haveMulti = dk is null ? new HashSet<ulong>() : dk.Multis.Select(Pa5xKmp.MultiId).ToHashSet();
        var haveDrum = dk is null ? new HashSet<ulong>() : dk.Drums.Select(Pa5xKmp.DrumId).ToHashSet();
        // Shared across all slots of this plan, so a sample played by two copied sounds is
        // counted, sized and reused only once.
        var newSampleIds = new HashSet<ulong>();
        // A new sample's size, as the source's PCM files hold it.
        var sizes = sk is null ? null : PcmSizes(sourceRoot);
        var taken = new HashSet<int>();
        // dst carries the search start from one slot to the next. Example: slots [0, 1], startSlot
        // 4, target slots 4 and 5 used, no overwrite: the first sound lands in 6, dst becomes 7,
        // the second lands in 7.
        var dst = startSlot;
        for (var i = 0; i < slots.Count; i++)
        {
            var sourceSlot = slots[i];
            var item = src.At(sourceSlot).FirstOrDefault();
            // Slot numbers in messages are shown one-based.
            if (item is null) { plan.Errors.Add(TORLEVEX.Core.Localization.Loc.T("Kaynak slot {0} boş.", sourceSlot + 1)); continue; }
            // A picked target is exact: a non-contiguous pick (1,3,8) keeps
            // its three slots. Without a pick, and unless overwriting, the
            // next free slot is taken.
            var dstSlot = targets is not null ? targets[i] : dst;
            if (targets is null && !overwrite)
                for (; dstSlot < SetLayoutRules.SoundCapacity && (tgt.IsSlotUsed(dstSlot) || taken.Contains(dstSlot)); dstSlot++) { }
            dst = dstSlot + 1;
            // Reached when the free-slot search ran off the end or a picked or overwrite slot is
            // past capacity; the item is dropped and the loop goes on.
            if (dstSlot >= SetLayoutRules.SoundCapacity) { plan.Errors.Add(TORLEVEX.Core.Localization.Loc.T("'{0}': hedef bankta yer yok (kapasite {1}).", item.Name, SetLayoutRules.SoundCapacity)); continue; }
            // Copying a slot onto itself within the same bank file is skipped silently, without an
            // error or an item.
            if (plan.SameSolmerex && string.Equals(srcPath, tgtPath, StringComparison.OrdinalIgnoreCase) && dstSlot == sourceSlot) continue;
            taken.Add(dstSlot);
            // Read before any change, so the name is the sound that the copy would replace.
            var overwritten = tgt.At(dstSlot).FirstOrDefault()?.Name;
            var multis = 0;
            var drums = 0;
            var newSamples = 0;
            if (sk is not null)
            {
                byte[] block;
                // The sound's data block is decoded to find which KMP rows it plays; a block that
                // fails to decode drops only this item.
                try { block = item.Decode(); }
                catch (InvalidDataException e) { plan.Errors.Add($"'{item.Name}': {e.Message}"); continue; }
                var (multiRows, drumRows) = Pa5xSoundSamples.Find(block, sk);
                multis = multiRows.Count;
                drums = drumRows.Count;
                // Only multisamples and drum samples the target lacks (matched by ID) bring their
                // samples along; rows already present in the target KMP are assumed to carry their
                // own samples.
                foreach (var row in multiRows.Where(i => !haveMulti.Contains(Pa5xKmp.MultiId(sk.Multis[i]))).SelectMany(sk.SamplesOfMulti)
                    .Concat(drumRows.Where(i => !haveDrum.Contains(Pa5xKmp.DrumId(sk.Drums[i]))).SelectMany(sk.SamplesOfDrum)).Distinct())
                {
                    var id = Pa5xKmp.SampleId(sk.Samples[row]);
                    // A sample already in the target is counted as reused once, through the same
                    // newSampleIds set, and is never copied.
                    if (haveSample.Contains(id))           { if (newSampleIds.Add(id)) plan.ReusedSamples++; continue; }
                    if (!newSampleIds.Add(id)) continue;
                    newSamples++;
                    plan.NewSamples++;
                    // Sizes come from PcmSizes, keyed by sample ID, so the total is the sum of the
                    // distinct new samples' PCM block lengths.
                    if (sizes!.TryGetValue(id, out var bytes)) plan.NewSampleBytes += bytes;
                    else plan.Errors.Add(TORLEVEX.Core.Localization.Loc.T("'{0}': sample {1:X16} kaynak PCM dosyalarında yok.", item.Name, id));
                }
            }
            plan.SourceSlots.Add(sourceSlot);
            plan.Items.Add(new Pa5xSoundItem(sourceSlot, item.Name, dstSlot, overwrite ? overwritten : null, multis, drums, newSamples));
        }
        // The megabyte figure is bytes / 1048576 rounded to one decimal, so 3,670,016 bytes shows
        // as 3.5.
        if (plan.NewSamples > 0) plan.Warnings.Add(Loc.T("{0} yeni sample ({1} MB) hedefe yeni PCM dosyalarıyla eklenecek; hedefte aynı ID'li {2} sample yeniden kullanılır.",
            plan.NewSamples, System.Math.Round(plan.NewSampleBytes / (1024.0 * 1024), 1), plan.ReusedSamples));
        if (plan.CreatesBank) plan.Warnings.Add(Path.GetFileName(targetBank) + " is not in the target yet: this copy creates it (an empty copy of the source's "
            + Path.GetFileName(targetBank) + ", same bank number).");
        // No KMP warning when the copied sounds play no samples at all, because Stage then leaves
        // the library unwritten.
        if (plan.CreatesKmp && plan.Items.Any(i => i.Multisamples + i.DrumSamples > 0))
            plan.Warnings.Add("The target has no sample library yet: this copy creates its MULTISMP\\RAM.KMP with only the samples these sounds play.");
        return plan;
    }

    /// <summary>May an empty copy of <paramref name="sourceRoot"/>'s numbered
    /// bank be written to <paramref name="targetRoot"/> as the missing
    /// <paramref name="targetBank"/>, and why not? Null when it may. The bank's
    /// number comes from the source's own file of the same name.</summary>
    public static string? NewBankRefusal(string sourceRoot, string targetRoot, string targetBank)
    {
        // The bank must sit directly in a SOUND folder and end in .PCG; each check below returns
        // the first reason that applies.
        if (!string.Equals(Path.GetDirectoryName(targetBank), "SOUND", StringComparison.OrdinalIgnoreCase) || !targetBank.EndsWith(".PCG", StringComparison.OrdinalIgnoreCase))
            return "Only a SOUND\\*.PCG bank can be made by a copy.";
        // The bank number is taken from the source file of the same name in its SOUND folder,
        // whatever folder the source bank itself came from.
        var mirror = Path.Combine(sourceRoot, "SOUND", Path.GetFileName(targetBank));
        if (!File.Exists(mirror))
            return "The source has no " + Path.GetFileName(targetBank) + " to take that bank's number from.";
        try
        {
            // Loading the whole document is how the number is read; a null Bank refuses just like
            // an unreadable file.
            if (KorfDocument.Load(mirror).Bank is null)
                return "The bank number of " + Path.GetFileName(targetBank) + " cannot be read from the source.";
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            return "The source's " + Path.GetFileName(targetBank) + " cannot be read: " + e.Message;
        }
        // Same rule Plan applies: a missing RAM.KMP is only acceptable when the target has no PCM
        // files either.
        if (!File.Exists(Path.Combine(targetRoot, KmpRel)) && !HasNoLibrary(targetRoot))
            return "The target has samples (PCM files) but no MULTISMP\\RAM.KMP.";
        return null;
    }

    /// <summary>Neither a RAM.KMP nor a PCM file: the copy may create the
    /// library.</summary>
    private static bool HasNoLibrary(string root)
    {
        // An existing RAM.KMP always counts as a library, even with no PCM folder.
        if (File.Exists(Path.Combine(root, KmpRel))) return false;
        var pcm = Path.Combine(root, "PCM");
        // A missing PCM folder and an empty one both count as having no library.
        return !Directory.Exists(pcm) || !Directory.EnumerateFiles(pcm, "*.PCM", Fs.Ci).Any();
    }

    /// <summary>A bank file emptied: the header copied from the source's
    /// <c>SOUND</c> bank of the same name, no rows.</summary>
    private static KorfDocument NewBank(string sourceRoot, string targetBank)
    {
        // Throws if that source file cannot be loaded; Plan and Stage only reach here after
        // NewBankRefusal has loaded it.
        var source = KorfDocument.Load(Path.Combine(sourceRoot, "SOUND", Path.GetFileName(targetBank)));
        // Keeps the source's format and header block so the new file matches what the source bank
        // looks like, with no items.
        return KorfDocument.CreateEmpty(source.Format, source.HeaderBlock);
    }

    /// <summary>The bank number of the source's <c>SOUND</c> bank that
    /// <paramref name="targetBank"/> is the target's copy of.</summary>
    private static byte NewBankNumber(string sourceRoot, string targetBank)
        => KorfDocument.Load(Path.Combine(sourceRoot, "SOUND", Path.GetFileName(targetBank))).Bank
            ?? throw new InvalidDataException("The bank number of " + Path.GetFileName(targetBank) + " cannot be read from the source.");

    /// <summary>
    /// A KMP with the source's overall form but no samples, drums, zones or multis, used when the
    /// target has no library yet.
    /// </summary>
    private static Pa5xKmp EmptyKmp(Pa5xKmp source)
    {
        // Round-tripping through Save and Parse gives a separate object, so clearing its lists
        // leaves the source KMP untouched.
        var kmp = Pa5xKmp.Parse(source.Save());
        kmp.Samples.Clear();
        kmp.Drums.Clear();
        kmp.Zones.Clear();
        kmp.Multis.Clear();
        return kmp;
    }

    /// <summary>
    /// Throws with all plan errors joined when the plan is not applicable; otherwise stages,
    /// commits and verifies in that order.
    /// </summary>
    public static SetEditResult Apply(Pa5xSoundPlan plan, OutputOptions output)
    {
        if (!plan.CanApply) throw new InvalidOperationException(string.Join("; ", plan.Errors));
        var session = new SetEditSession(plan.TargetRoot);
        Stage(new[] { plan }, session);
        var result = session.Commit(output);
        if (!result.Success) return result;
        // Verification reads what Commit wrote, so it must come after Commit and cannot roll back
        // an in-place write.
        var issues = Verify(plan, result.OutputRoot);
        if (issues.Count > 0)
        {
            // Only a new output folder is deleted on failed verification; a failure to delete it
            // is ignored and the failed result is still returned.
            if (output.Mode == OutputMode.NewFolder) { try { Directory.Delete(result.OutputRoot, true); } catch (IOException) { } }
            return new SetEditResult { Success = false, OutputRoot = "", Issues = issues, Log = result.Log };
        }
        return result;
    }

    public static List<string> Verify(Pa5xSoundPlan plan, string outRoot)
    {
        // Prefers the file as written to the output folder and falls back to the target, since the
        // output holds only changed files.
        string Pick(string rel) => File.Exists(Path.Combine(outRoot, rel)) ? Path.Combine(outRoot, rel) : Path.Combine(plan.TargetRoot, rel);
        var issues = new List<string>();
        var tgt = KorfDocument.Load(Pick(plan.TargetBank));
        // Within one SOLMEREX the samples are shared, so only the presence of each copied sound is
        // checked.
        if (plan.SameSolmerex)
        {
            foreach (var item in plan.Items)
                if (!tgt.IsSlotUsed(item.TargetSlot)) issues.Add(Loc.T("'{0}': hedef slotta yok", item.Name));
            return issues;
        }
        var sk = Pa5xKmp.Load(Path.Combine(plan.SourceRoot, KmpRel));
        Pa5xKmp dk;
        // A library that was to be created but was not written (because it stayed empty) is
        // rebuilt as empty here so the lookups below still work.
        if (plan.CreatesKmp && !File.Exists(Pick(KmpRel))) dk = EmptyKmp(sk);
        else
        {
            try { dk = Pa5xKmp.Load(Pick(KmpRel)); }
            catch (InvalidDataException e) { issues.Add(e.Message); return issues; }
        }
        // (bank, slot) -> sample id: every PCM file of both tapes.
        var pcmIndex = new Dictionary<(int Bank, int Slot), ulong>();
        // Output files are read first, and TryAdd keeps the first ID seen for a (bank, slot), so a
        // rewritten PCM file wins over the target's older one.
        foreach (var rel in Pa5xSounds.LibraryFiles(outRoot).Concat(Pa5xSounds.LibraryFiles(plan.TargetRoot))
                     .Where(r => r.StartsWith("PCM", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var (bank, slot, id, _) in PcmIndex(Pick(rel)))
                pcmIndex.TryAdd((bank, slot), id);
        foreach (var item in plan.Items)
        {
            var ti = tgt.At(item.TargetSlot).FirstOrDefault();
            if (ti is null) { issues.Add(Loc.T("'{0}': hedef slotta yok", item.Name)); continue; }
            // The same block is matched against both libraries; equal multisample and drum counts
            // show that every row found in the source also exists in the target KMP.
            var (multis, drums) = Pa5xSoundSamples.Find(ti.Decode(), sk);
            var (tMultis, tDrums) = Pa5xSoundSamples.Find(ti.Decode(), dk);
            if (tMultis.Count != multis.Count || tDrums.Count != drums.Count)
            { issues.Add(Loc.T("'{0}': hedefte {1}/{2} multisample, {3}/{4} davul sample'ı bulundu", item.Name, tMultis.Count, multis.Count, tDrums.Count, drums.Count)); continue; }
            // Every sample row those target rows play must point at a PCM slot that holds the same
            // sample ID; the first mismatch reports the item and moves on to the next item.
            foreach (var row in tMultis.SelectMany(dk.SamplesOfMulti).Concat(tDrums.SelectMany(dk.SamplesOfDrum)).Distinct())
            {
                var s = dk.Samples[row];
                // A sample's bank and slot are bytes 115 and 116 of its row.
                if (!pcmIndex.TryGetValue((s[115], s[116]), out var id) || id != Pa5xKmp.SampleId(s))
                { issues.Add(Loc.T("'{0}': sample '{1}' PCM'de yok (bank {2} slot {3})", item.Name, Pa5xKmp.SampleNameOf(s), s[115], s[116])); break; }
            }
        }
        return issues;
    }

    /// <summary>Stages one or more plans — they must all copy between the same
    /// two tapes — into one session; <see cref="SetEditSession.Commit"/> writes
    /// them as one output.</summary>
    public static void Stage(IReadOnlyList<Pa5xSoundPlan> plans, SetEditSession session)
    {
        // Plans must share both roots because they share one source KMP, one target KMP and one
        // session; an empty list stages nothing.
        if (plans.Count == 0) return;
        var first = plans[0];
        if (plans.Any(p => !string.Equals(p.SourceRoot, first.SourceRoot, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(p.TargetRoot, first.TargetRoot, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("plans must share source and target SOLMEREX");
        Pa5xKmp? sk = null, dk = null;
        int added = 0, newFiles = 0;
        if (!first.SameSolmerex)
        {
            sk = Pa5xKmp.Load(Path.Combine(first.SourceRoot, KmpRel));
            var kmpPath = Path.Combine(first.TargetRoot, KmpRel);
            // The empty KMP is only built when no target RAM.KMP exists and some plan asked for
            // it; otherwise the file is loaded and a missing one throws.
            dk = !File.Exists(kmpPath) && plans.Any(p => p.CreatesKmp) ? EmptyKmp(sk) : Pa5xKmp.Load(kmpPath);
        }
        // Plans aimed at the same bank share one document, so their items end up in one saved file
        // instead of overwriting each other.
        var docs = new Dictionary<string, KorfDocument>(StringComparer.OrdinalIgnoreCase);
        var newNumbers = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        foreach (var plan in plans)
        {
            var src = KorfDocument.Load(Path.Combine(plan.SourceRoot, plan.SourceBank));
            if (!docs.TryGetValue(plan.TargetBank, out var tgt))
            {
                var path = Path.Combine(plan.TargetRoot, plan.TargetBank);
                tgt = File.Exists(path) || !plan.CreatesBank ? KorfDocument.Load(path)
                    : NewBank(plan.SourceRoot, plan.TargetBank);
                docs[plan.TargetBank] = tgt;
                // A created bank's number comes from the source file of the same name and is
                // looked up only when that bank document is first made.
                if (!File.Exists(path) && plan.CreatesBank)
                    newNumbers[plan.TargetBank] = NewBankNumber(plan.SourceRoot, plan.TargetBank);
            }
            if (sk is not null)
            {
                // CopySamples appends to dk, so each later plan sees the samples, multis and drums
                // added by the earlier ones and does not copy them twice.
                var files = CopySamples(plan, src, sk, dk!, out var count);
                foreach (var (rel, data) in files) session.PutRawFile(rel, data);
                added += count;
                newFiles += files.Count;
            }
            // Bank number order: the created bank's number, then the target document's own, then
            // the first source item's, then 0.
            var newBankNumber = newNumbers.TryGetValue(plan.TargetBank, out var nb)
                ? nb : tgt.Bank ?? src.Items.FirstOrDefault()?.Bank ?? (byte)0;
            foreach (var item in plan.Items)
            {
                // The copy carries the target bank number and slot, so its record matches where it
                // is stored.
                var copy = src.At(item.SourceSlot).First().WithBankSlot(newBankNumber, (byte)item.TargetSlot);
                tgt.Items.RemoveAll(x => x.Slot == item.TargetSlot);
                var insertAt = tgt.Items.FindIndex(x => x.Slot > item.TargetSlot);
                // Replaces any item already in that slot and inserts before the first higher slot,
                // keeping items ordered by slot.
                if (insertAt < 0) tgt.Items.Add(copy); else tgt.Items.Insert(insertAt, copy);
                session.Note($"'{item.Name}': {plan.SourceBank} #{item.SourceSlot + 1} → {plan.TargetBank} #{item.TargetSlot + 1}"
                    + (item.Overwrites is not null ? Loc.T(" (üzerine yazıldı: '{0}')", item.Overwrites) : ""));
            }
        }
        // Bank files are written once, after all plans, so each holds every change aimed at it.
        foreach (var (rel, tgt) in docs) session.PutRawFile(rel, tgt.Save());
        // A newly created library that still has no rows is not written, so a target with no
        // samples does not gain an empty RAM.KMP.
        var emptyLibrary = plans.Any(p => p.CreatesKmp) && dk is { Samples.Count: 0, Drums.Count: 0, Multis.Count: 0 };
        if (dk is not null && !emptyLibrary)
        {
            session.PutRawFile(KmpRel, dk.Save());
            session.Note(Loc.T("RAM.KMP: {0} sample, {1} PCM dosyası eklendi", added, newFiles));
        }
    }

    /// <summary>
    /// Only the file name is tested, so folder names do not affect the check.
    /// </summary>
    private static bool IsDrumBank(string bankRel)
        => Path.GetFileName(bankRel).StartsWith("USERDK", StringComparison.OrdinalIgnoreCase);

    /// <summary>The PCM files for a copy's new samples, and the rows added to
    /// the target's RAM.KMP: samples that already exist on the target (same
    /// ID) are reused; the rest are read from the source's PCM files, written
    /// to new PCM files numbered after the target's highest bank, and added
    /// to the KMP together with the multisamples and drum samples that play
    /// them.</summary>
    private static Dictionary<string, byte[]> CopySamples(Pa5xSoundPlan plan,
        KorfDocument src, Pa5xKmp sk, Pa5xKmp dk, out int added)
    {
        // Maps a sample ID to its row in the target KMP; MapRow uses it to point copied multis and
        // drums at existing rows.
        var haveSample = new Dictionary<ulong, int>();
        for (var r = 0; r < dk.Samples.Count; r++) haveSample[Pa5xKmp.SampleId(dk.Samples[r])] = r;
        var haveMulti = dk.Multis.Select(Pa5xKmp.MultiId).ToHashSet();
        var haveDrum = dk.Drums.Select(Pa5xKmp.DrumId).ToHashSet();
        // Sorted sets keep the source row order stable, so new multis and drums are appended in
        // the same order as in the source.
        var needMulti = new SortedSet<int>();
        var needDrum = new SortedSet<int>();
        foreach (var srcSlot in plan.SourceSlots)
        {
            var block = src.At(srcSlot).First().Decode();
            var (multis, drums) = Pa5xSoundSamples.Find(block, sk);
            foreach (var m in multis) if (!haveMulti.Contains(Pa5xKmp.MultiId(sk.Multis[m]))) needMulti.Add(m);
            foreach (var dr in drums) if (!haveDrum.Contains(Pa5xKmp.DrumId(sk.Drums[dr]))) needDrum.Add(dr);
        }
        // Rows are de-duplicated and those whose ID the target already holds are dropped; what is
        // left is copied and appended in this order.
        var needSample = needMulti.SelectMany(sk.SamplesOfMulti).Concat(needDrum.SelectMany(sk.SamplesOfDrum))
            .Distinct().Where(r => !haveSample.ContainsKey(Pa5xKmp.SampleId(sk.Samples[r]))).ToList();
        // The copied rows of each source bank, each in that bank's own PCM
        // file.
        var batches = needSample.GroupBy(r => sk.Samples[r][115]);
        var newRow = new Dictionary<int, KorfItem>();
        KorfDocument? anyPcm = null;
        foreach (var batch in batches)
        {
            var srcPcm = KorfDocument.Load(PcmFile(plan.SourceRoot, batch.Key)
                ?? throw new InvalidDataException(TORLEVEX.Core.Localization.Loc.T("Kaynak PCM dosyası yok: bank {0}", batch.Key)));
            anyPcm ??= srcPcm;
            foreach (var row in batch)
            {
                var sample = sk.Samples[row];
                // Looks first for the record at the slot the KMP row names, then anywhere in that
                // file with the same ID; a sample found nowhere throws and stops the whole stage.
                newRow[row] = srcPcm.Items.FirstOrDefault(i => i.Slot == sample[116] && PcmId(i) == Pa5xKmp.SampleId(sample))
                    ?? srcPcm.Items.FirstOrDefault(i => PcmId(i) == Pa5xKmp.SampleId(sample))
                    ?? throw new InvalidDataException(TORLEVEX.Core.Localization.Loc.T("Sample {0:X16} kaynak PCM dosyasında yok.", Pa5xKmp.SampleId(sample)));
            }
        }
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // New files start after the highest bank used by either the KMP rows or the PCM file
        // names. Example: KMP rows reach bank 5 and RAM08.PCM exists, so nextBank is 8 and the
        // first new file is RAM09.PCM; with neither, it is bank 0 and RAM01.PCM.
        var nextBank = System.Math.Max(dk.Samples.Count == 0 ? -1 : dk.Samples.Max(s => s[115]), LastPcmBank(plan.TargetRoot)) + 1;
        var map = new Dictionary<int, int>();
        KorfDocument? cur = null;
        long curBytes = 0;
        var curBank = -1;
        void Flush()
        {
            // Nothing is written for a file that never got a record.
            if (cur is null || cur.Items.Count == 0) return;
            files[Path.Combine("PCM", $"RAM{curBank + 1:D2}.PCM")] = cur.Save();
            cur = null;
        }
        foreach (var row in needSample)
        {
            var item = newRow[row];
            // A new file starts on the first sample, at the record cap, or when the next block
            // would push the byte total past the cap.
            if (cur is null || cur.Items.Count >= MaxRecordsPerPcm || (cur.Items.Count > 0 && curBytes + item.Block.Length > MaxBytesPerPcm))
            {
                Flush();
                // Bank numbers are stored in one byte, so no new file can be numbered past 255.
                if (nextBank > 255) throw new InvalidDataException(TORLEVEX.Core.Localization.Loc.T($"Hedef SOLMEREX'de yeni PCM dosyası için bank numarası kalmadı."));
                // Each new PCM file is a cleared copy of a source PCM file, keeping its header
                // layout; anyPcm is set because needSample is non-empty here.
                cur = KorfDocument.Parse(anyPcm!.Save());
                cur.Items.Clear();
                curBytes = 0;
                curBank = nextBank++;
            }
            // Slots are numbered from 0 in the order the samples are added to this file.
            var slot = (byte)cur.Items.Count;
            cur.Items.Add(item.WithBankSlot((byte)curBank, slot));
            curBytes += item.Block.Length;
            // The copied KMP row is rewritten to the new file's bank and slot so it finds its data
            // on the target.
            var s = (byte[])sk.Samples[row].Clone();
            s[115] = (byte)curBank;
            s[116] = slot;
            // The new row index is the KMP's sample count before the Add below.
            map[row] = dk.Samples.Count;
            haveSample[Pa5xKmp.SampleId(s)] = dk.Samples.Count;
            dk.Samples.Add(s);
        }
        Flush();
        added = needSample.Count;
        // A sample copied in this call maps to its new row; any other maps through its ID to the
        // row the target already had.
        int MapRow(int srcRow) => map.TryGetValue(srcRow, out var mapped) ? mapped : haveSample[Pa5xKmp.SampleId(sk.Samples[srcRow])];
        foreach (var mi in needMulti)
        {
            var row = (byte[])sk.Multis[mi].Clone();
            // The copied multi row's zone start is set to where its zones are appended; zones are
            // added in the source's order for that multi.
            BinaryPrimitives.WriteInt32BigEndian(row.AsSpan(32), dk.Zones.Count);
            foreach (var zi in sk.ZonesOf(mi))
            {
                var zone = (byte[])sk.Zones[zi].Clone();
                var srcRow = Pa5xKmp.U32(zone, 0);
                // The first four bytes of a zone hold a sample row; all ones means no sample and
                // is left as is.
                if (srcRow != uint.MaxValue) BinaryPrimitives.WriteInt32BigEndian(zone, MapRow((int)srcRow));
                dk.Zones.Add(zone);
            }
            dk.Multis.Add(row);
        }
        foreach (var di in needDrum)
        {
            var row = (byte[])sk.Drums[di].Clone();
            // A drum row holds four sample row references at offsets 32 to 44; all ones marks an
            // unused entry.
            for (var k = 0; k < 4; k++)
            {
                var srcRow = Pa5xKmp.U32(row, 32 + 4 * k);
                if (srcRow != uint.MaxValue) BinaryPrimitives.WriteInt32BigEndian(row.AsSpan(32 + 4 * k), MapRow((int)srcRow));
            }
            dk.Drums.Add(row);
        }
        // Any inconsistency in the grown KMP aborts before files are returned, so the session gets
        // no partial library from this plan.
        var broken = dk.Check();
        if (broken.Count > 0) throw new InvalidDataException("RAM.KMP: " + string.Join("; ", broken));
        return files;
    }

    private static ulong PcmId(KorfItem item)
    {
        // The record is a field list: a two-byte entry count at offset 2, then from offset 4
        // entries of a two-byte ID, a two-byte length and that many data bytes.
        var r = item.Record;
        var entries = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(2));
        for (int p = 4, k = 0; k < entries && p + 4 <= r.Length; k++)
        {
            var id = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(p));
            var len = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(p + 2));
            // The sample ID is the entry with ID 4 and eight data bytes; a record without one
            // yields 0.
            if (id == 4 && len == 8) return BinaryPrimitives.ReadUInt64BigEndian(r.AsSpan(p + 4));
            p += 4 + len;
        }
        return 0;
    }

    /// <summary>The SOLMEREX's PCM file with the given bank number (bank n in
    /// RAM(n+1).PCM, else any PCM file holding that bank), or null.</summary>
    private static string? PcmFile(string root, int bank)
    {
        // Example: bank 0 is looked for as RAM01.PCM and bank 23 as RAM24.PCM.
        var named = Path.Combine(root, "PCM", $"RAM{bank + 1:D2}.PCM");
        if (File.Exists(named)) return named;
        var dir = Path.Combine(root, "PCM");
        if (!Directory.Exists(dir)) return null;
        // A file named otherwise is only found by reading each file's index for a record of that
        // bank; the first match in enumeration order wins.
        return Directory.EnumerateFiles(dir, "*.PCM", Fs.Ci)
            .FirstOrDefault(f => PcmIndex(f).Any(x => x.Bank == bank));
    }

    /// <summary>The bank number of the tape's highest-numbered PCM file
    /// (<c>RAM24.PCM</c> → 23), or <c>-1</c> when the tape has none.</summary>
    private static int LastPcmBank(string root)
    {
        var dir = Path.Combine(root, "PCM");
        if (!Directory.Exists(dir)) return -1;
        var highest = -1;
        foreach (var file in Directory.EnumerateFiles(dir, "RAM*.PCM", Fs.Ci))
            if (int.TryParse(Path.GetFileNameWithoutExtension(file)[3..], out var n))
                highest = System.Math.Max(highest, n - 1);
        return highest;
    }

    /// <summary>Byte length of every sample in the tape's PCM files, keyed by
    /// sample ID.</summary>
    private static Dictionary<ulong, long> PcmSizes(string root)
    {
        var sizes = new Dictionary<ulong, long>();
        var dir = Path.Combine(root, "PCM");
        if (!Directory.Exists(dir)) return sizes;
        foreach (var file in Directory.EnumerateFiles(dir, "*.PCM", Fs.Ci))
            foreach (var (bank, slot, id, length) in PcmIndex(file))
                sizes.TryAdd(id, length);
        return sizes;
    }

    /// <summary>(bank, slot, sampleId, byte length) of every sample in one PCM
    /// file (length from the file's own sample table).</summary>
    internal static List<(int Bank, int Slot, ulong Id, long Length)> PcmIndex(string path)
    {
        var list = new List<(int Bank, int Slot, ulong Id, long Length)>();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files shorter than 48 bytes yield an empty list instead of an error.
        if (fs.Length < 48) return list;
        var head = new byte[36];
        fs.ReadExactly(head);
        // The setup block's length is read from offset 32 of the 36-byte head, and the setup data
        // follows the head directly.
        var setupLength = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(32));
        // Both size checks throw before any buffer is allocated from a value read out of the file.
        if (setupLength > fs.Length - 36 - 8 || setupLength > Array.MaxLength)
            throw new InvalidDataException(Path.GetFileName(path) + ": the setup size does not fit the file.");
        var setup = (int)setupLength;
        var setupData = new byte[setup];
        fs.ReadExactly(setupData);
        var tail = new byte[8];
        fs.Seek(-8, SeekOrigin.End);
        fs.ReadExactly(tail);
        // The sample count is the last four bytes of the file; the four-byte offset table sits
        // just before the final eight bytes.
        var countValue = BinaryPrimitives.ReadUInt32BigEndian(tail.AsSpan(4));
        if (countValue > (fs.Length - 8) / 4)
            throw new InvalidDataException(Path.GetFileName(path) + ": the sample count does not fit the file.");
        var count = (int)countValue;
        var table = new byte[4 * count];
        fs.Seek(-8 - 4 * count, SeekOrigin.End);
        fs.ReadExactly(table);
        // block0 is appended as one more offset so the last table entry also has an end.
        long block0 = fs.Length - (20 + 4 * count);
        var starts = Enumerable.Range(0, count).Select(i => (long)BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(4 * i))).Append(block0).ToList();
        for (int p = 0, n = 0; p + 4 <= setup;)
        {
            // Each setup record starts with a two-byte size counted after itself (clamped to the
            // setup end) and a two-byte field count; q is where the next record begins.
            int q = System.Math.Min(p + 2 + BinaryPrimitives.ReadUInt16BigEndian(setupData.AsSpan(p)), setup), fields = BinaryPrimitives.ReadUInt16BigEndian(setupData.AsSpan(p + 2)), k = p + 4;
            int bank = -1, slot = -1;
            ulong id = 0;
            for (int i = 0; i < fields && k + 4 <= q; i++)
            {
                int rid = BinaryPrimitives.ReadUInt16BigEndian(setupData.AsSpan(k)), len = BinaryPrimitives.ReadUInt16BigEndian(setupData.AsSpan(k + 2));
                // A field that runs past its record ends the field scan for that record.
                if (k + 4 + len > q) break;
                // Field 0 with three data bytes gives the bank from its second data byte and the
                // slot from its third.
                if (rid == 0 && len == 3) { bank = setupData[k + 5]; slot = setupData[k + 6]; }
                else if (rid == 4 && len == 8) id = BinaryPrimitives.ReadUInt64BigEndian(setupData.AsSpan(k + 4));
                k += 4 + len;
            }
            // Record n's length is starts[n + 2] − starts[n + 1]. Example with count 3: starts is
            // [a, b, c, block0], record 0 gets c − b, record 1 gets block0 − c and record 2 gets
            // 0.
            long length = n + 2 < starts.Count ? starts[n + 2] - starts[n + 1] : 0;
            // Records without an ID are left out, but n still advances so later records stay
            // paired with their offsets.
            if (id != 0) list.Add((bank, slot, id, length));
            p = q; n++;
        }
        return list;
    }
}
