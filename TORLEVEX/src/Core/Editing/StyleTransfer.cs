/*
 * Copies styles between sets in two phases. Plan reads the source bank and any existing target
 * bank, then picks the index format and bank byte and gives each source slot a target slot. For
 * every style it also passes each distinct user sound the style plays to SoundContext, which fills
 * plan.SoundCopies and records per-sound steps. Plan writes nothing to disk. Apply, through Stage,
 * rejects a plan that still has errors and reloads the source bank from disk. It then redirects
 * sound references inside the style and settings blocks where needed, puts the blocks into a
 * target session, and copies the planned sound blocks grouped by source and target file.
 */
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// Transfers styles from one styleset to another: the style block, its settings block
/// and the user sounds they play.
/// </summary>
public static class StyleTransfer
{
    /// <summary>Plans the copy without writing to disk. The plan lists planned writes,
    /// warnings and errors.</summary>
    public static StyleTransferPlan Plan(string sourceRoot, string sourceBank,
                                         IReadOnlyList<int> sourceSlots,
                                         string targetRoot, string targetBank, int startSlot,
                                         StyleTransferOptions? options = null)
    {
        options ??= StyleTransferOptions.Default;
        sourceRoot = Path.GetFullPath(sourceRoot);
        targetRoot = Path.GetFullPath(targetRoot);
        // Full paths are compared ignoring case. When they match, sounds are never copied, and a
        // style whose target is its own bank and slot is skipped.
        bool sameSet = string.Equals(sourceRoot, targetRoot, StringComparison.OrdinalIgnoreCase);

        // srcError is only set when src comes back null, which is why the error message below can
        // use it with the null-forgiving operator.
        KorfDocument? src = TryLoad(Path.Combine(sourceRoot, sourceBank), out var srcError);
        // existing is null both when the target bank is absent and when it fails to load; a later
        // check tells these apart by testing the file again.
        KorfDocument? existing = File.Exists(Path.Combine(targetRoot, targetBank))
            ? TryLoad(Path.Combine(targetRoot, targetBank), out _) : null;

        // format: the bank already there, else the target's own files, else the source's;
        // bank byte: existing file, else from the siblings, else the same bank in the source set
        KorfIndexFormat format = existing?.Format
            ?? SetLayoutRules.FormatOfSiblings(targetRoot, targetBank) ?? src?.Format ?? KorfIndexFormat.Unknown;
        byte? fromSiblings = existing is not null ? null
            : SetLayoutRules.BankNumberForNewFile(targetRoot, targetBank);
        // The source set is consulted only for a new bank file, when the siblings give no bank
        // byte and the target has no family file for this bank. With a family file present this
        // stays null, and planning then stops with an error.
        byte? fromSource = existing is not null || fromSiblings.HasValue
                           || SetLayoutRules.HasFamilyFile(targetRoot, targetBank) ? null
            : SetLayoutRules.BankNumberFromSource(sourceRoot, targetBank);
        // The 0x10 fallback is reached only when existing has no single bank or when no bank byte
        // was found at all, and the checks below turn both cases into errors.
        byte targetBank0 = existing?.Bank
            ?? fromSiblings
            ?? fromSource
            ?? 0x10;

        // The plan is filled in before validation, so a plan returned with errors still carries
        // the roots, format and options.
        var plan = new StyleTransferPlan
        {
            SourceRoot = sourceRoot, SourceBank = sourceBank, TargetRoot = targetRoot, TargetBank = targetBank,
            Options = options, SameSet = sameSet, Format = format, TargetBankByte = targetBank0,
            CreatesBankFile = existing is null,
        };
        // Each of these checks returns at the first failure, so an error plan has no items.
        if (src is null) { plan.Errors.Add(Loc.T("Kaynak bank okunamadı: {0} {1}", sourceBank, srcError!)); return plan; }
        if (File.Exists(Path.Combine(targetRoot, targetBank)) && existing is null) { plan.Errors.Add(Loc.T("Hedef bank okunamadı: {0}", targetBank)); return plan; }
        if (existing is null && fromSiblings is null && fromSource is null) { plan.Errors.Add(Loc.T("{0} hedefte yok ve bank numarası komşu dosyalardan çıkarılamadı.", targetBank)); return plan; }
        if (existing is not null && existing.Bank is null) { plan.Errors.Add(Loc.T("{0}: bank numarası tek değil.", targetBank)); return plan; }
        // Never mix index formats in one bank.
        if (format != src.Format)
            { plan.Errors.Add(Loc.T("Index formatları farklı (kaynak {0}, hedef {1}). Farklı model/OS arasında stil aktarımı desteklenmiyor.", src.Format, format)); return plan; }
        // The warning names where the bank byte came from: the siblings, or else the same bank in
        // the source set.
        if (existing is null)
            plan.Warnings.Add(fromSiblings is not null
                ? Loc.T("{0} yeni oluşturulacak (bank numarası 0x{1:X2}, komşu dosyalardan çıkarıldı).", targetBank, targetBank0)
                : Loc.T("{0} yeni oluşturulacak (bank numarası 0x{1:X2}, kaynak SET'teki aynı bankdan).", targetBank, targetBank0));

        // These are the settings block types already in the target bank. A new bank gives an empty
        // set, which turns off the per-style type warning below.
        var knownTypes = existing?.Items.Where(i => i.Kind == KorfKind.StyleHeader)
                                        .Select(i => i.BlockType).ToHashSet() ?? new HashSet<uint>();
        int capacity = SetLayoutRules.StyleCapacity(existing, format);
        // used holds every occupied target slot of any kind. taken holds the slots already given
        // out by this plan, so two sources never land on one slot.
        var used = existing?.Items.Select(i => (int)i.Slot).ToHashSet() ?? new HashSet<int>();
        var taken = new HashSet<int>();
        int cursor = startSlot;

        // Sounds are copied only between different sets; the layout checks below can still turn
        // this off.
        bool copySounds = options.CopySounds && !sameSet;
        var srcMap = UserBankMap.For(sourceRoot);
        var dstMap = UserBankMap.For(targetRoot);
        // Yeni SET: hedef haritası bilinmiyorsa kaynağınkini izler.
        if (options.CreateMissingSoundBanks && srcMap.IsKnownLayout && dstMap.Layout == SoundBankLayout.Unknown)
            dstMap = srcMap;
        if (copySounds)
        {
            // Both sets need a known sound-bank layout. Without one, no user bank file can be
            // matched, so sound copying is dropped with a warning.
            if (!srcMap.IsKnownLayout || !dstMap.IsKnownLayout)
            {
                plan.Warnings.Add(Loc.T("Sesler aktarılmayacak: kaynak {0}, hedef {1}. Ses aktarımı iki SET'te de ses bankları varken yapılır.", srcMap.LayoutText, dstMap.LayoutText));
                copySounds = false;
            }
        }
        if (copySounds)
        {
            if (srcMap.Layout == SoundBankLayout.Extended || dstMap.Layout == SoundBankLayout.Extended)
                plan.Warnings.Add(Loc.T("Genişletilmiş ses bankı düzeni (USER03/USER04/USERDK01…): bank eşlemesi istatistikle belirlendi, klavyede doğrulanmadı."));
        }
        // When soulpad is null, no style gets sound steps and nothing is re-encoded.
        var soulpad = copySounds
            ? new SoundContext(sourceRoot, targetRoot, srcMap, dstMap, options.CreateMissingSoundBanks)
            : null;

        foreach (int slot in sourceSlots)
        {
            var s = src.Items.FirstOrDefault(i => i.Slot == slot && i.Kind == KorfKind.Style);
            var st = src.Items.FirstOrDefault(i => i.Slot == slot && i.Kind == KorfKind.StyleHeader);
            // A slot needs both its style block and its settings block. The error shows the slot
            // 1-based.
            if (s is null || st is null)
            {
                plan.Errors.Add(Loc.T("Kaynak slot {0} boş veya eksik.", slot + 1));
                continue;
            }

            int target;
            // In overwrite mode the cursor moves one step per style whatever is there. With
            // startSlot 3 and three styles the targets are 3, 4 and 5, replacing existing blocks.
            if (options.Overwrite)
                target = cursor++;                      // hedef slotlara sırayla, varolanlar bloğuyla birlikte
            else
            {
                target = cursor;
                // Otherwise occupied and already-taken slots are skipped. With used {3, 4} and
                // cursor 3 the target is 5, and the next search starts at 6.
                while (target < capacity && (used.Contains(target) || taken.Contains(target)))
                    target++;
                cursor = target + 1;
            }
            // The cursor only grows, so once capacity is reached every later style in the list
            // also gets this error.
            if (target >= capacity)
            {
                plan.Errors.Add(Loc.T("'{0}': hedef bankta yer yok (kapasite {1}).", s.Name, capacity));
                continue;
            }
            // A style copied onto its own bank and slot in the same set is skipped, and its slot
            // is not marked as taken.
            if (sameSet && string.Equals(sourceBank, targetBank, StringComparison.OrdinalIgnoreCase) && target == slot)
            {
                plan.Warnings.Add(Loc.T("'{0}' zaten bu slotta; atlandı.", s.Name));
                continue;
            }
            taken.Add(target);

            // Overwrites names the style being replaced. It is "?" when the slot is occupied but
            // holds no style block.
            var item = new StylePlanItem
            {
                SourceSlot = slot, Name = s.Name, TargetSlot = target,
                Overwrites = used.Contains(target)
                    ? existing!.Items.FirstOrDefault(i => i.Slot == target && i.Kind == KorfKind.Style)?.Name ?? "?" : null,
            };
            // The check runs only when the target already has settings blocks to compare against.
            if (knownTypes.Count > 0 && !knownTypes.Contains(st.BlockType))
                item.Warnings.Add(Loc.T("ayar bloğu tipi {0} hedef banktakilerden farklı (başka model/OS olabilir)", st.BlockTypeHex));

            if (soulpad is not null)
            {
                // In this method sData holds the decoded settings block and tData the style data.
                // That matches the argument order of StyleSoundUses.Read below.
                byte[]? sData = null, tData = null;
                // If the settings fail to decode, a warning is added and no settings sounds are
                // read for this style.
                try { sData = st.Decode(); }
                catch (InvalidDataException ex) { item.Warnings.Add(Loc.T("ayar bloğu çözülemedi, sesler aktarılmayacak: ") + ex.Message); }
                // If the style data fails to decode, no warning is added; tData stays null and
                // only the settings tracks are read.
                try { tData = s.Decode(); } catch (InvalidDataException) { }
                // Only played uses of user-bank sounds count. Grouping by SoundRef gives one step
                // per distinct sound, whichever tracks play it.
                foreach (var g in StyleSoundUses.Read(tData, sData).Where(u => u.Played && u.Sound.IsUser).GroupBy(u => u.Sound))
                {
                    string track = string.Join(", ", g.Select(u => u.TrackName).Distinct());
                    // The first use's track number is the index the step reports for the whole
                    // group.
                    item.Sounds.Add(soulpad.Decide(track, g.First().Track, g.Key, plan));
                }
                if (item.NeedsReencode)
                    item.Warnings.Add(Loc.T("stil verisi ve ayar bloğu yeniden kodlanacak (yönlendirme); kodlayıcımızın klavyede testi henüz yapılmadı"));
            }
            plan.Items.Add(item);
        }

        // This warning appears only when the caller asked for sound copying inside one set.
        if (sameSet && options.CopySounds)
            plan.Warnings.Add(Loc.T("Aynı SET: kullanıcı sesleri zaten yerinde, ses aktarımı gerekmiyor."));
        return plan;
    }

