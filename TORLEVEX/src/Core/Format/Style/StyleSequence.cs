namespace TORLEVEX.Core.Format.Style;

/// <summary>
/// Reader for the KORG PA-series style block. A style carries a pattern pool and the elements
/// whose per-track playlists reference it; each element can be rendered to notes and control events.
///
/// Three pattern body kinds are recognised (the <see cref="StylePattern.Kind"/> discriminator):
/// "drum" bodies are a single wrapped event chunk whose keys are used as they are;
/// "guitar", "chord" and "bass" bodies are length-prefixed and transposed by their chord root;
/// other length-prefixed bodies whose event stream ends at the declared length are kept as "other".
/// </summary>
public sealed class StyleSequence
{
    /// <summary>Human-readable element names indexed by bit position.</summary>
    public static readonly string[] ElementNames =
    [
        "Var 1", "Var 2", "Var 3", "Var 4", "Intro 1", "Intro 2",
        "Fill 1", "Fill 2", "Ending 1", "Ending 2", "Break", "Intro 3",
        "Ending 3", "Fill 3", "Fill 4", "Break 2",
    ];

    /// <summary>Track slot names (drum, perc, bass, then the five accompaniment tracks).</summary>
    public static readonly string[] TrackNames =
        ["Drum", "Perc", "Bass", "Acc1", "Acc2", "Acc3", "Acc4", "Acc5"];

    /// <summary>Scene-order element names used when a rendered element carries no name.</summary>
    private static readonly string[] Pa5xSceneOrder =
    [
        "Var 1", "Var 2", "Var 3", "Var 4",
        "Intro 1", "Intro 2", "Intro 3",
        "Ending 1", "Ending 2", "Ending 3",
        "Fill 1", "Fill 2", "Fill 3", "Fill 4",
        "Break 1", "Break 2",
    ];

    /// <summary>
    /// Out-of-range indices get a 1-based generic name, so 16 gives "Element 17".
    /// </summary>
    public static string ElementName(int i) => i >= 0 && i < ElementNames.Length ? ElementNames[i] : "Element " + (i + 1);

    // ticks per quarter note
    public const int Ppq = 384;

    // event data lengths, indexed by `type & 63`
    static readonly int[] EventLen = [2, 2, 2, 2, 1, 1, 2];

    /// <summary>The bytes following the name in the style block's header chunk.</summary>
    public byte[] HeadTail { get; private init; } = [];

    private StyleSequence(string name, IReadOnlyList<int> slotPatterns, IReadOnlyList<StylePattern> patterns,
        IReadOnlyList<StyleElement> elements)
    {
        Name = name;
        SlotPatterns = slotPatterns;
        Patterns = patterns;
        Elements = elements;
    }

    public bool SavedProgramOverride { get; private init; }
    public NativeStyleSettings NativeSettings { get; private init; }

    /// <summary>
    /// Apply the style-track controls. Saved sounds replace the element's own when requested;
    /// levels always come from the passed track settings.
    /// </summary>
    public StyleSequence WithSettings(NativeStyleSettings settings)
    {
        // Settings need exactly one entry per track slot; otherwise the style is returned
        // unchanged.
        if (settings.Tracks.Count != TrackNames.Length)
        {
            return this;
        }
        bool useSaved = settings.UseSavedSounds ?? false;
        var elements = Elements.Select(element => element with
        {
            Sounds = element.Sounds.Select((original, i) =>
            {
                var track = settings.Tracks[i];
                var sound = useSaved ? track.Sound ?? original : original;
                // The track level becomes the volume and the element's own volume is carried as
                // expression.
                return sound with { Volume = track.Volume, Expression = original.Volume };
            }).ToArray(),
        }).ToList();
        return new StyleSequence(Name, SlotPatterns, Patterns, elements)
        {
            SavedProgramOverride = useSaved,
            NativeSettings = settings,
            SourceTempo = settings.Tempo ?? SourceTempo,
            SourceElementNames = SourceElementNames,
            _prerendered = _prerendered?.Select((r, i) =>
                r is null ? null : r with { Sounds = elements[i].Sounds }).ToArray(),
        };
    }
    public string Name { get; }
    public int? SourceTempo { get; private set; }

