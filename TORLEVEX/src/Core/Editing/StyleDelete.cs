/*
 * Deletes styles from a bank, either a folder (SOLMEREX) bank with one file per entry or a single
 * KORF set file, and can also delete sounds that only those styles use. Plan reads the source and
 * fills a StyleDeletePlan without writing anything. Stage turns the plan into SetEditSession
 * edits, and Apply commits them. For a folder bank with sounds, Apply then runs VerifySolmerex on
 * the output and turns the result into a failure if a remaining sound lost a sample. For folder
 * banks the planner also works out which RAM.KMP multisamples, drum samples and sample rows become
 * unused, and StageSolmerexSounds rewrites RAM.KMP and PCM banks to match. StageSolmerexSounds
 * fills plan.RemovedPcm and VerifySolmerex reads it, so staging has to come before verification.
 */
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// Stil silme: planlama, uygulama ve çıktının doğrulanması.
/// </summary>
public static partial class StyleDelete
{
    /// <summary>
    /// Silme planı: silinecek girdileri ve istenirse yalnız onların kullandığı sesleri toplar.
    /// </summary>
    public static StyleDeletePlan Plan(SetCategory category, string root, string bankRel, IReadOnlyList<int> slots, bool withSounds)
    {
        // Root is made absolute here so every path later joined to it is absolute too, which the
        // GetFullPath comparison against EntryFiles in PlanSolmerex relies on.
        root = Path.GetFullPath(root);
        // An existing directory at bankRel means a folder (SOLMEREX) bank; anything else is treated as
        // a set file.
        bool isSolmerex = Directory.Exists(Path.Combine(root, bankRel));
        StyleDeletePlan plan = new()
        {
            Category = category, Root = root, BankRel = bankRel, Slots = slots,
            WithSounds = withSounds, IsSolmerex = isSolmerex,
        };
        // Only format and I/O errors become plan errors. Any other exception thrown while planning
        // reaches the caller.
        try
        {
            if (isSolmerex) PlanSolmerex(plan);
            else PlanSet(plan);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            plan.Errors.Add(ex.Message);
        }
        return plan;
    }

