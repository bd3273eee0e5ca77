/*
 * Plans the deletion of chosen slots from a KORF bank file of a SET by naming each slot that holds
 * items. For a style bank, when sounds are asked for, it also gathers the user sounds those styles
 * play. It then scans every style, pad and keyboard set file of the SET, so a sound still referred
 * to elsewhere is listed as shared instead of deleted. An unreadable file stops the sound part
 * with a warning. Each remaining candidate is looked up in its SOUND bank file, and the orphaned
 * samples are counted last.
 */
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

public static partial class StyleDelete
{
    /// <summary>
    /// Silme planı, KORF bank dosyası (.STY/.PAD/.PRF) için: seçili slot'ların adları ve istenirse
    /// silinen stillerin yalnız kendilerinin çaldığı kullanıcı sesleri.
    /// </summary>
    private static void PlanSet(StyleDeletePlan plan)
    {
        string path = Path.Combine(plan.Root, plan.BankRel);
        if (!File.Exists(path)) { plan.Errors.Add(Loc.F("The bank file is missing: {0}", plan.BankRel)); return; }
        KorfDocument doc = KorfDocument.Load(path);
        // Slots with nothing in them are skipped; the kind-2 item carries a style's name.
        HashSet<int> doomed = [];
        // Distinct folds a slot chosen twice, so each slot gives one entry.
        foreach (int slot in plan.Slots.Distinct())
        {
            List<KorfItem> items = doc.Items.Where(i => i.Slot == slot).ToList();
            if (items.Count == 0) continue;
            doomed.Add(slot);
            plan.Entries.Add(items.FirstOrDefault(i => i.Kind == KorfKind.Style)?.Name ?? items[0].Name);
        }
        // With no doomed slot or no sounds option, the plan holds only names, and Sounds, Shared
        // and OrphanedSamples stay untouched.
        if (!plan.WithSounds || doomed.Count == 0) return;
        if (plan.Category != SetCategory.Style)
        {
            plan.Warnings.Add(Loc.X("The sounds of this kind of entry cannot be read here: no sound is deleted."));
            return;
        }

        HashSet<SoundRef> played = [], others = [];
        // reading is updated before each load, so the warning names the file that failed; it
        // starts as the bank itself.
        string bankFull = Path.GetFullPath(path), reading = path;
        try
        {
            foreach (int slot in doomed)
                foreach (StyleSoundUse u in StyleSoundUses.Read(doc, slot))
                    if (u.Played && u.Sound.IsUser) played.Add(u.Sound);
            // Only user sounds that a doomed style actually plays are candidates; with none, the
            // plan ends here without counting orphaned samples.
            if (played.Count == 0) return;
            // Every other style, pad and keyboard set of the SET is scanned; a sound any of them
            // refers to is shared and stays.
            foreach (SetCategory category in new[] { SetCategory.Style, SetCategory.Pad, SetCategory.Performance })
            {
                (string[] folders, string ext) = SetCatalog.Layout[category];
                foreach (string folder in folders.Select(f => Path.Combine(plan.Root, f)).Where(Directory.Exists))
                    foreach (string file in Directory.EnumerateFiles(folder, "*" + ext, Fs.Ci))
                    {
                        reading = file;
                        // The planned bank is reused as the same object, not reloaded, so the
                        // ReferenceEquals test skips its doomed slots while its other slots still
                        // count.
                        KorfDocument other = string.Equals(Path.GetFullPath(file), bankFull, StringComparison.OrdinalIgnoreCase)
                            ? doc : KorfDocument.Load(file);
                        bool sameBank = ReferenceEquals(other, doc);
                        foreach (int slot in other.Items.Select(i => (int)i.Slot).Distinct())
                        {
                            if (sameBank && doomed.Contains(slot)) continue;
                            // Styles give their sounds directly, every use counting whether played
                            // or not; pads and keyboard sets are searched in their decoded bytes,
                            // through Contains, for each candidate's MSB, LSB and program.
                            if (category == SetCategory.Style)
                                others.UnionWith(StyleSoundUses.Read(other, slot).Select(u => u.Sound));
                            else
                                foreach (KorfItem item in other.Items.Where(i => i.Slot == slot))
                                {
                                    byte[] data = item.Decode();
                                    others.UnionWith(played.Where(s => Contains(data, s.Msb, s.Lsb, s.Program)));
                                }
                        }
                    }
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or StyleFormatException or IOException)
        {
            // A file that cannot be read might use any of the sounds: none is deleted.
            plan.Warnings.Add(Loc.T("'{0}' okunamadı: hiçbir ses silinmez (güvenlik).", Path.GetFileName(reading)));
            return;
        }

        UserBankMap banks = UserBankMap.For(plan.Root);
        Dictionary<string, KorfDocument?> pcgs = new(StringComparer.OrdinalIgnoreCase);
        // Sorting by MSB, LSB then program gives the plan's sound lists a stable order.
        foreach (SoundRef s in played.OrderBy(s => s.Msb).ThenBy(s => s.Lsb).ThenBy(s => s.Program))
        {
            if (banks.FileFor(s.Msb, s.Lsb) is not { } file) continue;
            string rel = Path.Combine("SOUND", file);
            if (!pcgs.TryGetValue(rel, out KorfDocument? pcg))
            {
                string full = Path.Combine(plan.Root, rel);
                // Each bank file is loaded once; a missing or malformed one is cached as null, so
                // all its sounds are skipped.
                try { pcg = File.Exists(full) ? KorfDocument.Load(full) : null; }
                catch (InvalidDataException) { pcg = null; }
                pcgs[rel] = pcg;
            }
            // A sound the SET does not hold has nothing to delete.
            if (pcg?.Items.FirstOrDefault(i => i.Slot == s.Program) is not { } item) continue;
            DeleteSound sound = new(rel, s.Program, item.Name);
            // A sound any remaining entry uses goes to Shared and is kept; the rest go to Sounds.
            if (others.Contains(s)) plan.Shared.Add(sound); else plan.Sounds.Add(sound);
        }
        plan.OrphanedSamples = CountOrphans(plan);
    }
}
