namespace TORLEVEX.Core.FactoryRom;

using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Style;

/// <summary>
/// What the shipped libraries USE, as (msb, lsb, program) counts — and thereby a ruling on
/// which sounds need recording: a sound that no style or performance plays is never counted.
/// </summary>
public static class RomUsageScan
{
    /// <summary>Either half of the usage surface; callers pass <paramref name="userSounds"/> to pick which.</summary>
    public static Dictionary<(int Msb, int Lsb, int Program), int> Scan(
        IEnumerable<string> setFolders, Action<string>? log = null, bool userSounds = false)
    {
        var uses = new Dictionary<(int Msb, int Lsb, int Program), int>();
        void Add(int msb, int lsb, int prog)
        {
            // Only MSB 120 and 121 count. LSB 64 and up belong to the user half, and LSB below 64
            // to the factory half. So (121, 64, 0) is counted only when userSounds is true.
            if (msb is 120 or 121 && (lsb >= 64) == userSounds)
                uses[(msb, lsb, prog)] = uses.GetValueOrDefault((msb, lsb, prog)) + 1;
        }
        foreach (string folder in setFolders)
        {
            SetCatalog set;
            try { set = SetCatalog.Load(folder); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { log?.Invoke(folder + ": " + ex.Message); continue; }
            // A snapshot of the running total, so the log line reports only this set's uses.
            int before = uses.Values.Sum();
            foreach (var entry in set.GetBanks(SetCategory.Style).Where(b => !b.IsFolderBank && File.Exists(b.FilePath)))
            {
                KorfDocument doc;
                try { doc = KorfDocument.Load(entry.FilePath); }
                catch (Exception ex) when (ex is IOException or InvalidDataException) { log?.Invoke(entry.FileName + ": " + ex.Message); continue; }
                // Each slot is read once. Every played use adds one, so a sound shared by several
                // styles counts once per style.
                foreach (byte slot in doc.Items.Select(i => i.Slot).Distinct())
                    foreach (var use in StyleSoundUses.Read(doc, slot).Where(u => u.Played))
                        Add(use.Sound.Msb, use.Sound.Lsb, use.Sound.Program);
            }
            // And the performances: they can play a sound no style does.
            foreach (var entry in set.GetBanks(SetCategory.Performance).Where(b => !b.IsFolderBank && File.Exists(b.FilePath)))
                try { foreach (var item in KorfDocument.Load(entry.FilePath).Items)
                          foreach (var track in PerformanceSounds.Read(item.Decode()))
                              if (track.Volume > 0) Add(track.Msb, track.Lsb, track.Program); }
                catch (Exception ex) when (ex is IOException or InvalidDataException) { log?.Invoke(entry.FileName + ": " + ex.Message); }
            log?.Invoke($"{set.Name}: {uses.Values.Sum() - before} factory sound uses");
        }
        return uses;
    }
}
