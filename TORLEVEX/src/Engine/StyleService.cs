using System.Text.RegularExpressions;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Engine;

/// <summary>The style-tool service: writes a Style's track levels under the same
/// copy-then-write guard every other write carries, and plans and writes the Style's sound
/// references through the one remap engine (<see cref="PlanSound"/>, <see cref="WriteSound"/>),
/// under <see cref="RemapScopes.Style"/>.</summary>
public static class StyleWriteService {
    /// <returns>The style's eight stored volume levels, or <c>null</c> when the file is
    /// unreadable or carries no such record — the tool's table then shows its defaults
    /// and still works.</returns>
    public static IReadOnlyList<int>? StoredVolumes(OpenedSet set, SetItem style) {
        try {
            var path = Path.Combine(set.Root, style.BankRel);
            if (!File.Exists(path)) return null;
            var item = KorfDocument.Load(path).Items.FirstOrDefault(i => i.Kind == KorfKind.StyleHeader && i.Slot == style.Slot);
            if (item is null) return null;
            var rows = MixWrite.Read(style: true, item.Decode());
            // The record counts only when it has exactly eight rows and no row has a negative
            // second value. Otherwise the defaults apply.
            return rows.Length == 8 && rows.All(r => r.Item2 >= 0)
                ? rows.Select(r => r.Item1).ToList() : null;
        } catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) {
            return null; // the levels table stays on its defaults
        }
    }

    /// <summary>Apply a confirmed 8-track volume set to one style in the loaded SET.</summary>
    public static CopyResult WriteLevels(OpenedSet set, SetItem style, IReadOnlyList<int> volumes, string outputParent) {
        // The licence is checked before anything is written.
        LicenceGate.EnsureLicensed();
        return WriteGuard.Run(
            o => MixWrite.Apply(set.Root, style.BankRel, style.Slot, style: true, volumes, o),
            outputParent, null, new[] { set.Root });
    }

    /// <summary>Plan substituting one sound reference across one style (scoped to this
    /// style instead of the whole bank set). Preview this first.</summary>
    public static SoundRemapPlan PlanSound(OpenedSet set, SetItem style, SoundRef from, SoundRef to)
        => RemapService.Plan(set, [new RemapPair(from, to, true)], RemapScopes.Style, [(style.BankRel, style.Slot)]);

    /// <summary>Substitute one sound reference across one style (confirmed) — never in
    /// place, under the destination guard.</summary>
    public static CopyResult WriteSound(OpenedSet set, SoundRemapPlan plan, string outputParent)
    {
        // Planning needs no licence; only the write is gated.
        LicenceGate.EnsureLicensed();
        return RemapService.Apply(set, plan, outputParent);
    }

    /// <summary>The numbered user PCG sound banks of the loaded SET, each keeping its own
    /// bank high byte (120 for the DK banks, 121 for the others).</summary>
    public static IReadOnlyList<SetSound> SetSounds(OpenedSet set) {
        var sounds = new List<SetSound>();
        foreach (var bank in set.Banks(SetCategory.Sound)) {
            // Folder banks are never listed.
            if (bank.IsFolderBank) continue;
            // Upper-casing lets the pattern match any case. The label shows the upper-cased name
            // too, so "userdk02.pcg" appears as "USERDK02".
            var file = bank.FileName.ToUpperInvariant();
            Match m;
            byte msb; int num;
            if ((m = Regex.Match(file, @"^USER(DK)?(\d{2})?\.PCG$")).Success) { // user PCG bank 120/121
                msb = (byte)(m.Groups[1].Success ? 120 : 121);
                // With no digits the bank counts as number 1. USERDK.PCG therefore gets LSB 64.
                num = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1;
            } else continue;
            // USERDK.PCG without digits is still listed; only the bare USER.PCG is dropped.
            if (!m.Groups[1].Success && !m.Groups[2].Success) continue; // the bare USER.PCG is not listed
            // The LSB is 63 + number and the program is the slot. USER03.PCG slot 5 becomes (121,
            // 66, 5).
            foreach (var (slot, entry) in bank.Entries.OrderBy(e => e.Key))
                sounds.Add(new SetSound(Path.GetFileNameWithoutExtension(file), slot, entry.Name,
                    new SoundRef(msb, (byte)(63 + num), (byte)slot)));
        }
        return sounds;
    }

    /// <summary>A sound reference's name through a SET's sound banks.</summary>
    public static string Describe(OpenedSet set, SoundRef sound)
        => SoundUsageReport.Describer(set.Root)(sound).Name;
}

public sealed record SetSound(string Bank, int Slot, string Name, SoundRef Address) {
    /// <summary>
    /// Slots show 1-based, so slot 0 reads "#1".
    /// </summary>
    public string Label => $"{Bank} #{Slot + 1}  {Name}";
}
