using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Engine;

/// <summary>
/// The Style Properties view's service: a sectioned view of one SET Style, reading the
/// same music the Player plays.
/// </summary>
/// <remarks>
/// Read-only by construction: <see cref="Load"/> reads the style from disk and never writes.
/// </remarks>
public sealed class StyleProperties {
    private readonly StyleSequence _seq;
    private readonly Func<int, int, int, string> _soundName;

    private StyleProperties(string name, string bank, int slot, StyleSequence seq,
        int? tempo, Func<int, int, int, string> soundName) {
        Name = name;
        Bank = bank;
        Slot = slot;
        _seq = seq;
        Tempo = tempo;
        _soundName = soundName;
    }

    public string Name { get; }
    public string Bank { get; }
    public int Slot { get; }
    public int? Tempo { get; }

    /// <summary>
    /// An LSB of 64 or more marks a user bank, and MSB 120 marks its drum-kit side. For example,
    /// (120, 64) gives "User DK", (121, 65) gives "User", and (0, 0) gives "Factory".
    /// </summary>
    public static string BankLabel(int msb, int lsb)
        => lsb >= 64 ? (msb == 120 ? "User DK" : "User") : "Factory";

    // ---------- load ----------

    /// <summary>
    /// Read one style with its native settings and a sound-name lookup for its tracks.
    /// Throws <see cref="StylePlayException"/> when the bank is missing, the style is
    /// protected, or its music does not parse.
    /// </summary>
    public static StyleProperties Load(OpenedSet set, SetItem item) {
        var (seq, tempo) = StyleFile.Read(set, item);
        var describe = SoundUsageReport.Describer(set.Root);
        return new StyleProperties(item.Name, item.BankName, item.Slot, seq, tempo,
            // a tone's name through the SET's own sound banks first, then the GM table
            (msb, lsb, program) => {
                // An empty name from the SET's own banks falls through to the GM table. When that
                // has no entry either, the label is "—".
                var named = describe(new SoundRef((byte)msb, (byte)lsb, (byte)program)).Name;
                return named.Length > 0 ? named
                    : GmSoundNames.For(msb, lsb, program) ?? "—";
            });
    }

    // ---------- the sections ----------

    /// <summary>The sections in a fixed order: Intro, Variation, Fill, Ending. Elements
    /// without a playlist are left out; within a group, breaks sort after the others and
    /// the rest sort by name.</summary>
    public IReadOnlyList<StylePropsGroup> Groups() {
        // No entry is ever removed from this dictionary, so the groups come out in the order
        // written here. A group with no elements is still returned, empty.
        var take = new Dictionary<string, List<StylePropsElement>> { { "Intro", [] },
            { "Variation", [] }, { "Fill", [] }, { "Ending", [] } };
        for (var i = 0; i < _seq.Elements.Count; i++) {
            if (_seq.Elements[i].Playlists.Count == 0) continue;
            // The order of these checks matters: an intro is never counted as a fill, a break
            // lands under Fill, and Ending is tested only after both.
            var group = _seq.IsIntro(i) ? "Intro"
                : _seq.IsFill(i) || _seq.IsBreak(i) ? "Fill"
                : _seq.IsEnding(i) ? "Ending" : "Variation";
            take[group].Add(new StylePropsElement(i, _seq.GetElementName(i), _seq.IsElementPlayable(i)));
        }

        // OrderBy on a bool puts false first, so breaks sort last. The name sort is ordinal, so
        // "10" sorts before "2" at the same position.
        return take.Select(kv => new StylePropsGroup(kv.Key,
                kv.Value.OrderBy(e => e.Name.StartsWith("Break", StringComparison.OrdinalIgnoreCase))
                    .ThenBy(e => e.Name, StringComparer.Ordinal).ToList()))
            .ToList();
    }

    /// <summary>The playlist positions of the element that carry at least one slot.</summary>
    public IReadOnlyList<int> ChordVariations(int element) =>
        element >= 0 && element < _seq.Elements.Count
            ? Enumerable.Range(0, _seq.Elements[element].Playlists.Count)
                .Where(p => _seq.Elements[element].Playlists[p].SlotCount > 0).ToList()
            : [];

    /// <summary>The playlist the sequence selects for the element. Falls back to the first
    /// supported variation when that one is not among them.</summary>
    public int DefaultVariation(int element) {
        var variations = ChordVariations(element);
        var byRecord = _seq.SelectPlaylist(element, minor: false);
        // When no playlist carries a slot, the list is empty and this returns 0.
        return variations.Contains(byRecord) ? byRecord : variations.FirstOrDefault();
    }

    // ---------- one variation's eight voices ----------

