/*
 * Plans and applies the swap of one sound reference (an MSB, LSB and program triple) for another
 * across a SET folder's style, performance and pad files. Refusal and ScopeRefusal decide whether
 * a SET may be touched at all. Plan uses Items to load each file, decode its blocks and read their
 * sound addresses through Places, then builds the list of changes, counts and warnings without
 * writing anything. Apply checks every planned byte again, edits the blocks through a
 * SetEditSession, commits to a new folder, and then calls Verify to reload the output and compare
 * it with originals loaded before editing; if verification fails, the written folder is deleted.
 * Program Change and Bank Select events inside the note data are only counted, never changed.
 */
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// Bir sesin (MSB 120 / 121) başka bir sesle yer değiştirilmesi — seçilen kapsamda aynı sesi
/// çağıran TÜM yerler değişir; başka hiçbir ayara dokunulmaz.
///
/// <para><b>Bilinen sınır: nota verisinin içindeki olaylar
/// (<c>0xC0</c> Program Change ve <c>0xB0</c> 0/32 CC) <u>DEĞİŞTİRİLMEZ</u>.</b>
/// Bu olaylar yalnızca sayılır ve uyarı olarak bildirilir.</para>
/// </summary>
public static class SoundRemap
{
    /// <summary>
    /// Plan adds an error when more pairs than this are supplied, and it counts pairs that are
    /// switched off as well.
    /// </summary>
    public const int MaxPairs = 4;

    /// <summary>
    /// Kapsam başına taranan klasör, dosya maskesi ve blok türleri.
    /// </summary>
    private static readonly (RemapScopes Scope, string Folder, string Mask, byte[] BlockKinds)[] Sources =
    {
        (RemapScopes.Style,       "STYLE",       "*.STY", [KorfKind.Style, KorfKind.StyleHeader]),
        (RemapScopes.Performance, "PERFORM",     "*.PRF", [1]),
        (RemapScopes.Performance, "KEYBOARDSET", "*.PRF", [1]),
        (RemapScopes.Pad,         "PAD",         "*.PAD", [9]),
    };

    /// <summary>
    /// Indexed by a settings row's Index. Performance rows use the name alone, and style header
    /// rows prefix it with the STS group, so Group 0 with Index 1 gives "STS1 Upper 1".
    /// </summary>
    private static readonly string[] KeyboardRows = ["Lower", "Upper 1", "Upper 2", "Upper 3"];

