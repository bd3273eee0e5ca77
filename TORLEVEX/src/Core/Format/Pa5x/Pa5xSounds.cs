using TORLEVEX.Core.Catalog;
using System.Xml.Linq;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Core.Format.Pa5x;

/// <summary>A sound a PA5x clip points at: the first Program Change in the clip's <c>Main.mid</c>,
/// with the Bank Select sent before it. The exchange pass works per distinct
/// <c>(UserBank, Program)</c>.</summary>
public sealed record Pa5xSoundRef(string Scene, string Track, int Msb, int Lsb, int Program)
{
    /// <summary>The User Bank named by the Bank Select pair, or null when the pair is not a user
    /// bank at all.</summary>
    public string? UserBank => Pa5xSounds.UserBankOf(Msb, Lsb);

    /// <summary>The Bank Select pair and the program as the panel prints it (1–128).</summary>
    public string Label => $"{Msb}/{Lsb}/{Program + 1}";
}

/// <summary>Where a SET's sounds live inside its stage.</summary>
public static class Pa5xSounds
{
    /// <summary>The folders under a SET root that hold its sound libraries.</summary>
    public static readonly string[] LibraryFolders = ["SOUND", "MULTISMP", "PCM"];

    /// <summary>
    /// Only LSB 64..162 under MSB 120 or 121 names a user bank, numbered from LSB 64. For example,
    /// 121/64 is USER01 and 120/65 is USERDK02.
    /// </summary>
    public static string? UserBankOf(int msb, int lsb) => lsb is >= 64 and < 163
        ? msb switch { 120 => $"USERDK{lsb - 63:D2}", 121 => $"USER{lsb - 63:D2}", _ => null }
        : null;

    /// <summary>Every clip's sound request, with the scene and track folders that contain it.</summary>
    public static List<Pa5xSoundRef> RefsOf(string stgOrPdcPath)
    {
        Pa5xTree tree = Pa5xTree.Load(stgOrPdcPath);
        List<Pa5xSoundRef> refs = [];
        Walk(tree.Root, "", "", refs);
        return refs;
    }

    private static void Walk(Pa5xNode n, string scene, string track, List<Pa5xSoundRef> list)
    {
        // Scene and track names flow down to every Main.mid beneath these folders.
        if (n.Name.EndsWith(".scn", StringComparison.OrdinalIgnoreCase)) scene = n.Name[..^4];
        if (n.Name.EndsWith(".pdc", StringComparison.OrdinalIgnoreCase)) track = n.Name[..^4];

        if (n.IsLeaf && string.Equals(n.Name, "Main.mid", StringComparison.OrdinalIgnoreCase))
        {
            Smf smf;
            // A Main.mid that does not parse is skipped without a reference.
            try { smf = Smf.Parse(n.Data); }
            catch (InvalidDataException) { return; }
            int cc0 = 0, cc32 = 0;
            foreach (Smf.Event e in smf.Events)
            {
                int st = e.Status & 0xF0;
                // Bank Select values persist until the Program Change. If a clip sends none, the
                // pair is 0/0.
                if (st is 0xB0 && e.D1 == 0) cc0 = e.D2;
                else if (st is 0xB0 && e.D1 == 32) cc32 = e.D2;
                else if (st is 0xC0) { list.Add(new(scene, track, cc0, cc32, e.D1)); break; }
            }
            // A Main.mid leaf ends the descent here.
            return;
        }

        foreach (Pa5xNode c in n.Children) Walk(c, scene, track, list);
    }

    /// <summary>
    /// Rewrite the program number behind every <c>(UserBank, Program)</c> the map covers.
    /// Numbers outside it are left alone. The original bytes come back when nothing changed.
    /// </summary>
    public static (byte[] Bytes, int Changed) RemapUserPrograms(byte[] file,
        IReadOnlyDictionary<(string Bank, int Program), int> map)
    {
        Pa5xTree tree = Pa5xTree.Parse(file);
        int changed = 0;
        Fix(tree.Root);
        // The tree is only re-serialised when at least one program was rewritten.
        return (changed > 0 ? tree.Save() : file, changed);

        void Fix(Pa5xNode n)
        {
            if (n.IsLeaf && string.Equals(n.Name, "Main.mid", StringComparison.OrdinalIgnoreCase))
                changed += Smf.RemapPrograms(n.Data, (msb, lsb, pc) =>
                {
                    string? bank = UserBankOf(msb, lsb);
                    // Returning null leaves the Program Change as it is.
                    return bank is not null && map.TryGetValue((bank, pc), out int np) ? np : null;
                });
            foreach (Pa5xNode c in n.Children) Fix(c);
        }
    }

