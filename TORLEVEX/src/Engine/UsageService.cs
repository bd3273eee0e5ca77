using System.Runtime.CompilerServices;
using TORLEVEX.Core;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Graph;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.KeyboardModel;

namespace TORLEVEX.Engine;

/// <summary>
/// What one set item is built out of, and what is built out of it. Both directions are genuine
/// reads of the set: a folder bank's user sounds come from its program tables
/// (<see cref="Pa5xSounds"/>), another set's style from the dependency graph the health check
/// reads; and what uses a sound is read from the same places. Nothing here is written - open the
/// same folder and the answer is the same.
/// </summary>
public static class UsageService
{
    /// <summary>The table of users of every user sound, built once per set, so each sound row is
    /// a lookup instead of a re-read of every style and pad file.</summary>
    private static readonly ConditionalWeakTable<OpenedSet, Dictionary<(string Bank, int Program), List<string>>> SolmerexUsers = new();

    /// <summary>The sample library read once per opened set: its counts and the missing audio
    /// inside it are read once, not every time the grid or the box is touched.</summary>
    private static readonly ConditionalWeakTable<OpenedSet, SampleSummary> SampleCache = new();

    public static ItemUsage For(OpenedSet set, SetItem item)
    {
        try
        {
            if (item.Category == SetCategory.Sound)
                return ItemUsage.NotRead("A sound plays samples, not other sounds.");

            // Banks are matched by relative path, ignoring case.
            var bank = set.Banks(item.Category).FirstOrDefault(b =>
                string.Equals(set.RelPath(b), item.BankRel, StringComparison.OrdinalIgnoreCase));
            var entry = bank?.Get(item.Slot);
            if (bank is null || entry is null)
                return ItemUsage.NotRead("This entry is not in the set any more.");
            if (bank.IsFolderBank)
                return ForSolmerex(set, item.Category, entry);
            // Other sets: only styles are read, through the set's dependency graph.
            if (item.Category != SetCategory.Style)
                return ItemUsage.NotRead("The sounds of keyboard sets and pads of this kind of set are not read by this program.");
            return ForSetStyle(set, bank, item.Slot);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return ItemUsage.NotRead($"Not read: {e.Message}");
        }
    }

    private static ItemUsage ForSolmerex(OpenedSet set, SetCategory category, CatalogEntry entry)
    {
        if (category == SetCategory.Performance)
            return ItemUsage.NotRead("The sounds of Pa5X keyboard sets are not read by this program.");

        var uses = new List<SoundUse>();
        var refs = Pa5xSounds.RefsOf(entry.FilePath).Where(r => r.UserBank is not null);
        // One row per (bank, program): a voice recorded across several scenes is one sound choice.
        foreach (var group in refs.GroupBy(r => (r.UserBank!, r.Program)).OrderBy(g => g.Key))
        {
            var name = Pa5xSounds.NameIn(set.Catalog, group.Key.Item1, group.Key.Item2);
            // Track names are preferred over scene names, blanks are dropped, and at most four
            // distinct places are listed.
            var placesIn = string.Join(", ", group.Select(r => r.Track.Length > 0 ? r.Track : r.Scene)
                .Where(t => t.Length > 0).Distinct().Take(4));
            // Programs are stored from zero and shown from one.
            uses.Add(new SoundUse(group.Key.Item1, group.Key.Item2 + 1,
                name ?? "(not in this set)", Missing: name is null, Unsure: false, UsedIn: placesIn));
        }
        return new ItemUsage(true, uses, null);
    }

    private static ItemUsage ForSetStyle(OpenedSet set, CatalogBank bank, int slot)
    {
        var health = set.HealthGraph.For(SetCategory.Style, bank, slot);
        var uses = new List<SoundUse>();
        // Only lines that name a sound target are read; the graph already knows each target's
        // file, so it names it.
        foreach (var byTarget in health.Lines.Where(l => !l.Relation.Contains('→') && l.Target.Contains("[PCG:", StringComparison.Ordinal))
                                             .GroupBy(l => l.Target))
        {
            var target = byTarget.First().Target;
            // The target reads like "Piano [PCG:A.PCG#5]". The tag runs from after "[PCG:" to just
            // before the closing bracket, so it is "A.PCG#5". That gives file "A.PCG", slot 5,
            // shown as program 6 in bank "A". A slot that does not parse becomes -1 and is shown
            // as 0.
            var tagAt = target.LastIndexOf("[PCG:", StringComparison.Ordinal) + "[PCG:".Length;
            var tag = target[tagAt..^1];
            var hash = tag.IndexOf('#');
            var file = tag[..hash];
            var soundSlot = int.TryParse(tag[(hash + 1)..], out var v) ? v : -1;
            var name = target[..target.LastIndexOf(" [", StringComparison.Ordinal)];
            var missing = byTarget.Any(l => l.Status == HealthStatus.Missing);
            // Missing wins over caution. A sound is only marked uncertain when none of its lines
            // is missing.
            var caution = !missing && byTarget.Any(l => l.Status == HealthStatus.Unknown);
            uses.Add(new SoundUse(Path.GetFileNameWithoutExtension(file), soundSlot + 1,
                missing ? "(not in this set)" : name, missing, caution,
                string.Join(", ", byTarget.Select(l => l.Relation.Replace("track ", "")).Distinct().Take(4))));
        }
        // The sounds can still be listed; the note flags that the graph had no record of the style
        // itself.
        return new ItemUsage(true, uses, health.Status == HealthStatus.NotChecked ? "This style was not found in the set's sound map." : null);
    }