    /// <summary>
    /// Reddedilme gerekçesi — <c>null</c> ise SET'e yazılabilir.
    ///
    /// <para>Kök bir SOLMEREX girdisinin kendisiyse ya da STYLE / KEYBOARDSET / PAD altında
    /// <c>.STG / .KSC / .PDC</c> dosyaları varsa <b>hiçbir şeye dokunulmaz</b>: bu dosyalardaki
    /// ses adreslerinin yeri doğrulanmadı.</para>
    /// </summary>
    public static string? Refusal(string root)
    {
        // A missing root is refused before any other check, so the later directory scans always
        // run on an existing folder.
        if (!Directory.Exists(root))
            return Loc.T("SET klasörü bulunamadı.");
        // The same refusal text is returned both for a root that is itself a SOLMEREX entry and
        // for a SET that contains .STG, .KSC or .PDC files.
        string what = Loc.T("Pa5X SOLMEREX: .STG / .KSC / .PDC dosyalarındaki ses adreslerinin yeri doğrulanmadı; ReMAP bu SET'e yazmaz.");
        // Kök bir SOLMEREX girdisinin kendisiyse SET'in içine girilmiş demektir.
        if (string.Equals(Path.GetExtension(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            ".SOLMEREX", StringComparison.OrdinalIgnoreCase))
            return what;
        // The three folders are searched recursively. A single file with one of these extensions
        // anywhere below them refuses the whole SET, and upper-casing the extension makes the
        // match case-insensitive.
        foreach (string folder in new[] { "STYLE", "KEYBOARDSET", "PAD" })
        {
            string dir = Path.Combine(root, folder);
            if (Directory.Exists(dir)
                && Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                    .Any(f => Path.GetExtension(f).ToUpperInvariant() is ".STG" or ".KSC" or ".PDC"))
                return what;
        }
        return null;
    }

    /// <summary>
    /// SET kapsama göre de bakılır: seçilen kapsamın klasörü yoksa ya da boşsa gerekçe döner.
    /// </summary>
    public static string? ScopeRefusal(string root, RemapScopes scope)
    {
        // The whole-SET refusal wins, so a scope-specific reason is given only for a SET that
        // Refusal accepts.
        if (Refusal(root) is { } r)
            return r;
        // One scope can map to several folders. Performance needs PERFORM or KEYBOARDSET, which is
        // why the refusal text joins the folder names with " / ".
        List<string> needs = Sources.Where(s => s.Scope == scope).Select(s => s.Folder).ToList();
        // One existing folder holding any file at all is enough. The files are not filtered by the
        // scope's mask, so an empty PERFORM next to a filled KEYBOARDSET still passes.
        return needs.Any(f => Directory.Exists(Path.Combine(root, f))
                              && Directory.EnumerateFiles(Path.Combine(root, f), "*.*", Fs.Ci).Any())
            ? null
            : Loc.T("Bu SET'te {0} klasörü yok ya da boş.", string.Join(" / ", needs));
    }

    /// <summary>
    /// Bir bloktaki ses yerleri (adresleri ve değerleriyle) — düzeni doğrulanmamış ya da
    /// okunamayan bloklar için <c>null</c>.
    /// </summary>
    public static IReadOnlyList<SoundPlace>? Places(byte kind, uint blockType, byte[] plain)
    {
        // Only layouts handled here yield places. Every other kind or block type falls through to
        // null, and the caller reports such a block as unverified.
        switch (kind)
        {
            case KorfKind.Style:
                // Style blocks are read only when the block type shifted right by 8 bits equals
                // 0x60000; other style block types return null.
                if (blockType >> 8 == 0x60000u)
                {
                    try
                    {
                        // Each record is labelled with its track name and element name. A
                        // StyleFormatException turns into null instead of escaping, so one bad
                        // block cannot stop the scan.
                        return StyleElementSounds.Read(plain, true)
                            .Select(r => Place($"{StyleSettingsReader.StyleTrackNames[r.Track]} · {StyleSequence.ElementName(r.Element)}", r)).ToList();
                    }
                    catch (StyleFormatException) { return null; }
                }
                break;
            // Kind 9 is the pad kind in Sources, and it is read only for block types whose upper
            // bits equal 0xC0000.
            case 9:
                if (blockType >> 8 == 0xC0000u)
                {
                    try
                    {
                        // A pad block reports one place only: the record with element 0 on track
                        // 0. Any other records are ignored.
                        ElementSoundRecord? pad = StyleElementSounds.Read(plain, true)
                            .FirstOrDefault(r => r.Element == 0 && r.Track == 0);
                        // A pad block with no such record counts as unreadable (null), not as
                        // having no sounds.
                        return pad is null ? null : new SoundPlace[] { Place("Pad", pad) };
                    }
                    catch (StyleFormatException) { return null; }
                }
                break;
            case 1:
            // Performance blocks (kind 1) and style header blocks share the settings row reader.
            // If TryRead fails, the block is unverified.
            case KorfKind.StyleHeader:
                if (!SettingsSoundRows.TryRead(blockType, plain, out IReadOnlyList<SettingsSoundRow>? rows))
                    return null;
                // A negative Group marks a settings row, which is labelled by its style track
                // name. A style header row gets the "STS{n} row" label, and a performance row gets
                // the keyboard row name alone.
                return rows.Select(r => new SoundPlace(r.Group < 0 ? Loc.T("{0} (ayar satırı)", StyleSettingsReader.StyleTrackNames[r.Index])
                                                  : kind == KorfKind.StyleHeader ? $"STS{r.Group + 1} {KeyboardRows[r.Index]}" : KeyboardRows[r.Index],
                    r.MsbOffset, r.LsbOffset, r.ProgramOffset, new SoundRef(r.Msb, r.Lsb, r.Program))).ToList();
        }
        return null;
    }

    /// <summary>
    /// The place keeps the three byte offsets together with the values read from them. Apply later
    /// checks those same values before it overwrites anything.
    /// </summary>
    internal static SoundPlace Place(string label, ElementSoundRecord r)
        => new(label, r.MsbOffset, r.LsbOffset, r.ProgramOffset, new SoundRef(r.Msb, r.Lsb, r.Program));

    /// <summary>En fazla dört çift. Hiçbir şey yazılmaz; yalnızca plan kurulur.</summary>
    public static SoundRemapPlan Plan(string root, IReadOnlyList<RemapPair> pairs, RemapScopes scopes,
        IReadOnlyCollection<(string File, int Slot)>? styleScope = null)
    {
        // The full path is stored in the plan, so the relative file keys produced by Items, and
        // the later reads in Apply, all resolve against the same root.
        root = Path.GetFullPath(root);
        // Belirli stil slotları istendiyse yalnızca STYLE kapsamına bakılır.
        if (styleScope is not null)
            scopes = RemapScopes.Style;
        // Errors are gathered, not thrown, so a caller can show every problem with the request at
        // once.
        var plan = new SoundRemapPlan { Root = root, Scopes = scopes };
        plan.Pairs.AddRange(pairs.Where(p => p.On));
        // This counts all supplied pairs, whether on or off, while the checks below look only at
        // the pairs that are on.
        if (pairs.Count > MaxPairs)
            plan.Errors.Add(Loc.T("En fazla {0} çift kullanılabilir.", MaxPairs));
        if (plan.Pairs.Count == 0)
            plan.Errors.Add(Loc.T("Açık (ON) bir çift yok."));
        if (scopes == RemapScopes.None)
            plan.Errors.Add(Loc.T("Kapsam seçilmedi (STYLE / PERFORMANCE / PAD)."));

        // Because of the else-if chain, each pair reports at most its first failing check:
        // identical sounds, then an MSB outside 120 and 121, then a mix of drum and melodic.
        foreach (RemapPair p in plan.Pairs)
        {
            if (p.From == p.To)
                plan.Errors.Add(Loc.T("{0}: A ve B aynı ses.", p.From));
            // ReMAP yalnızca SES referanslarına (MSB 121) ve DAVUL referanslarına (MSB 120) dokunur.
            else if (p.From.Msb is not (120 or 121) || p.To.Msb is not (120 or 121))
                plan.Errors.Add(Loc.T("{0} → {1}: yalnızca MSB 120 (davul seti) ve 121 (ses) adresleri değiştirilir.", p.From, p.To));
            else if (p.From.IsDrum != p.To.IsDrum)
                plan.Errors.Add(Loc.T("{0} → {1}: davul seti (MSB 120) ile melodik ses (MSB 121) birbirinin yerine konamaz.", p.From, p.To));
        }

        // Two rules for the same A sound would make the redirect ambiguous. Catching them here
        // also keeps the ToDictionary call further down from throwing on a duplicate key.
        if (plan.Pairs.Select(p => p.From).Distinct().Count() != plan.Pairs.Count)
            plan.Errors.Add(Loc.T("Aynı ses için birden fazla kural var."));

        if (Refusal(root) is { } no)
            plan.Errors.Add(no);
        // With any error the plan returns before a file is opened, so it carries no changes.
        if (plan.Errors.Count > 0)
            return plan;

        var redirect = plan.Pairs.ToDictionary(p => p.From, p => p.To);
        // A and B sounds are both tracked, so the Before counts can report how often each one is
        // used in the report.
        var involved = plan.Pairs.SelectMany(p => (SoundRef[])[p.From, p.To]).ToHashSet();
        // File names are upper-cased here and when items are filtered, so a requested style slot
        // matches whatever the case of the file name on disk.
        var scopeSet = styleScope is null ? null
            : styleScope.Select(s => (s.File.ToUpperInvariant(), s.Slot)).ToHashSet();

        // Yeni ses bir kullanıcı sesiyse durumu denetlenir.
        var describe = SoundUsageReport.Describer(root);
        // Each distinct user sound used as a target is checked once. A status other than Ok
        // becomes a warning, not an error, so the plan can still be applied.
        foreach (SoundRef target in plan.Pairs.Select(p => p.To).Distinct().Where(t => t.IsUser))
        {
            var (_, status, text) = describe(target);
            if (status != HealthStatus.Ok)
                plan.Warnings.Add(Loc.T("Yeni ses {0}: {1}", target, text));
        }

        // Files that cannot be loaded add their warnings straight into the plan. The slot filter
        // applies only when specific style slots were requested.
        var items = Items(root, scopes, plan.Warnings)
            .Where(it => scopeSet is null || scopeSet.Contains((it.File.ToUpperInvariant(), it.Slot)))
            .ToList();
        // This collects the style slots where any block failed to read. Blocks of the same slot
        // that did read are skipped below, so a style is changed in all of its readable blocks or
        // in none.
        HashSet<(string, int)> unreadStyleSlots = items
            .Where(it => it.Scope == RemapScopes.Style && it.Places is null)
            .Select(it => (it.File.ToUpperInvariant(), it.Slot)).ToHashSet();
        // The event totals and the unread count are kept for each item, even for items whose sound
        // places could not be read.
        foreach (var it in items)
        {
            // SoundEvents below zero means the sequence was unreadable. Such items are counted apart
            // and never added to the event totals.
            if (it.SoundEvents > 0)
                plan.SequenceSoundEvents[it.Scope] = plan.SequenceSoundEvents.GetValueOrDefault(it.Scope) + it.SoundEvents;
            else if (it.SoundEvents < 0)
                plan.SequenceUnread++;
            // The reason from Items becomes the skip reason. Skipped items produce no changes and
            // add nothing to the Before counts.
            if (it.Places is null)
                plan.Skipped.Add(new SoundRemapSkip(it.Scope, it.File, it.Slot, it.Block, it.Error));
            else if (it.Scope == RemapScopes.Style && unreadStyleSlots.Contains((it.File.ToUpperInvariant(), it.Slot)))
                plan.Skipped.Add(new SoundRemapSkip(it.Scope, it.File, it.Slot, it.Block,
                    Loc.T("stilin diğer bloğu okunamadı")));
            else foreach (SoundPlace place in it.Places)
            {
                // Every occurrence is counted for each scope, including places that will not
                // change, so the reported A and B totals describe the whole scope.
                if (involved.Contains(place.Sound))
                    plan.Before[(it.Scope, place.Sound)] = plan.Before.GetValueOrDefault((it.Scope, place.Sound)) + 1;
                // A change is recorded for each place whose current sound has a rule. Block is
                // never null here, because Items always supplies a block name.
                if (redirect.TryGetValue(place.Sound, out SoundRef to))
                    plan.Changes.Add(new SoundRemapChange(it.Scope, it.File, it.Slot, it.BlockKind, it.Block!,
                        place, to));
            }
        }

        // Nota verisindeki ses seçen olaylar ayrıca sayılır; bunlar değiştirilmez.
        foreach ((RemapScopes scope, int count) in plan.SequenceSoundEvents)
            plan.Warnings.Add(Loc.T("{0}: nota verisinde ses seçebilen {1} olay var (Program Change / Bank Select). " +
                     "Bunlar DEĞİŞTİRİLMEZ; A sesi orada seçiliyse kalır.", ScopeName(scope), count));

        // The experimental pad warning appears only when at least one pad place will really
        // change.
        if (scopes.HasFlag(RemapScopes.Pad) && plan.Changes.Any(c => c.Scope == RemapScopes.Pad))
            plan.Warnings.Add(Loc.T("PAD deneyseldir: pad sesinin yeri yalnızca veriden çıkarıldı, hiçbir klavyede gözlenmedi."));

        // The skipped items of each selected scope are summarised by reason and count. For
        // example, two undecodable blocks and one locked block produce two entries joined by "; ".
        foreach (RemapScopes s in new[] { RemapScopes.Style, RemapScopes.Performance, RemapScopes.Pad }.Where(s => scopes.HasFlag(s)))
        {
            int bad = plan.Skipped.Count(s2 => s2.Scope == s);
            if (bad > 0)
                plan.Warnings.Add(Loc.T("{0}: {1} öğe okunamadı ve DEĞİŞTİRİLMEYECEK ({2}). Bu öğelerde A sesi kalabilir.",
                    ScopeName(s), bad, string.Join("; ", plan.Skipped.Where(s2 => s2.Scope == s).GroupBy(s2 => s2.Reason)
                    .Select(g => $"{g.Key}: {g.Count()}"))));
        }

        // A plan with nothing to change is still returned; the caller gets the warnings and no
        // changes.
        if (plan.Changes.Count == 0)
            plan.Warnings.Add(Loc.T("Seçilen kapsamda bu sesleri kullanan yer bulunamadı."));
        return plan;
    }

    /// <summary>
    /// Nota verisindeki Program Change (<c>0xC0</c>) ve Bank Select (<c>0xB0</c> 0/32) olaylarının sayısı.
    /// <paramref name="plain"/> çözülemiyorsa <c>-1</c> döner.
    /// </summary>
    public static int SequenceSoundEvents(byte[] plain)
    {
        try
        {
            // The plain data is parsed as a full sequence. For the exception types listed below, a
            // parse failure gives -1 instead of throwing.
            StyleSequence seq = StyleSequence.Parse(plain);
            // Events are counted in every playlist of every element, and then the raw pattern
            // bodies are counted on top of that.
            int n = seq.Elements.Sum(e => e.Playlists.Sum(p => CountSoundEvents(p.Events)));
            foreach (StylePattern pattern in seq.Patterns)
                n += CountSoundEvents(StyleSequence.ParseEvents(pattern.Body, out _));
            return n;
        }
        catch (Exception ex) when (ex is StyleFormatException or IndexOutOfRangeException or ArgumentException)
        {
            // A negative value tells Plan that the sequence was unreadable, and Plan adds it to
            // SequenceUnread, not to the event totals.
            return -1;
        }
    }

    /// <summary>
    /// Every Program event counts, and so does a control change whose controller number is 0 or 32,
    /// the MIDI bank select MSB and LSB.
    /// </summary>
    internal static int CountSoundEvents(IEnumerable<StyleEvent> events)
        => events.Count(e => e.Kind == StyleEventKind.Program
            || (e.Kind == StyleEventKind.Cc && e.Data1 is 0 or 32));

    /// <summary>
    /// Combined or unknown flag values fall back to the enum's own text.
    /// </summary>
    public static string ScopeName(RemapScopes scope) => scope switch
    {
        RemapScopes.Style => "STYLE",
        RemapScopes.Performance => "PERFORMANCE",
        RemapScopes.Pad => "PAD",
        _ => scope.ToString(),
    };

    /// <summary>
    /// Seçilen kapsamlardaki tüm öğeler; okunamayan dosyalar <paramref name="warnings"/>'e yazılır.
    /// </summary>
    private static IEnumerable<(RemapScopes Scope, string File, int Slot, byte BlockKind, string? Block,
        IReadOnlyList<SoundPlace>? Places, string Error, int SoundEvents)>
        Items(string root, RemapScopes scopes, List<string> warnings)
    {
        // Only the source rows whose scope is among the requested flags are read. The Performance
        // scope therefore reads both PERFORM and KEYBOARDSET.
        foreach (var (scope, folder, mask, blockKinds) in Sources.Where(s => scopes.HasFlag(s.Scope)))
        {
            string dir = Path.Combine(root, folder);
            // A folder that is missing is passed over without a warning. ScopeRefusal is what
            // reports a scope that has no files.
            if (!Directory.Exists(dir)) continue;
            // Sorting the files without regard to case keeps the order of items, changes and
            // reports the same from run to run.
            foreach (string file in Directory.GetFiles(dir, mask, Fs.Ci).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                // The path relative to the root becomes the file key that Apply and Verify use to
                // reopen the same file in the source and in the output.
                string relative = Path.GetRelativePath(root, file);
                KorfDocument? doc = StyleTransfer.TryLoad(file, out string? error);
                // A file that cannot be loaded yields no items, so it appears among the warnings
                // but never among the skipped items.
                if (doc is null) { warnings.Add(Loc.T("{0} okunamadı: {1}", relative, error!)); continue; }
                foreach (KorfItem item in doc.Items.Where(i => blockKinds.Contains(i.Kind)))
                {
                    // A style header block takes the name of the style block in the same slot, and
                    // keeps its own name only when no such block exists.
                    string block = item.Kind != KorfKind.StyleHeader ? item.Name
                        : doc.Items.FirstOrDefault(i => i.Kind == KorfKind.Style && i.Slot == item.Slot)?.Name ?? item.Name;
                    IReadOnlyList<SoundPlace>? places = null;
                    string why = "";
                    int soundEvents = 0;
                    // Blocks with bit 0x40 set in their block type are never decoded. They come
                    // back with no places and the locked-data reason.
                    if ((item.BlockType & 0x40u) != 0)
                        why = Loc.T("korumalı (kilitli) veri");
                    else try
                        {
                            byte[] plain = item.Decode();
                            places = Places(item.Kind, item.BlockType, plain);
                            // Note data is counted only for style and pad kinds, and only for
                            // blocks that decoded. Every other item reports 0 events.
                            if (item.Kind is KorfKind.Style or 9)
                                soundEvents = SequenceSoundEvents(plain);
                            if (places is null) why = Loc.T("düzen doğrulanmadı (blok tipi {0})", item.BlockTypeHex);
                        }
                        catch (InvalidDataException) { why = Loc.T("blok çözülemedi"); }
                    // A readable item carries an empty reason. A reason is set only when places is
                    // null or decoding failed.
                    yield return (scope, relative, item.Slot, item.Kind, block, places, why, soundEvents);
                }
            }
        }
    }

    /// <summary>Bu sesi şu an kullanan yerler — plan kurulmadan da görülebilsin diye public.</summary>
    public static Dictionary<SoundRef, int> Usage(string root, RemapScopes scopes)
    {
        var count = new Dictionary<SoundRef, int>();
        // A refused SET returns an empty map, the same result as a SET in which no sound is used.
        if (Refusal(root) is not null) return count;
        // Load warnings go into a throwaway list, and unreadable items add nothing. The counts
        // cover only places that could be read, summed over all selected scopes.
        foreach (var it in Items(Path.GetFullPath(root), scopes, []))
            foreach (SoundPlace p in it.Places ?? [])
                count[p.Sound] = count.GetValueOrDefault(p.Sound) + 1;
        return count;
    }

    /// <summary>
    /// Planı yeni bir SET klasörüne yazar — yalnızca planlanan ses adreslerini değiştirir,
    /// ardından yazılanı doğrular; doğrulama başarısızsa yazılan klasör silinir.
    /// </summary>
    public static SetEditResult Apply(SoundRemapPlan plan, OutputOptions output)
        => Apply(plan, output, (session, o) => session.Commit(o));

    // The same, with the commit handed in: SetEditSession.Commit (behind its licence check), or the
    // write that runs right after that check.
    internal static SetEditResult Apply(SoundRemapPlan plan, OutputOptions output,
        Func<SetEditSession, OutputOptions, SetEditResult> commit)
    {
        // The exception message lists the plan's errors, or says there is nothing to change when
        // the plan has no errors.
        if (!plan.CanApply)
            throw new InvalidOperationException(string.Join("; ", plan.Errors.DefaultIfEmpty("nothing to change")));
        // Only the default output mode is accepted. Any other mode returns a failure before a file
        // is opened.
        if (output.Mode != default)
            return new() { Success = false, Issues = [Loc.T("ReMAP her zaman yeni bir SET klasörüne yazılır; açık SET'in üzerine yazılmaz.")] };

        SetEditSession session = new(plan.Root);

        // Düzenlenen tüm dosyaların asılları en baştan okunur; doğrulama onlara göre yapılır.
        var originals = new Dictionary<string, KorfDocument>(StringComparer.OrdinalIgnoreCase);
        // Changes are grouped by file without regard to case, matching the grouping in Verify, so
        // both methods see the same set of files.
        foreach (IGrouping<string, SoundRemapChange> file in plan.Changes.GroupBy(c => c.File, StringComparer.OrdinalIgnoreCase))
        {
            // The original is loaded apart from the session's copy. Verify compares the output
            // against this unedited document, never against the session's edited one.
            KorfDocument original = originals[file.Key] = KorfDocument.Load(Path.Combine(plan.Root, file.Key));
            KorfDocument doc = session.Open(file.Key) ?? throw new FileNotFoundException(file.Key);

            // All changes to one block are applied together, so the block is decoded once and
            // encoded again once.
            foreach (IGrouping<(byte, int), SoundRemapChange> byItem in file.GroupBy(c => (c.BlockKind, c.Slot)))
            {
                // The block is found again by kind and slot. If it is gone, the file no longer
                // matches the plan, and the whole apply stops before the commit.
                int index = doc.Items.FindIndex(i => i.Kind == byItem.Key.Item1 && i.Slot == byItem.Key.Item2);
                if (index < 0) throw new InvalidOperationException($"{file.Key} #{byItem.Key.Item2 + 1}: changed since planning");
                byte[] plain = doc.Items[index].Decode();

                // ÖNCE: bu blokta, planın dediği yerde planın gördüğü ses var mı?
                foreach (SoundRemapChange change in byItem)
                {
                    // Every place in the block is checked before any byte is written, so a
                    // mismatch throws while this block is still unedited.
                    SoundPlace p = change.Place;
                    if (p.ProgramOffset >= plain.Length || plain[p.MsbOffset] != change.From.Msb
                        || plain[p.LsbOffset] != change.From.Lsb || plain[p.ProgramOffset] != change.From.Program)
                        throw new InvalidOperationException($"{change.ItemName} {p.Label}: changed since planning");
                }
                // SONRA: üç adres de yeni sesle değiştirilir.
                foreach (SoundRemapChange change in byItem)
                {
                    // All three bytes are written even when a component stays the same. Verify
                    // counts as changed only the components that differ.
                    plain[change.Place.MsbOffset] = change.To.Msb;
                    plain[change.Place.LsbOffset] = change.To.Lsb;
                    plain[change.Place.ProgramOffset] = change.To.Program;
                }
                // The edited data is encoded again, and the result must decode back to exactly the
                // edited bytes before it replaces the item.
                KorfItem changed = doc.Items[index].WithContent(plain);
                if (!changed.Decode().AsSpan().SequenceEqual(plain))
                    throw new InvalidDataException("re-encoded block does not decode to the edited data");
                doc.Items[index] = changed;
                // The touched block is recorded in the session by kind and slot, with the slot
                // narrowed to a byte.
                session.Touch(file.Key, byItem.Key.Item1, (byte)byItem.Key.Item2);
            }
            // The note for each file lists each distinct A to B pair with the number of places it
            // changed.
            session.Note($"ReMAP {file.Key}: " + string.Join(", ",
                file.GroupBy(c => (c.From, c.To)).Select(g => $"{g.Key.From} → {g.Key.To} ({g.Count()})")));
        }

        // Nothing reaches the output folder before this call. If the commit fails, its result is
        // returned unchanged.
        SetEditResult result = commit(session, output);
        if (!result.Success) return result;

        // Yazılan dosyalar geri okunup asıllarıyla karşılaştırılır.
        List<string> proof = [];
        List<string> problems;
        // Any of the listed read or format failures during verification becomes a single problem,
        // which leads to the output being deleted, not to an exception.
        try { problems = Verify(plan, result.OutputRoot, originals, out proof); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or IndexOutOfRangeException or ArgumentException)
        { problems = [ex.Message]; }

        // On success the verification summary is appended to the commit log, and every other field
        // of the commit result is kept.
        if (problems.Count == 0)
            return new SetEditResult
            {
                Success = true,
                OutputRoot = result.OutputRoot,
                ReportPath = result.ReportPath,
                ChangedFiles = result.ChangedFiles,
                Log = result.Log.Concat(proof).ToList(),
                Issues = result.Issues,
            };

        try
        {
            // Both the written folder and its report are removed, so a SET that failed
            // verification is not left on disk.
            if (Directory.Exists(result.OutputRoot)) Directory.Delete(result.OutputRoot, recursive: true);
            if (result.ReportPath.Length > 0 && File.Exists(result.ReportPath)) File.Delete(result.ReportPath);
            problems.Add(Loc.T("Yazılan klasör ve raporu silindi: {0}", result.OutputRoot));
        }
        catch (Exception de) when (de is IOException or UnauthorizedAccessException)
        { problems.Add(Loc.T("Yazılan klasör silinemedi, KULLANMAYIN: {0} ({1})", result.OutputRoot, de.Message)); }

        // The headline goes first, followed by the individual problems and the cleanup message.
        problems.Insert(0, Loc.T("ReMAP doğrulaması başarısız: yazılan SET plana uymuyor."));
        // OutputRoot is cleared, so a caller cannot open the deleted or untrusted folder.
        return new SetEditResult { Success = false, OutputRoot = "", Log = result.Log, Issues = problems };
    }

    /// <summary>
    /// Yazılan SET yeniden açılır ve şunlar denetlenir:
    /// <list type="bullet">
    ///   <item>öğe sayısı ve indeks kayıtları aynen;</item>
    ///   <item>planlanmayan hiçbir blok değişmedi;</item>
    ///   <item>her değiştirilmiş blokta tip ve uzunluk aynı, yalnızca planlanan adreslerdeki
    ///         baytlar farklı;</item>
    ///   <item>yeniden okunan her ses yeri planın yönlendirmesine uyuyor.</item>
    /// </list>
    /// Sorun yoksa <paramref name="proof"/> özet satırlarıyla doldurulur.
    /// </summary>
    public static List<string> Verify(SoundRemapPlan plan, string outputRoot,
        IReadOnlyDictionary<string, KorfDocument> originals, out List<string> proof)
    {
        List<string> problems = [];
        proof = [];
        // Each pair's A maps to its B. Sounds without a rule must read back unchanged.
        Dictionary<SoundRef, SoundRef> redirect = plan.Pairs.ToDictionary(p => p.From, p => p.To);
        int files = 0, changedBlocks = 0, changedPlaces = 0, changedBytes = 0, identicalItems = 0;

        foreach (IGrouping<string, SoundRemapChange> file in plan.Changes.GroupBy(c => c.File, StringComparer.OrdinalIgnoreCase))
        {
            files++;
            // The originals must hold every file key found in the plan's changes, because they are
            // looked up without a fallback.
            KorfDocument original = originals[file.Key];
            KorfDocument changed;
            // A file that fails to load is reported, and checking moves on to the next file.
            try { changed = KorfDocument.Load(Path.Combine(outputRoot, file.Key)); }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            { problems.Add(file.Key + ": " + ex.Message); continue; }
            if (changed.Items.Count != original.Items.Count)
            {
                problems.Add(file.Key + ": item count changed");
                continue;
            }

            Dictionary<(byte Kind, int Slot), List<SoundRemapChange>> byItem =
                file.GroupBy(c => (c.BlockKind, c.Slot)).ToDictionary(g => g.Key, g => g.ToList());

            // Items are compared by position, so the output must keep the original order of items
            // as well as their count.
            for (int k = 0; k < original.Items.Count; k++)
            {
                KorfItem a = original.Items[k], b = changed.Items[k];
                string id = $"{file.Key} #{a.Slot + 1} '{a.Name}'";
                // The index record bytes must be identical even for changed blocks. The planned
                // edit touches only block content.
                if (!a.Record.AsSpan().SequenceEqual(b.Record))
                { problems.Add(id + ": index record changed"); continue; }

                // An item without planned changes must be the same block as before; matching items
                // are counted for the proof.
                if (!byItem.TryGetValue((a.Kind, (int)a.Slot), out List<SoundRemapChange>? changes))
                {
                    if (!a.SameBlock(b))
                        problems.Add(id + ": a block outside the plan changed");
                    else identicalItems++;
                    continue;
                }
                changedBlocks++;

                byte[] before = a.Decode(), after = b.Decode();
                if (a.BlockType != b.BlockType || before.Length != after.Length)
                { problems.Add(id + ": block type or size changed"); continue; }

                // Yalnızca planlanan adreslerdeki değişen baytlar farklı olabilir.
                var doneOffsets = new HashSet<int>();
                // A component is expected to differ only when A and B differ in it. For example,
                // two sounds that differ only in program expect a change at the program offset
                // alone.
                foreach (SoundRemapChange c in changes)
                {
                    changedPlaces++;
                    if (c.From.Msb != c.To.Msb) doneOffsets.Add(c.Place.MsbOffset);
                    if (c.From.Lsb != c.To.Lsb) doneOffsets.Add(c.Place.LsbOffset);
                    if (c.From.Program != c.To.Program) doneOffsets.Add(c.Place.ProgramOffset);
                }
                // Every differing byte offset is collected. Set equality catches both a stray
                // change and a planned change that never landed.
                List<int> differing = Enumerable.Range(0, before.Length).Where(i => before[i] != after[i]).ToList();
                changedBytes += differing.Count;
                if (!doneOffsets.SetEquals(differing))
                { problems.Add(id + ": bytes outside the planned addresses differ"); continue; }

                // Both versions are read again through Places, so the edited block must still
                // parse with the same number of places.
                var oldPlaces = Places(a.Kind, a.BlockType, before);
                var newPlaces = Places(b.Kind, b.BlockType, after);
                if (oldPlaces is null || newPlaces is null || oldPlaces.Count != newPlaces.Count)
                { problems.Add(id + ": the changed block no longer reads"); continue; }
                // Places are matched by position. Each new sound must equal the redirect of the
                // old one, or the old sound itself when it has no rule.
                for (int n = 0; n < oldPlaces.Count; n++)
                    // Planlanmayan ses olduğu gibi kalmak zorunda.
                    if (newPlaces[n].Sound != redirect.GetValueOrDefault(oldPlaces[n].Sound, oldPlaces[n].Sound))
                        problems.Add($"{id} {oldPlaces[n].Label}: {oldPlaces[n].Sound} became {newPlaces[n].Sound}");
            }
        }
        // Changes belonging to a file or item that failed an earlier check are never counted, so
        // any such failure makes this total differ from the plan's.
        if (changedPlaces != plan.Changes.Count)
            problems.Add("not every planned address was found in the output");
        // The proof lines are built only after a clean check, so on failure proof stays empty.
        if (problems.Count > 0)
            return problems;

        proof.Add(Loc.T("DOĞRULAMA TAMAM: yazılan dosyalar yeniden açıldı ve asıllarıyla karşılaştırıldı."));
        proof.Add(Loc.T("{0} dosya, {1} blok: {2} adres değişti ({3} bayt). Bu dosyalardaki diğer {4} blok bayt bayt aynı.",
            files, changedBlocks, changedPlaces, changedBytes, identicalItems));
        // For every selected scope and pair, the A and B counts before and after come from the
        // plan's bookkeeping, not from rereading the output.
        foreach (RemapScopes scope in new[] { RemapScopes.Style, RemapScopes.Performance, RemapScopes.Pad }.Where(s => plan.Scopes.HasFlag(s)))
            foreach (RemapPair p in plan.Pairs)
                proof.Add($"{ScopeName(scope)}  {p.From} → {p.To}: A {plan.CountBefore(scope, p.From)} → {plan.CountAfter(scope, p.From)}, " +
                          $"B {plan.CountBefore(scope, p.To)} → {plan.CountAfter(scope, p.To)}");
        proof.Add(Loc.T("A / B sayıları planın hesabıdır (okunan yerler üzerinden); her değişen blok ayrıca yeniden okunup tek tek karşılaştırıldı."));
        if (plan.Skipped.Count > 0)
            proof.Add(Loc.T("Okunamayan {0} öğe değiştirilmedi.", plan.Skipped.Count));
        // Only positive event counts were added to these totals, so unreadable sequences do not
        // lower the sum.
        int events = plan.SequenceSoundEvents.Values.Sum();
        if (events > 0)
            proof.Add(Loc.T("Nota verisindeki {0} Program Change / Bank Select olayı değiştirilmedi.", events));
        proof.Add(Loc.T("Kapsam dışı (bakılmadı): GLOBAL, SONGBOOK, ses programları (PCG) ve nota verisindeki olaylar."));
        // At this point the list is empty, which is how Apply recognises a successful
        // verification.
        return problems;
    }
}