    /// <summary>
    /// The style's element names, index for index.
    /// </summary>
    public IReadOnlyList<string> SourceElementNames { get; private set; }

    /// <summary>
    /// The style's enabled-element bitmask from the style block header; zero when absent.
    /// </summary>
    public ushort EnabledElementMask { get; private set; }

    /// <summary>
    /// The style's allocation bitmask when the header carries one, otherwise the enabled mask.
    /// </summary>
    public ushort AllocatedElementMask { get; private set; }

    /// <summary>Display name for a row from the file's own list, falling back to the generic names.</summary>
    public string GetElementName(int element) =>
        SourceElementNames is [_, ..] && element is >= 0 && element < SourceElementNames.Count
            ? SourceElementNames[element]
            : element >= 0 && element < Elements.Count && Elements[element].BitIndex is >= 0
                ? ElementName(Elements[element].BitIndex)
                : ElementName(element);

    public bool IsVariation(int element) => GetElementName(element).StartsWith("Var", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// These checks go by display name, so a file's own names decide the category; "Count" names
    /// count as intros.
    /// </summary>
    public bool IsIntro(int element) => GetElementName(element).StartsWith("Intro", StringComparison.OrdinalIgnoreCase)
        || GetElementName(element).StartsWith("Count", StringComparison.OrdinalIgnoreCase);
    public bool IsFill(int element) => GetElementName(element).StartsWith("Fill", StringComparison.OrdinalIgnoreCase);
    public bool IsEnding(int element) => GetElementName(element).StartsWith("Ending", StringComparison.OrdinalIgnoreCase);
    public bool IsBreak(int element) => GetElementName(element).StartsWith("Break", StringComparison.OrdinalIgnoreCase);
    public int SelectPlaylist(int element, bool minor = false) =>
        SelectPlaylistForChordType(element, minor ? 7 : 0);

    /// <summary>
    /// Choose a playlist using the element's own chord-variation table, which maps a chord type
    /// to a playlist index. Falls back to the main playlist, then to the first playlist with notes.
    /// </summary>
    public int SelectPlaylistForChordType(int element, int chordType)
    {
        if (element < 0 || element >= Elements.Count) return 0;
        var e = Elements[element];
        if (e.Playlists.Count <= 1 || _prerendered is not null) return 0;

        ReadOnlySpan<byte> table = e.ChordVariationTable;
        // A chord type outside the table selects entry 0, the main playlist.
        int want = chordType >= 0 && chordType < table.Length ? table[chordType] : 0;
        // A variant is used only when it has at least as many slots as the main playlist and
        // renders notes.
        if (want > 0 && want < e.Playlists.Count
            && e.Playlists[want].SlotCount >= e.Playlists[0].SlotCount
            && PlaylistHasNotes(element, want)) return want;

        // the main playlist is the fallback, otherwise the first variant playlist that
        // actually contains notes.
        if (PlaylistHasNotes(element, 0)) return 0;
        for (int p = 1; p < e.Playlists.Count; p++)
            if (PlaylistHasNotes(element, p)) return p;
        return 0;
    }

    /// <summary>
    /// Whether an element should be offered as playable. Blank or disabled elements stay hidden;
    /// the check uses the element's default playlist.
    /// </summary>
    public bool IsElementPlayable(int element)
    {
        if (element < 0 || element >= Elements.Count) return false;
        var e = Elements[element];
        if (!e.IsEnabled || e.Playlists.Count == 0) return false;
        if (_prerendered is not null)
            return _prerendered[element] is { Notes.Count: > 0 };
        return PlaylistHasNotes(element, SelectPlaylist(element));
    }

    private bool PlaylistHasNotes(int element, int playlist)
    {
        // This renders the whole playlist; a format error counts as no notes.
        try { return Render(element, playlist).Notes.Count > 0; }
        catch (StyleFormatException) { return false; }
    }
    // elements of a style built from already rendered data rather than parsed from a pattern pool
    IReadOnlyList<RenderedElement>? _prerendered;
    public static StyleSequence FromRendered(string name, IReadOnlyList<RenderedElement> elements, int? tempo = null)
    {
        var synthesized = new List<StyleElement>(elements.Count);
        for (int i = 0; i < elements.Count; i++)
        {
            var r = elements[i];
            // A null entry becomes an element with no playlists, which is never playable; BitIndex
            // -1 makes name lookup skip bit-position names.
            synthesized.Add(new StyleElement(i, [],
                r?.Sounds ?? [],
                r is null ? [] : [new StylePlaylist(r.Length, [], [])],
                -1, r?.Notes is { Count: > 0 }));
        }
        return new StyleSequence(name, [], [], synthesized)
        {
            _prerendered = elements,
            SourceTempo = tempo,
            SourceElementNames = elements.Select((r, i) => r?.Name
                    ?? (i < Pa5xSceneOrder.Length ? Pa5xSceneOrder[i] : ElementName(i))).ToList(),
        };
    }

    public IReadOnlyList<int> SlotPatterns { get; }   // 1-based pool index, 0 = none
    public IReadOnlyList<StylePattern> Patterns { get; }
    public IReadOnlyList<StyleElement> Elements { get; } // in file order

    static IEnumerable<(uint tag, byte[] data)> Chunks(byte[] b, int off, int end)
    {
        while (off + 8 <= end)
        {
            var tag = (uint)(b[off] << 24 | b[off + 1] << 16 | b[off + 2] << 8 | b[off + 3]);
            int sz = b[off + 4] << 24 | b[off + 5] << 16 | b[off + 6] << 8 | b[off + 7];
            // Headers are a big-endian four-byte tag and four-byte size; a negative size or one
            // running past the end stops the walk silently, keeping the chunks before it.
            if (sz < 0 || sz > end - off - 8) yield break;
            yield return (tag, b[(off + 8)..(off + 8 + sz)]);
            off += 8 + sz;
        }
    }

    public static StyleSequence Parse(byte[] plain)
    {
        if (plain.Length < 16) throw new StyleFormatException("style block too small");

        var top = Chunks(plain, 8, plain.Length).ToList();

        // style block
        var meta = top.FirstOrDefault(c => (c.tag & 0xFFFF00FFu) == 0x01000008u);
        string name = ""; byte[] head = [];
        ushort mask = 0;
        ushort allocated = 0;
        if (meta.data is { Length: > 1 })
        {
            // The name-length byte is clamped to the bytes available; trailing NULs and spaces are
            // trimmed.
            int nl = Math.Min(meta.data[0], meta.data.Length - 1);
            name = System.Text.Encoding.Latin1.GetString(meta.data, 1, nl).TrimEnd('\0', ' ');
            head = meta.data[(1 + nl)..];
            var hs = head.AsSpan();
            if (hs.Length >= 5) mask = (ushort)(hs[3] << 8 | hs[4]);
            // the allocation mask is its own field (bytes 16-17)
            allocated = hs.Length >= 18 ? (ushort)(hs[16] << 8 | hs[17]) : mask;
        }

        var pool = top.FirstOrDefault(c => c.tag == 0x02000000u);
        if (pool.data == null) throw new StyleFormatException("no pattern pool");

        var items = Chunks(pool.data, 0, pool.data.Length).ToList();
        if (items.Count == 0 || items[0].tag != 0x01000008u) throw new StyleFormatException("pool has no index table");

        var idx = items[0].data;
        int n = (idx[2] << 8) | idx[3];
        var slot = new List<int>(n);
        // Entries are big-endian pairs from byte 4; the list stops at the table's end, so it may
        // hold fewer than the declared count.
        for (int i = 0; i < n && 5 + 2 * i < idx.Length; i++)
            slot.Add((idx[4 + 2 * i] << 8) | idx[5 + 2 * i]);

        var pats = new List<StylePattern>();
        foreach (var (tag, data) in items.Skip(1))
        {
            if (tag == 0x02000008u)
            {
                var ds = Chunks(data, 0, data.Length).ToList();
                // A drum chunk must hold exactly one inner chunk; its tag goes in the length field
                // and its payload is the body.
                pats.Add(ds.Count == 1
                    ? new StylePattern("drum", (int)ds[0].tag, ds[0].data, 0, 0)
                    : new StylePattern("unknown", 0, data, 0, 0));
            }
            else if (tag is 0x03000008 or 0x04000008 or 0x05000108 or 0x05010008 && data.Length >= 8)
            {
                int len = data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3];
                int bl = data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7];
                // Two trailing bytes are read as chord type and root only when the chunk is
                // exactly prefix, body and two bytes and the last is below 12; otherwise both stay
                // 0.
                bool hasMeta = data.Length == 8 + bl + 2 && data[^1] is >= 0 and < 12;
                string kind = tag == 0x03000008u ? "bass" : tag == 0x04000008u ? "chord" : "guitar";
                // A body length that overstates the chunk is clipped to the bytes present.
                pats.Add(new StylePattern(kind, len,
                    data[8..Math.Min(data.Length, 8 + bl)],
                    hasMeta ? data[^2] : 0,
                    hasMeta ? data[^1] : 0));
            }
            else if (data.Length >= 8 && TryLengthPrefixed(data, out var p))
            {
                pats.Add(p);
            }
            else pats.Add(new StylePattern("unknown", 0, data, 0, 0));
        }