    /// <summary>
    /// Klasör (SOLMEREX) bankası için silme planı.
    /// </summary>
    private static void PlanSolmerex(StyleDeletePlan plan)
    {
        // A category with no extension in SolmerexExtensions has no per-entry files in a folder
        // bank, so the plan gets an error and stays empty.
        if (!SetCatalog.SolmerexExtensions.TryGetValue(plan.Category, out string? ext))
        {
            plan.Errors.Add(Loc.T("Bu tür SOLMEREX'de dosya olarak aktarılmıyor."));
            return;
        }
        CatalogBank bank = SetCatalog.ReadFolderBank(plan.Category, Path.Combine(plan.Root, plan.BankRel), ext);
        // Distinct stops a slot given twice from adding its entry twice. Slots with no entry are
        // skipped silently, so Entries can be shorter than Slots.
        foreach (int s in plan.Slots.Distinct())
        {
            CatalogEntry? entry = bank.Get(s);
            if (entry is null) continue;
            plan.Entries.Add(entry.Name);
            plan.EntryFiles.Add(entry.FilePath);
        }
        // Kural 2: silinen stillerin kullandığı, başka stilin kullanmadığı
        // sound slot'ları da silinir.
        if (!plan.WithSounds || plan.EntryFiles.Count == 0) return;
        // The doomed files are compared by full path, ignoring case, so the scan below does not
        // count the deleted styles' own references as uses by other styles.
        HashSet<string> doomed = plan.EntryFiles.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<(string Bank, int Program)> refs = [];
        foreach (string f in plan.EntryFiles)
            foreach (Pa5xSoundRef r in Pa5xSounds.RefsOf(f)) if (r.UserBank is { } b) refs.Add((b, r.Program));
        HashSet<(string Bank, int Program)> others = [];
        // Every file under root is scanned except sample and sound folders and files without a
        // tree header. If one tree fails to parse, the method returns before any sound is added,
        // so nothing is deleted when a use might have been missed.
        foreach (string f in Directory.EnumerateFiles(plan.Root, "*", SearchOption.AllDirectories))
        {
            if (doomed.Contains(Path.GetFullPath(f)) || IsSampleData(plan.Root, f) || !IsTree(f)) continue;
            try
            { foreach (Pa5xSoundRef r in Pa5xSounds.RefsOf(f)) if (r.UserBank is { } b) others.Add((b, r.Program)); }
            catch (InvalidDataException) { plan.Warnings.Add(Loc.T("'{0}' okunamadı: hiçbir ses silinmez (güvenlik).", Path.GetFileName(f))); return; }
        }
        SetCatalog srcSets = SetCatalog.Load(plan.Root);
        // Ordering gives a stable order of sounds in the plan. A reference whose program has no
        // name in the source sets is dropped. A sound also used by a surviving style goes to
        // Shared, not Sounds.
        foreach ((string Bank, int Program) r in refs.OrderBy(x => x))
        {
            string? name = Pa5xSounds.NameIn(srcSets, r.Bank, r.Program);
            if (name is null) continue;
            DeleteSound sound = new(Path.Combine("SOUND", r.Bank + ".PCG"), r.Program, name);
            if (others.Contains(r)) plan.Shared.Add(sound); else plan.Sounds.Add(sound);
        }
        // The multisample and sample analysis runs only when there are sounds to delete and the
        // sampler data can be opened.
        if (plan.Sounds.Count == 0 || !Pa5xSampler.CanOpen(plan.Root)) return;
        Pa5xKmp kmp = Pa5xKmp.Load(Path.Combine(plan.Root, Pa5xSoundTransfer.KmpRel));
        // Keys are uppercased relative paths, the same form as rel below, so a bank file matches
        // whatever its case on disk.
        HashSet<(string Bank, int Program)> gone = plan.Sounds.Select(s => (s.BankFile.ToUpperInvariant(), s.Slot)).ToHashSet();
        HashSet<int> keepMulti = [], keepDrum = [], deadMulti = [], deadDrum = [];
        foreach (string pcg in Directory.EnumerateFiles(Path.Combine(plan.Root, "SOUND"), "*.PCG", Fs.Ci))
        {
            string rel = Path.Combine("SOUND", Path.GetFileName(pcg)).ToUpperInvariant();
            KorfDocument soundBank = KorfDocument.Load(pcg);
            foreach (KorfItem item in soundBank.Items)
            {
                // If any sound fails to decode, the method returns with the Delete sets still
                // empty. The sound slots are still deleted, but no KMP or PCM data is removed.
                byte[] dec; try { dec = item.Decode(); } catch (InvalidDataException) { plan.Warnings.Add(Loc.T("'{0}' çözülemedi: sample'lar silinmez (güvenlik).", item.Name)); return; }
                (List<int> multis, List<int> drums) = Pa5xSoundSamples.Find(dec, kmp);
                // Each sound's multisamples and drum samples go to the dead sets if the sound is
                // being deleted, and to the keep sets otherwise.
                bool dies = gone.Contains((rel, item.Slot));
                (dies ? deadMulti : keepMulti).UnionWith(multis);
                (dies ? deadDrum : keepDrum).UnionWith(drums);
            }
        }
        // A multisample used by both a deleted and a kept sound survives. For example, dead {3,5}
        // and keep {5} leave deadMulti as {3}.
        deadMulti.ExceptWith(keepMulti);
        deadDrum.ExceptWith(keepDrum);
        // Yalnız silinecek sound'ların kullandığı multisample/drum sample'lar
        // ve başka yerde kullanılmayan sample satırları silinir.
        HashSet<int> keepRows = keepMulti.SelectMany(kmp.SamplesOfMulti)
            .Concat(keepDrum.SelectMany(kmp.SamplesOfDrum)).ToHashSet();
        // Sample rows of dead multisamples and drums are dropped only if no kept multisample or
        // drum still reaches them.
        HashSet<int> dropRows = deadMulti.SelectMany(kmp.SamplesOfMulti)
            .Concat(deadDrum.SelectMany(kmp.SamplesOfDrum)).Where(r => !keepRows.Contains(r)).ToHashSet();
        plan.DeleteMultis.UnionWith(deadMulti);
        plan.DeleteDrums.UnionWith(deadDrum);
        plan.DeleteRows.UnionWith(dropRows);
        // These counts are only used in the note written after RAM.KMP is rewritten.
        plan.Multisamples = deadMulti.Count;
        plan.DrumSamples = deadDrum.Count;
        plan.Samples = dropRows.Count;
        // Diskten silinecek sample'ların boyutları — KMP sample kaydında yok,
        // dizin girdisinde var (Pa5xSoundTransfer.PcmIndex).
        Dictionary<(int Bank, int Slot), long> sizes = [];
        // Byte 115 of a sample row is the RAM bank that picks the PCM file, 0-based, so bank 0
        // reads PCM/RAM01.PCM. A missing file is skipped.
        foreach (int ramBank in dropRows.Select(r => kmp.Samples[r][115]).Distinct())
        {
            string file = Path.Combine(plan.Root, "PCM", $"RAM{ramBank + 1:D2}.PCM");
            if (!File.Exists(file)) continue;
            foreach ((int pcmBank, int idx, ulong _, long size) in Pa5xSoundTransfer.PcmIndex(file)) sizes[(pcmBank, idx)] = size;
        }
        // Sizes are looked up by bank byte 115 and slot byte 116. A sample not found in any index
        // adds 0, so SampleBytes counts only sizes that were found.
        plan.SampleBytes = dropRows.Sum(r => sizes.GetValueOrDefault((kmp.Samples[r][115], kmp.Samples[r][116])));
    }