    /// <summary>The sound's name in the target's catalog, if it sits where the source had it.</summary>
    public static string? NameIn(SetCatalog catalog, string userBank, int program)
        => catalog.GetBanks(SetCategory.Sound)
            .FirstOrDefault(b => string.Equals(b.Key, userBank, StringComparison.OrdinalIgnoreCase))
            ?.Get(program)?.Name;

    /// <summary>Every file in the library folders under a SET root, as a path relative to
    /// that root.</summary>
    public static IEnumerable<string> LibraryFiles(string root)
        => LibraryFolders
            .Select(f => Path.Combine(root, f))
            .Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories))
            .Select(f => Path.GetRelativePath(root, f));
}

/// <summary>
/// Read a PA5x style or pad into the neutral <see cref="TORLEVEX.Core.Format.Style.StyleSequence"/>:
/// up to 16 arranger sections, each built from the clips in its scene folder.
/// </summary>
public static class Pa5xStyle
{
    /// <summary>Arranger section index by scene folder name. The first scene to claim a section
    /// wins.</summary>
    private static readonly Dictionary<string, int> SceneIndex =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Var1"] = 0, ["Var2"] = 1, ["Var3"] = 2, ["Var4"] = 3,
            ["Intro1"] = 4, ["Intro2"] = 5, ["Intro3"] = 6, ["CountIn"] = 6,
            ["End1"] = 7, ["End2"] = 8, ["End3"] = 9,
            ["Fill1"] = 10, ["Fill2"] = 11, ["Fill3"] = 12, ["Fill4"] = 13,
            ["Break"] = 14, ["Break1"] = 14, ["Break2"] = 15,
        };

    private static readonly Dictionary<string, string> SceneLabel = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Var1"] = "Var 1", ["Var2"] = "Var 2", ["Var3"] = "Var 3", ["Var4"] = "Var 4",
        ["Intro1"] = "Intro 1", ["Intro2"] = "Intro 2", ["Intro3"] = "Intro 3", ["CountIn"] = "Count In",
        ["End1"] = "Ending 1", ["End2"] = "Ending 2", ["End3"] = "Ending 3",
        ["Fill1"] = "Fill 1", ["Fill2"] = "Fill 2", ["Fill3"] = "Fill 3", ["Fill4"] = "Fill 4",
        ["Break"] = "Break", ["Break1"] = "Break 1", ["Break2"] = "Break 2",
    };

    /// <summary>The track a clip's file name names, or −1.</summary>
    public static int TrackOf(string clipName) =>
        Path.GetFileNameWithoutExtension(clipName).ToUpperInvariant() switch
        {
            "DRUM" => 0, "PERC" => 1, "BASS" => 2,
            "ACC1" => 3, "ACC2" => 4, "ACC3" => 5, "ACC4" => 6, "ACC5" => 7,
            _ => -1,
        };

    public static TORLEVEX.Core.Format.Style.StyleSequence LoadStyle(string path) =>
        FromStyleTree(Pa5xTree.Load(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// Every scene in the style's <c>Main.ssn</c>, each built from the clips inside it.
    /// </summary>
    public static TORLEVEX.Core.Format.Style.StyleSequence FromStyleTree(Pa5xTree tree, string fallbackName)
    {
        Pa5xNode stc = tree.Root.Find(n => !n.IsLeaf && n.Name.EndsWith(".stc", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("no style (.stc) node");
        Pa5xNode ssn = stc.Child("Main.ssn") ?? throw new InvalidDataException("style has no Main.ssn");
        int? tempo = TempoOf(tree);
        // One slot per arranger section, indexed as in SceneIndex.
        RenderedElementBuilder?[] elements = new RenderedElementBuilder?[16];
        foreach (Pa5xNode scn in ssn.Children.Where(c => !c.IsLeaf && c.Name.EndsWith(".scn", StringComparison.OrdinalIgnoreCase)))
        {
            string scene = Path.GetFileNameWithoutExtension(scn.Name);
            // Unknown scene names are skipped. Intro3/CountIn and Break/Break1 share a slot, so
            // whichever comes first in Main.ssn fills it.
            if (!SceneIndex.TryGetValue(scene, out int bin) || elements[bin] is not null) continue;
            RenderedElementBuilder el = new(bin, SceneLabel.GetValueOrDefault(scene, scene));
            foreach (Pa5xNode clip in scn.Children.Where(c => !c.IsLeaf && c.Name.EndsWith(".pdc", StringComparison.OrdinalIgnoreCase)))
                el.AddClip(clip, TrackOf(clip.Name));
            elements[bin] = el;
        }
        string? style = Path.GetFileNameWithoutExtension(stc.Name);
        // An .stc node named only by its extension falls back to the file name.
        return StyleSequence.FromRendered(style.Length > 0 ? style : fallbackName,
            [.. elements.Select(e => e?.Build())!], tempo);
    }

    /// <summary>
    /// A pad: one clip, no scene, no ssn. A Drum pattern goes to the drum track, anything else
    /// to the first accompaniment track.
    /// </summary>
    public static TORLEVEX.Core.Format.Style.StyleSequence LoadPad(string path)
    {
        Pa5xTree tree = Pa5xTree.Load(path);
        RenderedElementBuilder el = new(0, "Pad");
        string pattern = PatternType(tree.Root);
        // Track 0 is the drum track and track 3 is the first accompaniment track.
        el.AddClip(tree.Root, pattern.Equals("Drum", StringComparison.OrdinalIgnoreCase) ? 0 : 3);
        return StyleSequence.FromRendered(Path.GetFileNameWithoutExtension(path), [el.Build()], TempoOf(tree));
    }

    private static string PatternType(Pa5xNode clip)
    {
        Pa5xNode? xml = clip.Child("ClipDescription.xml");
        // A missing or malformed description gives an empty type, so the pad goes to the
        // accompaniment track.
        if (xml is null) return "";
        try { return System.Xml.Linq.XDocument.Parse(xml.Text).Descendants("Pattern").FirstOrDefault()?.Attribute("type")?.Value ?? ""; }
        catch (System.Xml.XmlException) { return ""; }
    }

    /// <summary>The first Tempo element's value → μs/quarter.</summary>
    public static int? TempoOf(Pa5xTree tree)
    {
        Pa5xNode? sd = tree.Root.Child("StageDescription.xml");
        if (sd is null) return null;
        try
        {
            var xml = System.Xml.Linq.XDocument.Parse(sd.Text);
            string? val = xml.Descendants("Tempo").FirstOrDefault()?.Attribute("value")?.Value;
            // BPM is converted to microseconds per quarter, so 120 becomes 500000. A missing,
            // non-numeric or non-positive value yields null.
            return int.TryParse(val, out int bpm) && bpm > 0 ? (int)Math.Round(60_000_000.0 / bpm) : null;
        }
        catch (System.Xml.XmlException) { return null; }
    }

    /// <summary>The chord a clip was recorded in, from <c>ClipDescription.xml</c>'s
    /// ORIGINAL_CHORD. Returns root 0–11, minor.</summary>
    public static (int Root, bool Minor) OriginalChord(Pa5xNode clip)
    {
        Pa5xNode? xml = clip.Child("ClipDescription.xml");
        // Without a description the clip counts as recorded in C major.
        if (xml is null) return (0, false);
        try
        {
            var oc = System.Xml.Linq.XDocument.Parse(xml.Text).Descendants("ORIGINAL_CHORD").Elements().FirstOrDefault();
            string r = oc?.Attribute("root")?.Value ?? "C", ch = oc?.Attribute("chord")?.Value ?? "";
            int i = Array.IndexOf(Roots, r.Replace("b", "").ToUpperInvariant());
            // For a flat, the letter is stepped down a semitone. "Bb" gives B (11) then 10, and
            // "Cb" wraps to 11. An unknown root gives -1, which the return turns into 0.
            if (r.EndsWith("b") && i >= 0) i = (i + 11) % 12;
            return (Math.Max(0, i), ch.StartsWith("Min", StringComparison.OrdinalIgnoreCase));
        }
        catch (System.Xml.XmlException) { return (0, false); }
    }

    private static readonly string[] Roots = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// <summary>
    /// Expanding one element's bars into events of its own at a shared timebase.
    /// </summary>
    private sealed class RenderedElementBuilder(int index, string name)
    {
        private int _length, _barTicks;
        private readonly List<TORLEVEX.Core.Format.Style.StyleSequence.Note> _notes = [];
        private readonly TORLEVEX.Core.Format.Style.StyleTrackSound?[] _sounds = new TORLEVEX.Core.Format.Style.StyleTrackSound?[8];
        private readonly List<string> _warnings = [];

        public void AddClip(Pa5xNode clip, int track)
        {
            // Clips whose names map to no track are ignored.
            if (track < 0) { return; }
            Pa5xNode? mid = clip.Child("Main.mid");
            if (mid is null) { return; }
            Smf smf;
            // Every clip is scaled to 384 ticks per quarter, so clips of one section share a
            // timebase.
            try { smf = Smf.Parse(mid.Data).ScaledTo(StyleSequence.Ppq); }
            catch (InvalidDataException e) { _warnings.Add($"{clip.Name}: {e.Message}"); return; }
            // The first measure is the setup measure. Its length is subtracted from all note
            // times, and only Volume sent inside it is kept.
            int setup = smf.MeasureTicks;
            int chord = Pa5xStyle.OriginalChord(clip).Root;
            // Bass and accompaniment notes are moved back to a C root by the nearest way, so the
            // root folds to -5..6 first. G (7) gives a shift of +5 and F (5) gives -5. Drum and
            // Perc (tracks 0 and 1) are never shifted.
            int shift = track >= 2 ? -(chord > 6 ? chord - 12 : chord) : 0;

            int msb = -1, lsb = 0, program = -1, volume = 100;
            var open = new Dictionary<int, (int T0, int V)>();
            foreach (Smf.Event e in smf.Events)
            {
                switch (e.Status & 0xF0)
                {
                    case 0xB0 when e.D1 == 0: if (msb < 0 || program < 0) { msb = e.D2; } break;
                    case 0xB0 when e.D1 == 32: if (program < 0) { lsb = e.D2; } break;
                    case 0xB0 when e.D1 == 7 && e.Tick < setup: volume = e.D2; break;
                    case 0xC0: if (program < 0) { program = e.D1; } break;
                    case 0x90 when e.D2 > 0:
                        // A second note-on for a key that is already sounding ends the earlier
                        // note at this tick before the new one opens.
                        if (open.Remove(e.D1, out var on)) { Add(on.T0, e.Tick, track, e.D1 + shift, on.V, setup); }
                        open[e.D1] = (e.Tick, e.D2);
                        break;
                    // A note-on with velocity 0 reaches this case and counts as a note-off.
                    case 0x80 or 0x90:
                        if (open.Remove(e.D1, out var off)) { Add(off.T0, e.Tick, track, e.D1 + shift, off.V, setup); }
                        break;
                }
            }
            // Notes still sounding when the events run out end at the clip's end tick.
            foreach (var (k, (t0, v)) in open) { Add(t0, smf.EndTick, track, k + shift, v, setup); }
            if (program >= 0) { _sounds[track] = new(volume, Math.Max(0, msb), lsb, program < 0 ? 0 : program); }
            // The section length is the longest clip after its setup measure is removed.
            _length = Math.Max(_length, smf.EndTick - setup);
            // The bar length is taken from the first clip that has a setup measure.
            if (_barTicks == 0 && setup > 0) { _barTicks = setup; }
        }

        private void Add(int t0, int t1, int track, int key, int vel, int setup)
        {
            // Notes starting inside the setup measure are dropped. The rest are rebased to tick 0,
            // last at least one tick and have their keys clamped to 0..127.
            if (t0 < setup) { return; }
            _notes.Add(new(t0 - setup, Math.Max(1, t1 - t0), track, Math.Clamp(key, 0, 127), vel, false));
        }

        public TORLEVEX.Core.Format.Style.StyleSequence.RenderedElement? Build()
        {
            // A section with no usable clip yields null and is treated as absent.
            if (_length <= 0) { return null; }
            _notes.Sort((a, b) => a.Tick.CompareTo(b.Tick));
            // Tracks without a sound get an all-zero entry, so the list always has eight items.
            var sounds = _sounds.Select(s => s ?? new(0, 0, 0, 0)).ToList();
            return new(index, name, _length, _notes, sounds, _warnings) { BarTicks = _barTicks };
        }
    }
}