        // element chunks; a mask maps them to bit positions only when its set-bit count
        // matches the element count
        int nElem = top.Count(c => c.tag == 0x03000000u);
        var bits = new List<int>(nElem);
        // A mask is used only when its set-bit count equals the number of element chunks,
        // allocation first; allocation 0x0013 with three element chunks maps them to bits 0, 1 and
        // 4. With no match, elements take bits in order.
        ushort useMask = allocated is not 0 && System.Numerics.BitOperations.PopCount(allocated) == nElem
            ? allocated
            : mask is not 0 && System.Numerics.BitOperations.PopCount(mask) == nElem ? mask : (ushort)0;
        if (useMask is not 0)
        {
            for (int b = 0; b < 16; b++) if ((useMask & 1 << b) != 0) bits.Add(b);
        }
        else
        {
            for (int i = 0; i < nElem; i++) bits.Add(i);
        }

        var elems = new List<StyleElement>();
        foreach (var (tag, data) in top)
        {
            if (tag != 0x03000000u) continue;
            var cs = Chunks(data, 0, data.Length).ToList();
            if (cs.Count < 2) continue;

            var fs = cs[1].data;
            var sounds = new List<StyleTrackSound>(8);
            // Sounds are six-byte records, at most eight, of which the first four bytes are kept.
            for (int i = 0; i < 48 && i + 6 <= fs.Length; i += 6)
                sounds.Add(new StyleTrackSound(fs[i], fs[i+1], fs[i+2], fs[i+3]));

            var ps = new List<StylePlaylist>();
            foreach (var (_, pd) in cs.Skip(2))
            {
                // After the declared events, the remaining bytes become the playlist's slot table.
                if (pd.Length < 8) continue;
                int len = pd[0] << 24 | pd[1] << 16 | pd[2] << 8 | pd[3];
                int dl = pd[4] << 24 | pd[5] << 16 | pd[6] << 8 | pd[7];
                var evs = ParseEvents(pd[8..Math.Min(pd.Length, 8 + dl)], out _);
                ps.Add(new StylePlaylist(len, evs, pd[Math.Min(pd.Length, 8 + dl)..]));
            }

            // This counts only kept elements, so a chunk skipped above uses up no bit position.
            int i2 = elems.Count;
            // Elements beyond the mapped bits use their position as bit index.
            int bi = i2 < bits.Count ? bits[i2] : i2;
            bool on = ps.Any(p => p.SlotCount > 0);
            // With an enabled mask the element needs its bit set and a playlist with slots; with
            // no mask, or a bit index of 16 or more, any playlist enables it.
            bool enabled = mask != 0 && bi < 16 ? (mask & 1 << bi) != 0 && on : ps.Count > 0;
            elems.Add(new StyleElement(i2, cs[0].data, sounds, ps, bi, enabled));
        }