    /// <summary>The reverse of <see cref="For"/>: the styles and pads that play a selected bank
    /// sound, by name. On a Pa5X set they come from the style and pad files; otherwise from the
    /// styles the dependency graph links to the sound.</summary>
    public static IReadOnlyList<string>? UsedBy(OpenedSet set, SetItem sound)
    {
        if (sound.Category != SetCategory.Sound) return null;
        // The bank is upper-cased and stripped of its extension to match the keys
        // BuildSolmerexUsers stores, which are upper-cased too.
        var bank = Path.GetFileNameWithoutExtension(sound.BankName).ToUpperInvariant();
        try
        {
            // A Pa5X controller resolves sounds through its program tables, not the graph.
            if (Pa5xSoundTransfer.IsPa5x(set.Root))
                return SolmerexUsers.GetValue(set, BuildSolmerexUsers).TryGetValue((bank, sound.Slot), out var names)
                    ? names : [];
            // Unlike the Pa5X key, the graph id keeps the file extension. Only edges from "STY:"
            // nodes count as users.
            var id = $"PCG:{Path.GetFileName(sound.BankName).ToUpperInvariant()}#{sound.Slot}";
            var graph = set.HealthGraph.Graph;
            return graph.Edges.Where(e => e.To == id && e.From.StartsWith("STY:", StringComparison.Ordinal))
                .Select(e => graph.TryGetNode(e.From, out var n) ? n.Label : e.From).Distinct().ToList();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>Every user slot any style or pad uses, mapped to those users, built once per set:
    /// one read of every style and pad file, then a dictionary lookup per sound row. A file that
    /// will not read contributes nothing rather than failing the whole table.</summary>
    private static Dictionary<(string Bank, int Program), List<string>> BuildSolmerexUsers(OpenedSet set)
    {
        var users = new Dictionary<(string, int), List<string>>();
        void Note(CatalogEntry owner, string bankFile, int program)
        {
            if (!users.TryGetValue((bankFile, program), out var who)) users[(bankFile, program)] = who = [];
            who.Add(owner.Name);
        }
        foreach (var cat in new[] { SetCategory.Style, SetCategory.Pad })
            foreach (var bank in set.Banks(cat))
                foreach (var entry in bank.Entries.Values.OrderBy(e => e.Slot))
                {
                    List<Pa5xSoundRef> refs;
                    // Any other exception escapes the build. Then nothing is cached, and the next
                    // call builds the table again.
                    try { refs = Pa5xSounds.RefsOf(entry.FilePath); }
                    catch (Exception e) when (e is IOException or InvalidDataException) { continue; }
                    // Distinct keeps a file that plays one sound from several places to a single
                    // entry for that sound.
                    foreach (var (b, prog) in refs.Where(r => r.UserBank is not null)
                                                  .Select(r => (r.UserBank!.ToUpperInvariant(), r.Program)).Distinct())
                        Note(entry, b, prog);
                }
        return users;
    }

    public static SampleSummary Samples(OpenedSet set, KeyboardModelProfile? model)
    {
        // The with-copy leaves the cached summary untouched, so a model change only swaps Limit on
        // each call and never re-reads the library.
        return SampleCache.GetValue(set, static set => Read(set)) with
        {
            // The documented memory, if the profile knows one for this machine - the model change
            // takes effect without re-reading the library.
            Limit = model is null ? null : SampleManagerModel.DocumentedSampleLimit(model.FamilyCode),
        };
    }

    private static SampleSummary Read(OpenedSet set)
    {
        // With neither the sample file nor the PCM folder present, the library counts as read and
        // empty rather than failed.
        if (!File.Exists(Path.Combine(set.Root, "MULTISMP", "RAM.KMP"))
            && !Directory.Exists(Path.Combine(set.Root, "PCM")))
            return new SampleSummary(true, 0, null, 0, "no sample library");
        try
        {
            var library = SampleManagerModel.Load(set.Root);
            return new SampleSummary(true, library.Samples.Count, null,
                library.Samples.Count(x => x.Type == SampleType.NoAudio), null);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Known false tells a failed read apart from an empty library.
            return new SampleSummary(false, 0, null, 0, $"samples not read: {e.Message}");
        }
    }
}

public sealed record ItemUsage(bool Known, IReadOnlyList<SoundUse> Sounds, string? Note)
{
    public int Count => Sounds.Count;
    public int Missing => Sounds.Count(s => s.Missing);
    /// <summary>
    /// With the list empty, Count and Missing are both 0.
    /// </summary>
    public static ItemUsage NotRead(string why) => new(false, Array.Empty<SoundUse>(), why);
}

public sealed record SampleSummary(bool Known, int Samples, int? Limit, int MissingSamples, string? Note);