    /// <summary>The eight voices of one variation. A track without a sound entry keeps
    /// empty sound values.</summary>
    public IReadOnlyList<StylePropsTrack> Tracks(int element, int playlist) {
        var listed = new List<StylePropsTrack>(8);
        // An element out of range yields no tracks at all, not eight empty ones.
        if (element < 0 || element >= _seq.Elements.Count) return listed;

        var sounds = _seq.Elements[element].Sounds;
        var patterns = TrackPatterns(element, playlist);
        // tracks that play notes without a pattern still count as played
        HashSet<int> notes;
        // A style that fails to render still lists its tracks; "played" then rests on patterns
        // alone.
        try {
            notes = _seq.Render(element, playlist).Notes.Select(n => n.Track).ToHashSet();
        } catch (StyleFormatException) { notes = []; }
        for (var i = 0; i < 8; i++) {
            // A track beyond the stored sound entries reads as 0/0/0, and its name is looked up
            // for that address.
            var s = i < sounds.Count ? sounds[i] : new StyleTrackSound(0, 0, 0, 0);
            listed.Add(new StylePropsTrack(i, StyleSequence.TrackNames[i], TrackType(i, s.Msb, patterns[i]?.Kind),
                s.Msb, s.Lsb, s.Program, s.Volume, s.Expression, _soundName(s.Msb, s.Lsb, s.Program),
                KeyLabel(patterns[i]), patterns[i] != null || notes.Contains(i)));
        }
        return listed;
    }

    /// <summary>The time signature of one variation, read from its rendered span, or null
    /// when the style does not render.</summary>
    public StylePropsMeter? Meter(int element, int playlist) {
        try {
            var rendered = _seq.Render(element, playlist);
            return MeterOf(rendered.Length, rendered.BarTicks);
        } catch (StyleFormatException) {
            return null;
        }
    }

    /// <summary>Meter from pattern length. <paramref name="statedBarTicks"/> is the declared
    /// bar span when there is one; otherwise a standard bar that divides the length is used,
    /// and null is returned when none does. An unlisted bar span reads as "?".</summary>
    internal static StylePropsMeter? MeterOf(int lengthTicks, int statedBarTicks) {
        if (lengthTicks <= 0) return null;

        var bar = statedBarTicks;
        if (bar <= 0) {
            // Candidates are tried in this order, so the first one that divides the length wins.
            // 4608 divides by 1536, 1152 and 2304 and reads as 4/4 with 3 bars; 3456 reads as 3/4
            // with 3 bars. 2/4, 5/4 and 7/4 come only from a stated bar.
            foreach (var candidate in new[] { 1536, 1152, 1728, 2304 })
                if (lengthTicks >= candidate && lengthTicks % candidate == 0) { bar = candidate; break; }
        }

        if (bar <= 0) return null;
        var ts = bar switch {
            1536 => "4/4", 1152 => "3/4", 768 => "2/4", 1728 => "9/8",
            2304 => "12/8", 1920 => "5/4", 2688 => "7/4", _ => "?",
        };
        // A stated bar longer than the pattern still counts as one bar, so 768 ticks against 1536
        // gives 1. The last value is true only when the bar was guessed.
        return new StylePropsMeter(ts, Math.Max(1, lengthTicks / bar), statedBarTicks <= 0);
    }

    /// <summary>The pattern each of one playlist's eight tracks names. The playlist's
    /// starting slot follows from the slot counts of all preceding playlists.</summary>
    private StylePattern?[] TrackPatterns(int element, int playlist) {
        var patterns = new StylePattern?[8];
        if (element < 0 || element >= _seq.Elements.Count || playlist is < 0 || playlist >= _seq.Elements[element].Playlists.Count)
            return patterns;

        var first = 0;
        // Slot numbering runs across the whole style. If element 0 has playlists of 3 and 2 slots,
        // element 1's playlist 0 starts at slot 5.
        for (var e = 0; e < element; e++)
            foreach (var p in _seq.Elements[e].Playlists) first += p.SlotCount;
        for (var p = 0; p < playlist; p++) first += _seq.Elements[element].Playlists[p].SlotCount;

        var list = _seq.Elements[element].Playlists[playlist];
        // Each slot needs the table entry at 2 + 2·slot, so a table of length 6 allows slots 0 and
        // 1 only.
        for (var slot = 0; slot < list.SlotCount && 2 + 2 * slot < list.Table.Length; slot++) {
            var track = list.Slot(slot).Track;
            // Slot patterns are stored 1-based. A 0, or a slot past the list, gives -1, which
            // means no pattern.
            var p = first + slot < _seq.SlotPatterns.Count ? _seq.SlotPatterns[first + slot] - 1 : -1;
            if (track is >= 0 and < 8 && p is >= 0 && p < _seq.Patterns.Count
                && _seq.Patterns[p].Kind != "unknown")
                patterns[track] ??= _seq.Patterns[p];
        }

        return patterns;
    }