    /// <summary>Writes a planned copy into a session. Throws if the plan still has errors.</summary>
    public static SetEditResult Apply(StyleTransferPlan plan, OutputOptions output) => Stage(plan).Commit(output);

    // The target session Apply commits, with the plan's styles and sounds put in.
    internal static SetEditSession Stage(StyleTransferPlan plan)
    {
        // Staging refuses a plan that has errors, and the message lists all of them.
        if (!plan.CanApply)
            throw new InvalidOperationException("plan cannot be applied: " + string.Join("; ", plan.Errors));

        var session = new SetEditSession(plan.TargetRoot);
        // The source bank is read again from disk, so its content may differ from what Plan saw.
        var src = KorfDocument.Load(Path.Combine(plan.SourceRoot, plan.SourceBank));
        // A target bank that does not exist is created empty in the format chosen by Plan.
        var dst = session.OpenOrCreate(plan.TargetBank, () => KorfDocument.CreateEmpty(plan.Format));

        foreach (var item in plan.Items)
        {
            // First throws if a planned block is no longer in the source.
            var s = src.Items.First(i => i.Slot == item.SourceSlot && i.Kind == KorfKind.Style);
            var st = src.Items.First(i => i.Slot == item.SourceSlot && i.Kind == KorfKind.StyleHeader);
            if (item.NeedsReencode)    // rewrite every user-bank sound reference to where it will live in the target
            {
                // A redirect keeps the sound's MSB and LSB and changes only the program to the
                // slot the sound gets in the target. Each Source appears once here because Plan
                // grouped an item's sounds by SoundRef.
                var map = item.Sounds.Where(x => x.Redirects).ToDictionary(
                    x => x.Source, x => new SoundRef(x.Source.Msb, x.Source.Lsb, (byte)x.TargetProgram));
                // Here sData is the style data and tData the settings, the reverse of the names
                // used in Plan.
                byte[] sData = s.Decode(), tData = st.Decode();
                var uses = StyleSoundUses.Read(sData, tData);
                // Every sound to redirect must still be played in the reloaded blocks. Otherwise
                // staging throws, so a style is never half redirected.
                foreach (var old in map.Keys)
                    if (!uses.Any(u => u.Played && u.Sound == old))
                        throw new InvalidOperationException($"{item.Name}: {old} changed since planning");
                // Redirect edits both arrays in place and returns how many references it wrote in
                // each.
                var (cs, ct) = StyleSoundUses.Redirect(sData, tData, map);
                // A block is re-encoded only if something in it was written. Otherwise the
                // original encoded block is kept.
                if (cs > 0)
                {
                    var ns = s.WithContent(sData);
                    // The re-encoded block must decode back to exactly the edited bytes, or
                    // staging throws before anything is put into the target.
                    if (!ns.Decode().AsSpan().SequenceEqual(sData)) throw new InvalidDataException("re-encoded style block does not decode to the edited data");
                    s = ns;
                }
                if (ct > 0)
                {
                    var nst = st.WithContent(tData);
                    if (!nst.Decode().AsSpan().SequenceEqual(tData)) throw new InvalidDataException("re-encoded settings block does not decode to the edited data");
                    st = nst;
                }
            }
            // Each block is stamped with the target bank byte and slot before it is stored.
            SetLayoutRules.PutStyle(dst, s.WithBankSlot(plan.TargetBankByte, (byte)item.TargetSlot),
                                         st.WithBankSlot(plan.TargetBankByte, (byte)item.TargetSlot));
            // Both the style and the settings slot are marked as touched in the session.
            session.Touch(plan.TargetBank, KorfKind.Style, (byte)item.TargetSlot);
            session.Touch(plan.TargetBank, KorfKind.StyleHeader, (byte)item.TargetSlot);
            // Only redirected sounds are listed in the session note, shown as source reference and
            // then MSB, LSB and new program.
            string ses = string.Join(", ", item.Sounds.Where(x => x.Redirects).Select(x => $"{x.Track} {x.Source} → {x.Source.Msb}/{x.Source.Lsb}/{x.TargetProgram}"));
            session.Note($"Stil '{item.Name}': {plan.SourceBank} #{item.SourceSlot + 1} → {plan.TargetBank} #{item.TargetSlot + 1}"
                         + (item.Overwrites is not null ? Loc.T(" (üzerine yazıldı: '{0}')", item.Overwrites) : "")
                         + (ses.Length > 0 ? Loc.T("; yönlendirme: {0}", ses) : ""));
        }

        // Copies are grouped by source and target file name, ignoring case, so each source sound
        // file is loaded once and each target file is opened once.
        foreach (var copies in plan.SoundCopies.GroupBy(c => (c.PcgFile.ToUpperInvariant(), c.TargetFile.ToUpperInvariant())))
        {
            var sdoc = KorfDocument.Load(Path.Combine(plan.SourceRoot, "SOUND", copies.Key.Item1));
            string target = Path.Combine("SOUND", copies.Key.Item2);
            // A sound bank missing from the target is created in the source file's format.
            var tdoc = session.OpenOrCreate(target, () => KorfDocument.CreateEmpty(sdoc.Format));
            // The bank byte comes from the target file, else from the known name of the sound
            // bank. Without either, staging throws.
            byte bank = tdoc.Bank ?? SetLayoutRules.KnownSoundBank(copies.Key.Item2)
                ?? throw new InvalidOperationException("bank byte for " + copies.Key.Item2 + " unknown");
            foreach (var c in copies)
            {
                // Single throws unless exactly one block in the source file sits at that slot.
                var it = sdoc.Items.Single(i => i.Slot == c.SourceSlot);
                SetLayoutRules.PutSingle(tdoc, it.WithBankSlot(bank, (byte)c.TargetSlot));
                session.Touch(target, it.Kind, (byte)c.TargetSlot);
                // The note leaves out the target file name when it is the same as the source name.
                string places = copies.Key.Item1 == copies.Key.Item2
                    ? $"{copies.Key.Item1} #{c.SourceSlot + 1} → #{c.TargetSlot + 1}"
                    : $"{copies.Key.Item1} #{c.SourceSlot + 1} → {copies.Key.Item2} #{c.TargetSlot + 1}";
                session.Note($"Ses '{c.Name}': " + places + (c.Warnings.Count > 0 ? " — " + string.Join("; ", c.Warnings) : ""));
            }
        }
        return session;
    }