        return new StyleSequence(name, slot, pats, elems)
        {
            EnabledElementMask = mask,
            AllocatedElementMask = allocated,
            HeadTail = head,
            SourceElementNames = elems.Select(e => ElementName(e.BitIndex is >= 0 ? e.BitIndex : e.Index)).ToList(),
        };
    }

    // pattern bodies can carry a 4-byte length prefix; accept only when the event stream parses
    // fully and its end-of-track tick equals the declared length
    static bool TryLengthPrefixed(byte[] data, out StylePattern? pattern)
    {
        pattern = null;
        int len = data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3];
        int bl = data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7];
        if (len <= 0 || bl <= 0 || bl > data.Length - 8) return false;
        bool hasMeta = data.Length == 8 + bl + 2 && data[^1] is >= 0 and < 12;
        var body = data[8..(8 + bl)];
        // The body must parse completely and end exactly on the declared length.
        try { ParseEvents(body, out int end); if (end != len) return false; }
        catch (StyleFormatException) { return false; }
        pattern = new StylePattern("other", len, body, hasMeta ? data[^2] : 0, hasMeta ? data[^1] : 0);
        return true;
    }

    public static IReadOnlyList<StyleEvent> ParseEvents(byte[] d, out int endTick)
    {
        int i = 0, t = 0;
        int? flag = null;

        // A delta is a run of bytes with the high bit set, seven bits each, most significant
        // first; the first byte below 0x80 is the event type and is not consumed. For example 0x81
        // 0x80 gives 1 << 7 | 0 = 128 ticks, and no run gives zero.
        int Delta()
        {
            int v = 0;
            while (i < d.Length && d[i] >= 0x80) { v = v << 7 | d[i] & 0x7F; i++; }
            return v;
        }

        var evs = new List<StyleEvent>();
        t += Delta();
        for (; i < d.Length; t += Delta())
        {
            int type = d[i];

            // Type 0x49 carries a flag byte that is skipped without changing the current flag;
            // then come a meta type byte and a two-byte big-endian length. Meta 0x2F ends the
            // stream at its tick.
            if (type == 0x09 || type == 0x49)
            {
                int p = i + (type == 0x49 ? 2 : 1);
                if (p + 3 > d.Length) throw new StyleFormatException($"meta overrun at {i}");
                int mt = d[p]; int ml = d[p+1] << 8 | d[p+2];
                if (p + 3 + ml > d.Length) throw new StyleFormatException($"meta overrun at {i}");
                evs.Add(new StyleEvent(t, StyleEventKind.Meta, flag, 0, 0, mt, d[(p + 3)..(p + 3 + ml)]));
                i = p + 3 + ml;
                if (mt == 0x2F) { endTick = t; return evs; }
                continue;
            }

            if (type == 0x0C || type == 0x0D || type == 0x4C || type == 0x4D)
            {
                int p = i + 1;
                // A flag set here stays in force for all later events until another flagged event
                // replaces it.
                if ((type & 0x40) != 0) { flag = d[p]; p++; }
                // Bit 0 of the type tells on from off; the key must be below 0x80 and the velocity
                // byte must carry the high bit, which is stripped.
                if (p + 2 > d.Length || d[p] >= 0x80 || d[p+1] < 0x80) throw new StyleFormatException($"bad flagged note at {i}");
                evs.Add(new StyleEvent(t, (type & 1) != 0 ? StyleEventKind.FlaggedOn : StyleEventKind.FlaggedOff, flag,
                    d[p], d[p + 1] & 0x7F, 0, null));
                i = p + 2;
                continue;
            }

            int b = type & 0x3F;
            // Only base types 0 to 6 are known, with or without the 0x40 flag bit; anything else
            // fails the whole stream.
            if (b > 6 || (type != b && type != (b | 0x40))) throw new StyleFormatException($"unknown event type 0x{type:X2} at {i}");
            int q = i + 1;
            if ((type & 0x40) != 0)
            {
                if (q >= d.Length) throw new StyleFormatException($"event overrun at {i}");
                flag = d[q]; q++;
            }
            int len = EventLen[b];
            if (q + len > d.Length) throw new StyleFormatException($"event overrun at {i}");
            // Every data byte but the last must be below 0x80 and the last must have its high bit
            // set; that bit marks the end of the event and is masked off when stored.
            for (int k = 0; k < len - 1; k++)
                if (d[q + k] >= 0x80) throw new StyleFormatException($"bad event at {i}");
            if (d[q + len - 1] < 0x80) throw new StyleFormatException($"bad event terminator at {i}");
            int d0 = d[q];
            int d1 = len > 1 ? d[q + 1] : 0;
            // Pitch bend joins two seven-bit values low first, so d0 = 0x00 and d1 = 0xC0 give
            // 0x40 << 7 = 8192, the centre.
            evs.Add(b switch
            {
                0 => new StyleEvent(t, StyleEventKind.Off, flag, d0, d1 & 0x7F, 0, null),
                1 => new StyleEvent(t, StyleEventKind.On, flag, d0, d1 & 0x7F, 0, null),
                2 => new StyleEvent(t, StyleEventKind.PolyAt, flag, d0, d1 & 0x7F, 0, null),
                3 => new StyleEvent(t, StyleEventKind.Cc, flag, d0, d1 & 0x7F, 0, null),
                4 => new StyleEvent(t, StyleEventKind.Program, flag, d0 & 0x7F, 0, 0, null),
                5 => new StyleEvent(t, StyleEventKind.ChanAt, flag, d0 & 0x7F, 0, 0, null),
                _ => new StyleEvent(t, StyleEventKind.Bend, flag, d0 | ((d1 & 0x7F) << 7), 0, 0, null),
            });
            i = q + len;
        }
        throw new StyleFormatException("no end-of-track");
    }

    // chord types treated as having a minor third
    static bool MinorThird(int chordType) => chordType is 7 or 8 or 9 or 10 or 11 or 15 or 20 or 21 or 23;

    // transposes a body key recorded on the pattern's chord root; chord type 255 or an
    // out-of-range root leaves the key unchanged. Public so a panel can preview the pitch a
    // one-note body would be sent as.
    public static int ToCMajor(int key, int chordType, int chordRoot)
    {
        if (chordType == 255 || chordRoot is < 0 or > 11) return key;
        // Roots 7 to 11 move up by 12 - root and roots 0 to 6 down by root, so the shift is at
        // most six semitones: key 67 on root 7 becomes 72, key 62 on root 2 becomes 60.
        int a = key + (chordRoot > 6 ? 12 - chordRoot : -chordRoot);
        // On a minor-third chord type a note landing on pitch class 3 is raised to 4, so 63 on
        // root 0 with type 7 becomes 64.
        if (MinorThird(chordType) && ((a % 12 + 12) % 12) == 3) a++;
        return Math.Clamp(a, 0, 127);
    }

    static ReadOnlySpan<int> GuitarModeKeys(int triggerKey) => triggerKey switch
    {
        24 => [48, 55, 60, 64, 67],
        26 => [60, 64, 67, 72],
        28 => [48, 55, 60, 64],
        31 => [48, 60, 64, 67],
        33 or 35 => [60, 64, 67],
        36 or 47 => [48], 38 => [55], 40 => [60], 41 => [64], 43 => [67], 45 => [72],
        _ => [],
    };

    public RenderedElement Render(int element, int playlist = 0, bool expandPa700Guitar = false)
    {
        if (_prerendered is not null)
        {
            // The playlist argument is ignored here; a missing or null entry throws.
            if (element < _prerendered.Count && _prerendered[element] is { } r) return r;
            throw new StyleFormatException("element not present");
        }
        var e = Elements[element];
        if (playlist >= e.Playlists.Count) throw new StyleFormatException("no such playlist");

        int baseSlot = 0;
        // Pool slot indices form one flat table in file order: all slots of earlier elements'
        // playlists, then this element's earlier playlists, come before this playlist's first
        // slot.
        for (int k = 0; k < element; k++) foreach (var p in Elements[k].Playlists) baseSlot += p.SlotCount;
        for (int k = 0; k < playlist; k++) baseSlot += e.Playlists[k].SlotCount;

        var pl = e.Playlists[playlist];
        var warnings = new List<string>();

        // slot start and end ticks, declared at the playlist top
        var slotStart = new Dictionary<int, int>();
        var slotEnd = new Dictionary<int, int>();
        // A 0x7E meta whose first byte is 3 gives a slot's start tick and 4 its end tick; the
        // second byte is the slot number, and only the first marker per slot counts.
        foreach (var m in pl.Events.Where(e => e.Kind == StyleEventKind.Meta && e.MetaType == 0x7E && e.MetaData is { Length: >= 2 }))
            if (m.MetaData![0] == 3) slotStart.TryAdd(m.MetaData[1], m.Tick);
            else if (m.MetaData[0] == 4) slotEnd.TryAdd(m.MetaData[1], m.Tick);

        var notes = new List<Note>();
        var controls = new List<ControlEvent>();
        for (int s = 0; s < pl.SlotCount && 2 + 2 * s < pl.Table.Length; s++)
        {
            var (_, track) = pl.Slot(s);
            // A slot with no start marker is not played; one with no end marker runs to the
            // playlist length.
            if (!slotStart.TryGetValue(s, out int start)) continue;
            int end = slotEnd.GetValueOrDefault(s, pl.Length);
            int gi = baseSlot + s;
            if (gi >= SlotPatterns.Count) { warnings.Add($"slot {s}: index outside table"); continue; }
            // Pool indices are 1-based, so a 0 entry becomes -1 and is reported as not playable.
            int pi = SlotPatterns[gi] - 1;
            if (pi < 0 || pi >= Patterns.Count || Patterns[pi].Kind == "unknown")
            {
                warnings.Add($"slot {s}: pattern {pi + 1} not playable");
                continue;
            }
            IReadOnlyList<StyleEvent> body;
            try { body = ParseEvents(Patterns[pi].Body, out _); }
            catch (StyleFormatException ex) { warnings.Add($"slot {s}: {ex.Message}"); continue; }

            int seg = end - start;
            var pat = Patterns[pi];
            bool decodeGuitar = expandPa700Guitar && pat.Kind == "guitar" && track >= 2 && track < e.Sounds.Count
                && e.Sounds[track].Msb != 120;
            var slotNotes = decodeGuitar ? new List<Note>() : notes;
            // A pattern with no declared length plays once across its whole segment.
            int bodyLen = pat.Length > 0 ? pat.Length : seg;
            if (bodyLen <= 0 || seg <= 0) continue;

            // drum bodies keep their keys; other bodies are transposed by their chord root
            bool fix = pat.Kind == "drum";
            // Tracks 0 and 1, drum bodies and sounds on bank MSB 120 count as drum tracks, which
            // keep keys of 96 and above.
            bool isDrumTrack = fix || track < 2 || track < e.Sounds.Count && e.Sounds[track].Msb == 120;
            // flagged notes count when the body has no plain note-ons, or when decoding guitar
            bool acceptFlag = decodeGuitar || !body.Any(x => x.Kind == StyleEventKind.On);
            // The body repeats every bodyLen ticks until the slot ends; a 1536-tick slot with a
            // 384-tick body plays it at offsets 0, 384, 768 and 1152.
            for (int r = 0; r < seg; r += bodyLen)
            {
                // Held notes are reset for each pass, so no note carries over into the next
                // repetition.
                var held = new Dictionary<int, (int start, int vel)>();
                foreach (var x in body)
                {
                    if (x.Tick >= bodyLen) break;
                    int at = start + r + x.Tick;
                    if (at >= end) break;
                    if (x.Kind == StyleEventKind.On || (acceptFlag && x.Kind == StyleEventKind.FlaggedOn))
                    {
                        // A second note-on for a held key ends the earlier note at the new onset.
                        // Velocity is at least 1, so a zero-velocity note-on still starts a note.
                        if (held.Remove(x.Data1, out var prev)) EmitNote(prev.start, Math.Max(1, at - prev.start), x.Data1, prev.vel);
                        held[x.Data1] = (at, Math.Max(1, x.Data2));
                    }
                    else if (x.Kind == StyleEventKind.Off || (acceptFlag && x.Kind == StyleEventKind.FlaggedOff))
                    {
                        // The continue skips the control checks; an off with no held note falls
                        // through and adds nothing.
                        if (held.Remove(x.Data1, out var prev)) { EmitNote(prev.start, Math.Max(1, at - prev.start), x.Data1, prev.vel); continue; }
                    }
                    // controller, bend, program and aftertouch events become control events
                    if (x.Kind == StyleEventKind.Cc && x.Data1 is >= 0 and <= 127)
                        controls.Add(new ControlEvent(at, track, x.Data1, x.Data2));
                    else if (x.Kind == StyleEventKind.Bend)
                        controls.Add(new ControlEvent(at, track, 128, x.Data1));
                    else if (x.Kind == StyleEventKind.Program)
                        controls.Add(new ControlEvent(at, track, 129, x.Data1));
                    else if (x.Kind == StyleEventKind.ChanAt)
                        controls.Add(new ControlEvent(at, track, 130, x.Data1));
                }
                // Notes still held close at the end of this pass or of the slot, whichever comes
                // first.
                int barEnd = Math.Min(end, start + r + bodyLen);
                foreach (var (key, on) in held)
                    EmitNote(on.start, Math.Max(1, barEnd - on.start), key, on.vel);
            }
            // The guitar expander receives only this slot's raw, untransposed keys.
            if (decodeGuitar)
                notes.AddRange(StyleGuitarPreview.Expand(slotNotes, pat, end));

            void EmitNote(int tick, int len, int rawKey, int vel)
            {
                if (decodeGuitar)
                {
                    slotNotes.Add(new Note(tick, len, track, rawKey, vel, Fixed: true));
                    return;
                }
                // Non-drum keys of 96 and above are dropped before transposition.
                if (!isDrumTrack && rawKey >= 96) return;
                // On guitar bodies keys below 48 are trigger keys expanding to fixed voicings; a
                // trigger with no voicing is sent as a fixed note on its own key.
                if (pat.Kind == "guitar" && !isDrumTrack && rawKey < 48)
                {
                    var guitarKeys = GuitarModeKeys(rawKey);
                    foreach (int key in guitarKeys) notes.Add(new Note(tick, len, track, key, vel));
                    if (guitarKeys.IsEmpty) notes.Add(new Note(tick, len, track, rawKey, vel, Fixed: true));
                    return;
                }
                int p = fix ? rawKey : ToCMajor(rawKey, pat.ChordType, pat.ChordRoot);
                // A non-drum key reaching 96 or above after transposition is brought down an
                // octave.
                if (!isDrumTrack && p >= 96) p -= 12;
                notes.Add(new Note(tick, len, track, p, vel, fix));
            }
        }

        // List.Sort is not stable, so notes sharing a tick may come out in any order.
        notes.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        controls.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        return new RenderedElement(element, GetElementName(element), pl.Length, notes, e.Sounds, warnings) { Controls = controls };
    }

    /// <summary>
    /// A control event on a track. Tick is element-relative; <c>Controller</c> is a CC number,
    /// 128 = pitch bend, 129 = program change or 130 = channel aftertouch.
    /// </summary>
    public sealed record ControlEvent(int Tick, int Track, int Controller, int Value);

    /// <summary>
    /// A rendered element. Notes are element-relative; <c>Sounds</c> are the element's per-track sounds.
    /// </summary>
    public sealed record RenderedElement(int Element, string Name, int Length, IReadOnlyList<Note> Notes,
        IReadOnlyList<StyleTrackSound> Sounds, IReadOnlyList<string> Warnings)
    {
        /// <summary>Control events rendered alongside the notes.</summary>
        public IReadOnlyList<ControlEvent> Controls { get; init; } = [];
        /// <summary>
        /// Ticks in one body repetition. Zero when unknown.
        /// </summary>
        public int BarTicks { get; init; }
    }
    /// <summary>
    /// Rendered note. <c>Tick</c> ticks into the element, <c>Length</c> ticks long.
    /// <c>Track</c> indexes 0..7 with 0 the drum track. <c>Fixed</c> notes keep their key.
    /// </summary>
    public sealed record Note(int Tick, int Length, int Track, int Key, int Velocity, bool Fixed = false);
}