    /// <summary>A track's family: the pattern's own kind, else a drum kit, else the bass
    /// track or an accompaniment track.</summary>
    private static string TrackType(int track, int msb, string? patternKind) => patternKind switch {
        "drum" => "Drum", "bass" => "Bass", "chord" => "Acc", "guitar" => "Gtr",
        _ => StyleTrackSound.IsDrumKit(track, msb) ? "Drum"
            : (track == 2 ? "Bass" : "Acc"),
    };

    /// <summary>"&lt;root&gt; &lt;quality&gt;" of a pattern's chord; "—" for no pattern,
    /// a drum pattern, or a chord byte that names no root or type.</summary>
    private static string KeyLabel(StylePattern? pattern) {
        // The uint cast makes a negative root fail the range test too. A chord type of 255 means
        // no chord.
        if (pattern is null || pattern.Kind == "drum" || pattern.ChordType == 255 || (uint)pattern.ChordRoot > 11) return "—";
        var suffix = StyleChord.Suffix(pattern.ChordType);
        return Roots[pattern.ChordRoot] + (suffix.Length > 0 ? suffix
            : pattern.ChordType == 0 ? " Major" : $" (type {pattern.ChordType})");
    }

    /// <summary>
    /// Indexed by chord root 0–11, starting from C.
    /// </summary>
    private static readonly string[] Roots = ["C", "C#", "D", "Eb", "E", "F", "F#", "G", "Ab", "A", "Bb", "B"];
}

/// <summary>Reads a style for the Style Properties view.</summary>
internal static class StyleFile {
    public static (StyleSequence Seq, int? Tempo) Read(OpenedSet set, SetItem style) {
        // The bank is matched by its relative path, ignoring case.
        var bank = set.Banks(SetCategory.Style).FirstOrDefault(b =>
                       string.Equals(set.RelPath(b), style.BankRel, StringComparison.OrdinalIgnoreCase))
                   ?? throw new StylePlayException("Style bank not found in this SET.");
        try {
            if (bank.IsFolderBank) {
                // A missing slot raises KeyNotFoundException, which is rewrapped below.
                var seq = Core.Format.Pa5x.Pa5xStyle.LoadStyle(bank.Entries[style.Slot].FilePath);
                return (seq, seq.SourceTempo);
            }

            var doc = Core.Format.Korf.KorfDocument.Load(bank.FilePath);
            // A slot with no style data raises InvalidOperationException, which is rewrapped
            // below.
            var item = doc.Items.First(i => i.Kind == KorfKind.Style && i.Slot == style.Slot);
            // Checked before parsing. This StylePlayException is outside the filter below, so it
            // reaches the caller with its own message.
            if (Core.Format.Sound.KorgPcmDecoder.IsEncrypted(item))
                throw new StylePlayException(
                    $"'{style.Name}' is a protected (encrypted) Korg style: its notes cannot be read here, but it copies and plays on the keyboard as it is.");

            var parsed = StyleSequence.Parse(item.Decode());
            int? tempo = null;
            var settings = doc.Items.FirstOrDefault(i => i.Kind == KorfKind.StyleHeader && i.Slot == style.Slot);
            if (settings != null) {
                try {
                    var native = NativeStyleSettings.Read(settings.BlockType, settings.Decode());
                    tempo = native.Tempo;
                    parsed = parsed.WithSettings(native);
                } catch (InvalidDataException) { /* a lost settings record — the style
                    keeps its pattern tempo rather than refusing to open */ }
            }

            return (parsed, tempo);
        } catch (Exception ex) when (ex is StyleFormatException or InvalidDataException
            or IOException or InvalidOperationException or KeyNotFoundException) {
            throw new StylePlayException("The notes of this style could not be read: " + ex.Message);
        }
    }
}

/// <summary>One element (section) of a style as the properties view lists it.</summary>
public sealed record StylePropsElement(int Index, string Name, bool Playable);

/// <summary>One band of sections (Intro, Variation, Fill, Ending).</summary>
public sealed record StylePropsGroup(string Key, IReadOnlyList<StylePropsElement> Items);

/// <summary>One of a variation's eight tracks: its sound, levels, chord and whether it plays.</summary>
public sealed record StylePropsTrack(int Track, string Name, string Type, int Msb, int Lsb, int Program,
    int Volume, int Expression, string SoundName, string? Key, bool Played) {
    /// <summary>The bank the sound is played from (see <see cref="StyleProperties.BankLabel"/>).</summary>
    public string Bank => StyleProperties.BankLabel(Msb, Lsb);
}

/// <summary>A variation's time signature and length in bars; <c>Estimated</c> when the bar was guessed.</summary>
public sealed record StylePropsMeter(string Signature, int Bars, bool Estimated);