    /// <summary>Sample/ses verisi mi (stil taramasında atlanır).</summary>
    private static bool IsSampleData(string root, string f)
    {
        // The relative path is uppercased so the folder test ignores case, and it uses the
        // platform separator, as in "PCM" + separator + file name.
        string rel = Path.GetRelativePath(root, f).ToUpperInvariant();
        char s = Path.DirectorySeparatorChar;
        return rel.StartsWith($"PCM{s}")
            || rel.StartsWith($"MULTISMP{s}")
            || rel.StartsWith($"SOUND{s}");
    }

    /// <summary>
    /// Returns true only when the first 11 bytes can be read in full and Pa5xTree.LooksLike accepts
    /// them. Shorter files and IOException give false.
    /// </summary>
    private static bool IsTree(string f)
    {
        try
        {
            using FileStream fs = new(f, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] head = new byte[11];
            return fs.Read(head, 0, head.Length) == head.Length && Pa5xTree.LooksLike(head);
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Reports whether bytes a, b, c occur next to each other anywhere in d. An array shorter than
    /// three bytes gives false.
    /// </summary>
    private static bool Contains(byte[] d, byte a, byte b, byte c)
    {
        for (int i = 0; i + 2 < d.Length; i++) if (d[i] == a && d[i + 1] == b && d[i + 2] == c) return true;
        return false;
    }

    /// <summary>
    /// Yalnız silinecek sound'ların kullandığı RAM sample'larını sayar.
    /// </summary>
    private static int CountOrphans(StyleDeletePlan plan)
    {
        // Counts sample indices reached only by the sounds being deleted. Without a readable
        // MULTISMP/RAM.KMP, or with no sounds, the count is 0.
        KmpMultisampleTable? table = KmpMultisampleTable.LoadFromKmpFile(Path.Combine(plan.Root, "MULTISMP", "RAM.KMP"));
        if (table is null || plan.Sounds.Count == 0) return 0;
        HashSet<(string Bank, int Program)> doomed = plan.Sounds
            .Select(s => (Path.GetFileName(s.BankFile).ToUpperInvariant(), s.Slot)).ToHashSet();
        HashSet<int> referenced = [], orphan = [];
        string dir = Path.Combine(plan.Root, "SOUND");
        // A missing SOUND folder gives an empty loop instead of an exception. Banks that fail to
        // load are skipped.
        foreach (string pcg in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.PCG", Fs.Ci) : [])
        {
            KorfDocument soundBank;
            try { soundBank = KorfDocument.Load(pcg); }
            catch (InvalidDataException) { continue; }
            bool drums = UserBankMap.IsDrumFile(pcg);
            foreach (KorfItem item in soundBank.Items)
            {
                // Here a doomed sound is matched by file name plus slot. Its samples go to orphan,
                // and every other program's samples go to referenced.
                HashSet<int> into = doomed.Contains((Path.GetFileName(pcg).ToUpperInvariant(), item.Slot)) ? orphan : referenced;
                byte[] raw;
                try { raw = item.Decode(); } catch (InvalidDataException) { continue; }
                if (drums)
                {
                    if (!PcgProgramFormats.TryReadDrumKit(item.BlockType, raw, out IReadOnlyList<DrumKitLayer>? layers)) continue;
                    foreach (DrumKitLayer l in layers.Where(l => l.IsRam))
                    {
                        KmpDrumSample? d = table.FindDrumSampleById(l.DrumSampleId);
                        // A PrimaryIndex of ushort.MaxValue means the drum sample has no sample. A
                        // right channel is added only when its index is not ushort.MaxValue.
                        if (d is null || d.PrimaryIndex == ushort.MaxValue) continue;
                        into.Add(d.PrimaryIndex);
                        if (d.RightPrimaryIndex != ushort.MaxValue) into.Add(d.RightPrimaryIndex);
                    }
                }
                else
                {
                    if (!PcgProgramFormats.TryReadMelodic(item.BlockType, raw, out IReadOnlyList<OscillatorLayer>? layers)) continue;
                    foreach (OscillatorLayer l in layers.Where(l => l.IsRam))
                    {
                        KmpMultisample? m = table.FindById(l.MultisampleId);
                        if (m is null) continue;
                        // At least one zone is taken even when ZoneCount is 0. Zones without a
                        // sample are skipped.
                        foreach (KmpZone z in table.Zones.Skip(m.FirstZone).Take(Math.Max(1, m.ZoneCount)))
                            if (z.HasSample) into.Add(z.SampleIndex);
                    }
                }
            }
        }
        // Any index that some surviving program also reaches is removed, leaving only true
        // orphans.
        orphan.ExceptWith(referenced);
        return orphan.Count;
    }

    /// <summary>Planı uygular ve sonucu yazar.</summary>
    public static SetEditResult Apply(StyleDeletePlan plan, OutputOptions output)
    {
        // Stage throws InvalidOperationException for a plan that cannot apply, and this method
        // does not catch it.
        SetEditResult result = Stage(plan).Commit(output);
        // Only a successful folder-bank delete that removed sounds needs checking for samples that
        // are now missing.
        if (!result.Success || !plan.IsSolmerex || !plan.WithSounds || plan.Sounds.Count == 0) return result;
        // Kural 7: çıktının kendi kendine tutarlılığı. Bankada kalan hiçbir
        // program kendi çıktısında olmayan bir sample'a bağlı kalmamalı.
        List<string> orphans = VerifySolmerex(plan, result.OutputRoot);
        if (orphans.Count == 0) return result;
        // Kural 3: iş parçalı kaydetmez, işi geri alır.
        if (output.Mode == OutputMode.NewFolder) { try { Directory.Delete(result.OutputRoot, true); } catch (IOException) { } }
        return new SetEditResult { Success = false, Issues = orphans, Log = result.Log };
    }

    // The session Apply commits, with the plan's deletions staged.
    internal static SetEditSession Stage(StyleDeletePlan plan)
    {
        // The message joins the plan's errors with "; ".
        if (!plan.CanApply) throw new InvalidOperationException(string.Join("; ", plan.Errors));
        SetEditSession session = new(plan.Root);
        if (plan.IsSolmerex)
        {
            foreach (string f in plan.EntryFiles)
            {
                // Each entry file is removed by its path relative to root.
                session.RemoveRawFile(Path.GetRelativePath(plan.Root, f));
                session.Note(Loc.T("Silindi: {0} '{1}'", plan.BankRel, Path.GetFileNameWithoutExtension(f)));
            }
            if (plan.WithSounds && plan.Sounds.Count > 0) StageSolmerexSounds(plan, session);
        }
        else
        {
            // A set file that the session cannot open becomes a FileNotFoundException.
            KorfDocument bank = session.Open(plan.BankRel) ?? throw new FileNotFoundException(plan.BankRel);
            foreach (int slot in plan.Slots.Distinct())
            {
                List<KorfItem> all = bank.Items.Where(i => i.Slot == slot).ToList();
                if (all.Count == 0) continue;
                // The items are captured before RemoveSlot so each removed kind can be touched.
                // The note shows the slot 1-based and prefers the Style item's name.
                SetLayoutRules.RemoveSlot(bank, slot);
                foreach (KorfItem item in all) session.Touch(plan.BankRel, item.Kind, item.Slot);
                session.Note(Loc.T("Silindi: {0} #{1} '{2}'", plan.BankRel, slot + 1, all.FirstOrDefault(i => i.Kind == KorfKind.Style)?.Name ?? all[0].Name));
            }
            // A set file left with no items is removed as a whole file.
            if (bank.Items.Count == 0) session.RemoveFile(plan.BankRel);
            if (plan.WithSounds)
                foreach (IGrouping<string, DeleteSound> g in plan.Sounds.GroupBy(s => s.BankFile))
                {
                    // Sound banks the session cannot open are skipped. Each sound's items are
                    // captured before RemoveAll so they can be touched, and an emptied bank file
                    // is removed.
                    KorfDocument? f = session.Open(g.Key);
                    if (f is null) continue;
                    foreach (DeleteSound s in g)
                    {
                        List<KorfItem> removed = f.Items.Where(i => i.Slot == s.Slot).ToList();
                        f.Items.RemoveAll(i => i.Slot == s.Slot);
                        foreach (KorfItem i in removed) session.Touch(g.Key, i.Kind, i.Slot);
                        session.Note(Loc.T("Ses silindi: {0} #{1} '{2}'", g.Key, s.Slot + 1, s.Name));
                    }
                    if (f.Items.Count == 0) session.RemoveFile(g.Key);
                }
        }
        return session;
    }

    /// <summary>
    /// Silinecek sound slot'larını ve artık kullanılmayan sample'ları oturuma yazar.
    /// </summary>
    private static void StageSolmerexSounds(StyleDeletePlan plan, SetEditSession session)
    {
        // 1) Sound bankaları: seçili slot'lar çıkarılır.
        foreach (IGrouping<string, DeleteSound> g in plan.Sounds.GroupBy(s => s.BankFile))
        {
            // The bank is loaded from the source root, edited in memory and staged back as raw
            // bytes.
            KorfDocument f = KorfDocument.Load(Path.Combine(plan.Root, g.Key));
            foreach (DeleteSound s in g)
            {
                f.Items.RemoveAll(i => i.Slot == s.Slot);
                session.Note(Loc.T("Ses silindi: {0} #{1} '{2}'", g.Key, s.Slot + 1, s.Name));
            }
            session.PutRawFile(g.Key, f.Save());
        }
        // If no KMP record is being removed, RAM.KMP and the PCM banks stay untouched.
        if (plan.DeleteRows.Count == 0 && plan.DeleteMultis.Count == 0 && plan.DeleteDrums.Count == 0) return;

        // 2) RAM.KMP: silinen kayıtlar çıkarılır, kalan sample satırı
        //    indeksleri yeni sıraya göre yeniden yazılır.
        Pa5xKmp kmp = Pa5xKmp.Load(Path.Combine(plan.Root, Pa5xSoundTransfer.KmpRel));
        // rowMap maps each old sample row to its new position. With rows 0 to 4 and rows 1 and 3
        // deleted, it is {0→0, 2→1, 4→2}.
        Dictionary<int, int> rowMap = [];
        List<byte[]> samples = [];
        for (int r = 0; r < kmp.Samples.Count; r++)
        {
            if (plan.DeleteRows.Contains(r)) continue;
            rowMap[r] = samples.Count;
            samples.Add(kmp.Samples[r]);
        }
        // Reads the big-endian row reference at offset at, where uint.MaxValue means no sample,
        // and rewrites it on a copy. A reference to a deleted row throws and stops staging.
        byte[] Remap(byte[] row, int at)
        {
            byte[] copy = (byte[])row.Clone();
            uint mapped = Pa5xKmp.U32(copy, at);
            if (mapped == uint.MaxValue) return copy;
            if (!rowMap.TryGetValue((int)mapped, out int now)) throw new InvalidDataException($"sample row {mapped} is still used but would be deleted");
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(copy.AsSpan(at), (uint)now);
            return copy;
        }
        List<byte[]> zones = [], multis = [];
        // A kept multisample's first-zone field at offset 32 is set to where its zones now start.
        // If multi 0 has 2 zones and multi 1 is deleted, multi 2 starts at zone 2, and the zones
        // of deleted multis are not copied.
        for (int m = 0; m < kmp.Multis.Count; m++)
        {
            if (plan.DeleteMultis.Contains(m)) continue;
            byte[] row = (byte[])kmp.Multis[m].Clone();
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(row.AsSpan(32), zones.Count);
            foreach (int z in kmp.ZonesOf(m)) zones.Add(Remap(kmp.Zones[z], 0));
            multis.Add(row);
        }
        List<byte[]> drums = [];
        for (int d = 0; d < kmp.Drums.Count; d++)
        {
            if (plan.DeleteDrums.Contains(d)) continue;
            byte[] row = kmp.Drums[d];
            // A drum record holds four sample-row references at offsets 32, 36, 40 and 44. Each
            // one is remapped.
            for (int i = 0; i < 4; i++) row = Remap(row, 32 + i * 4);
            drums.Add(row);
        }
        // These rows are captured before kmp.Samples is cleared, because the PCM step below still
        // needs their bank byte and ID.
        List<byte[]> dropped = plan.DeleteRows.Select(r => kmp.Samples[r]).ToList();

        // The lists are replaced in place, and Check runs before saving, so an inconsistent table
        // throws instead of being written.
        kmp.Samples.Clear(); kmp.Samples.AddRange(samples);
        kmp.Zones.Clear(); kmp.Zones.AddRange(zones);
        kmp.Multis.Clear(); kmp.Multis.AddRange(multis);
        kmp.Drums.Clear(); kmp.Drums.AddRange(drums);
        List<string> check = kmp.Check();
        if (check.Count > 0) throw new InvalidDataException("RAM.KMP: " + string.Join("; ", check));
        session.PutRawFile(Pa5xSoundTransfer.KmpRel, kmp.Save());

        // 3) PCM: silinen sample'lar kendi bankalarından çıkarılır; boşalan
        //    banka dosyası silinir.
        foreach (IGrouping<int, byte[]> g in dropped.GroupBy(r => (int)r[115]))
        {
            string rel = Path.Combine("PCM", $"RAM{g.Key + 1:D2}.PCM");
            string src = Path.Combine(plan.Root, rel);
            if (!File.Exists(src)) continue;
            KorfDocument pcm = KorfDocument.Load(src);
            HashSet<ulong> ids = g.Select(TORLEVEX.Core.Format.Pa5x.Pa5xKmp.SampleId).ToHashSet();
            int before = pcm.Items.Count;
            pcm.Items.RemoveAll(i => ids.Contains(PcmId(i)));
            if (pcm.Items.Count == before) continue;
            // An emptied PCM bank is recorded in RemovedPcm so that VerifySolmerex treats it as absent
            // instead of falling back to the source copy.
            if (pcm.Items.Count == 0) { session.RemoveRawFile(rel); plan.RemovedPcm.Add(rel); }
            else session.PutRawFile(rel, pcm.Save());
        }
        // The counts come from the plan, not from the records actually removed here.
        session.Note(Loc.T("RAM.KMP: {0} multisample, {1} davul sample'ı, {2} sample silindi",
            plan.Multisamples, plan.DrumSamples, plan.Samples));
    }

    /// <summary>Sample kaydının 0x04 parametresinden kimliği okur.</summary>
    private static ulong PcmId(KorfItem item)
    {
        // The record holds a big-endian entry count at offset 2, then entries from offset 4, each
        // a 2-byte parameter, a 2-byte length and its data. If no parameter 4 of length 8 is
        // found, the ID is 0.
        byte[] r = item.Record;
        ushort entries = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(2));
        // For example, a first entry with parameter 1 and length 2 at p=4 moves the next read to
        // p=10. The loop also stops when the header would run past the record.
        for (int p = 4, e = 0; e < entries && p + 4 <= r.Length; e++)
        {
            ushort param = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(p));
            int length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(p + 2));
            if (param == 4 && length == 8) return System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(r.AsSpan(p + 4));
            p += 4 + length;
        }
        return 0;
    }