    // ---- helpers ----

    internal static KorfDocument? TryLoad(string path, out string? error)
    {
        error = null;
        // Only I/O, invalid-data and access errors become a null result with a message; any other
        // exception passes up to the caller.
        try { return KorfDocument.Load(path); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { error = ex.Message; return null; }
    }

    /// <summary>Decides, once per sound, how the user sounds a style plays reach the target set.</summary>
    private sealed class SoundContext
    {
        private readonly string _src;
        private readonly string _tgt;
        private readonly UserBankMap _srcMap, _tgtMap;
        /// <summary>
        /// The multisample table is loaded lazily. _kmpLoaded is separate because the load may
        /// return null, and the flag stops it being tried again.
        /// </summary>
        private KmpMultisampleTable? _kmp;
        private bool _kmpLoaded;
        private readonly bool _createBanks;
        /// <summary>
        /// These caches hold one loaded document per sound file name, ignoring case. A null entry
        /// records a file that is missing or unreadable.
        /// </summary>
        private readonly Dictionary<string, KorfDocument?> _srcDocs = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, KorfDocument?> _tgtDocs = new(StringComparer.OrdinalIgnoreCase);
        // one decision per (source bank file, program): several tracks and styles often play the same sound
        private readonly Dictionary<(string, int), (SoundDecision, int, string, IReadOnlyList<string>)> _decided = new();
        // target slots a bank file is about to receive: taken even if not in plan.SoundCopies yet
        private readonly Dictionary<string, HashSet<int>> _reserved = new(StringComparer.OrdinalIgnoreCase);

        public SoundContext(string src, string tgt, UserBankMap srcMap, UserBankMap tgtMap,
                            bool createBanks)
        { _src = src; _tgt = tgt; _srcMap = srcMap; _tgtMap = tgtMap; _createBanks = createBanks; }

        /// <summary>
        /// A file is looked up once; after that the cached document or null is returned.
        /// </summary>
        private KorfDocument? Doc(Dictionary<string, KorfDocument?> cache, string root, string pcg) =>
            cache.TryGetValue(pcg, out var d) ? d
            : cache[pcg] = File.Exists(Path.Combine(root, "SOUND", pcg))
                ? TryLoad(Path.Combine(root, "SOUND", pcg), out _) : null;

        private KmpMultisampleTable? TargetKmp()
        {
            if (!_kmpLoaded)
            {
                // The table is read from MULTISMP/RAM.KMP under the target root.
                _kmp = KmpMultisampleTable.LoadFromKmpFile(Path.Combine(_tgt, "MULTISMP", "RAM.KMP"));
                _kmpLoaded = true;
            }
            return _kmp;
        }

        /// <summary>
        /// Decide picks one of several outcomes for a sound: unmapped bank, missing in source,
        /// target bank missing, already in target, copy to same slot, reuse identical slot, copy to
        /// new slot, or no free slot. Any copy is added to plan.SoundCopies as a side effect.
        /// </summary>
        public SoundStep Decide(string track, int index, SoundRef sref, StyleTransferPlan plan)
        {
            string? pcg = _srcMap.FileFor(sref.Msb, sref.Lsb);
            string? dstPcg = _tgtMap.FileFor(sref.Msb, sref.Lsb);
            // If either set has no user bank file for this MSB/LSB, the sound is left unchanged.
            // This result is not cached.
            if (pcg is null || dstPcg is null)
                return new SoundStep(track, index, sref, "", "", SoundDecision.UnmappedBank, sref.Program,
                                     new[] { Loc.T("bank {0}/{1} kullanıcı bankı değil; değiştirilmedi", sref.Msb, sref.Lsb) });
            // A cached decision is reused, but the step is rebuilt with the caller's track name
            // and index.
            if (_decided.TryGetValue((pcg, sref.Program), out var done))
                return new SoundStep(track, index, sref, pcg, done.Item3, done.Item1, done.Item2, done.Item4);

            var sdoc = Doc(_srcDocs, _src, pcg);
            // A user sound's program number is its slot in the bank file.
            var sitem = sdoc?.Items.FirstOrDefault(i => i.Slot == sref.Program);
            (SoundDecision dec, int target, string name, IReadOnlyList<string> warnings) done2;
            // The warning says whether the whole source file is absent or just this slot is empty.
            if (sitem is null)
                done2 = (SoundDecision.MissingInSource, sref.Program, Loc.T("(boş)"),
                         new[] { sdoc is null ? "kaynak SET'te " + pcg + " yok" : Loc.T("kaynak SET'te de bu slot boş") });
            else
            {
                // The reservation set for a target file is created on first use and shared by all
                // styles in the plan.
                var reserved = _reserved.TryGetValue(dstPcg, out var r) ? r : (_reserved[dstPcg] = []);
                var ddoc = Doc(_tgtDocs, _tgt, dstPcg);
                var dmatch = ddoc?.Items.FirstOrDefault(i => i.Slot == sref.Program);
                bool drumFile = UserBankMap.IsDrumFile(pcg);          // sample tables are per bank file
                bool pa = _tgtMap.Layout == SoundBankLayout.Pa800;
                // A missing target bank is planned for creation only when creation is enabled and
                // the file name has a known bank byte. The sound then keeps its slot.
                if (ddoc is null && _createBanks && SetLayoutRules.KnownSoundBank(dstPcg) is not null
                    && !reserved.Contains(sref.Program))
                {
                    reserved.Add(sref.Program);
                    var warnings = StyleTracks.RamWarnings(sitem, drumFile, TargetKmp(), pa);
                    warnings.Insert(0, Loc.T("hedefte {0} yoktu: bank oluşturulacak; bu SET yüklenince klavyedeki {0} onunla değişir", dstPcg));
                    done2 = (SoundDecision.CopySameSlot, sref.Program, sitem.Name, warnings);
                    plan.SoundCopies.Add(new SoundCopy(pcg, sref.Program, sref.Program, sitem.Name, warnings, dstPcg));
                }
                else if (ddoc is null) done2 = (SoundDecision.TargetBankMissing, sref.Program, sitem.Name,
                                                 new[] { Loc.T("hedef SET'te {0} yok (kısmi SET olabilir); ses aktarılmadı", dstPcg) });
                else if (ddoc.Format != sdoc!.Format)
                    done2 = (SoundDecision.TargetBankMissing, sref.Program, sitem.Name,
                             new[] { Loc.T("{0} index formatı farklı (kaynak {1}, hedef {2}); ses aktarılmadı", dstPcg, sdoc.Format, ddoc.Format) });
                else if (dmatch is not null && dmatch.SameBlock(sitem))
                    done2 = (SoundDecision.AlreadyInTarget, sref.Program, sitem.Name, Array.Empty<string>());
                else if (dmatch is null && !reserved.Contains(sref.Program))
                {
                    reserved.Add(sref.Program);
                    var warnings = StyleTracks.RamWarnings(sitem, drumFile, TargetKmp(), pa);
                    done2 = (SoundDecision.CopySameSlot, sref.Program, sitem.Name, warnings);
                    plan.SoundCopies.Add(new SoundCopy(pcg, sref.Program, sref.Program, sitem.Name, warnings, dstPcg));
                }
                else
                {
                    // The same slot is taken by a different block or already reserved. The first
                    // choice is any target slot holding an identical block, which needs no copy.
                    var identical = ddoc?.Items.FirstOrDefault(i => i.SameBlock(sitem));
                    if (identical is not null) done2 = (SoundDecision.UseIdenticalSlot, identical.Slot, sitem.Name, Array.Empty<string>());
                    else
                    {
                        var used = ddoc?.Items.Select(i => (int)i.Slot).ToHashSet() ?? [];
                        // The lowest slot from 0 to 127 that is neither occupied nor reserved is
                        // used. With occupied {0, 1, 5} and reserved {2} it picks 3, and -1 means
                        // the file is full.
                        int once = Enumerable.Range(0, 128).FirstOrDefault(s => !used.Contains(s) && !reserved.Contains(s), -1);
                        // When the file is full the style keeps its original program, and no copy
                        // is planned.
                        if (once < 0) done2 = (SoundDecision.NoFreeSlot, sref.Program, sitem.Name, new[] { Loc.T("{0} hedefte dolu; bu kanal değiştirilmedi", dstPcg) });
                        else
                        {
                            reserved.Add(once);
                            var warnings = StyleTracks.RamWarnings(sitem, drumFile, TargetKmp(), pa);
                            done2 = (SoundDecision.CopyNewSlot, once, sitem.Name, warnings);
                            plan.SoundCopies.Add(new SoundCopy(pcg, sref.Program, once, sitem.Name, warnings, dstPcg));
                        }
                    }
                }
            }
            // The decision is stored under the source file and program, so later styles playing
            // this sound reuse it without reserving another slot.
            _decided[(pcg, sref.Program)] = done2;  // every track that plays this sound repeats the first decision
            return new SoundStep(track, index, sref, pcg, done2.name, done2.dec, done2.target, done2.warnings);
        }
    }
}