    /// <summary>
    /// Kural 7: çıktıda kalan her sound'un sample'ları çıktının kendi RAM.KMP
    /// ve PCM dosyalarında bulunuyor mu; bulunan sorunların listesini döner.
    /// </summary>
    public static List<string> VerifySolmerex(StyleDeletePlan plan, string outRoot)
    {
        List<string> issues = [];
        // Without the sampler data there are no samples to compare, as the planner found.
        if (!Pa5xSampler.CanOpen(plan.Root)) return issues;
        Pa5xKmp src = Pa5xKmp.Load(Path.Combine(plan.Root, Pa5xSoundTransfer.KmpRel));
        Pa5xKmp kmp;
        try { kmp = Pa5xKmp.Load(OutputOrSource(Pa5xSoundTransfer.KmpRel)); }
        catch (InvalidDataException ex) { issues.Add(ex.Message); return issues; }
        // inSource holds samples present in the source PCM files, and inOutput those present in the
        // output or unchanged source files. A sample is reported only if it existed in the source
        // and is gone from the output.
        HashSet<(int, int, ulong)> inSource = [], inOutput = [];
        // Every source PCM bank fills inSource. Its output copy fills inOutput, or the source file
        // if unchanged, and nothing is added if the bank was removed.
        foreach (string pcm in Directory.EnumerateFiles(Path.Combine(plan.Root, "PCM"), "*.PCM", Fs.Ci))
        {
            foreach ((int a, int b, ulong c, long _) in Pa5xSoundTransfer.PcmIndex(pcm)) inSource.Add((a, b, c));
            string? f = OutputOrSource(Path.GetRelativePath(plan.Root, pcm));
            if (f is null || !File.Exists(f)) continue;
            foreach ((int a, int b, ulong c, long _) in Pa5xSoundTransfer.PcmIndex(f)) inOutput.Add((a, b, c));
        }
        foreach (string pcg in Directory.EnumerateFiles(Path.Combine(plan.Root, "SOUND"), "*.PCG", Fs.Ci))
        {
            // Each PCG bank is read from the output if written there, otherwise from the source.
            string? f = OutputOrSource(Path.GetRelativePath(plan.Root, pcg));
            if (f is null || !File.Exists(f)) continue;
            foreach (KorfItem item in KorfDocument.Load(f).Items)
            {
                byte[] raw = item.Decode();
                (List<int> sourceMultis, List<int> sourceDrums) = Pa5xSoundSamples.Find(raw, src);
                (List<int> multis, List<int> drums) = Pa5xSoundSamples.Find(raw, kmp);
                // If a sound resolves to a different number of multisamples or drums under the
                // output KMP than under the source one, its link is reported as broken.
                if (multis.Count != sourceMultis.Count || drums.Count != sourceDrums.Count) { issues.Add(Loc.T("'{0}': sample bağlantısı koptu", item.Name)); continue; }
                foreach (int r in multis.SelectMany(kmp.SamplesOfMulti).Concat(drums.SelectMany(kmp.SamplesOfDrum)).Distinct())
                {
                    byte[] row = kmp.Samples[r];
                    (int a, int b, ulong c) need = (row[115], row[116], Pa5xKmp.SampleId(row));
                    // Only the first missing sample of each sound is reported.
                    if (inSource.Contains(need) && !inOutput.Contains(need))
                    { issues.Add(Loc.T("'{0}': sample PCM'de yok (bank {1} slot {2})", item.Name, row[115], row[116])); break; }
                }
            }
        }
        return issues;

        // Çıktıda varsa çıktıdaki yol; silinmiş PCM ise null; yoksa kaynaktaki yol.
        string? OutputOrSource(string rel)
            => File.Exists(Path.Combine(outRoot, rel)) ? Path.Combine(outRoot, rel)
             : plan.RemovedPcm.Contains(rel) ? null : Path.Combine(plan.Root, rel);
    }
}
