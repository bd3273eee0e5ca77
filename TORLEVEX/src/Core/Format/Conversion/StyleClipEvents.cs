using System.Text;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Core.Format.Conversion;

/// <summary>Per-section event lists of a clip, derived from a .sty slot's <see cref="StylePlaylist"/>.</summary>
internal static class StyleClipEvents
{
    /// <summary>Gates of at least this length are rounded down to a multiple of 16 ticks.</summary>
    private const int LongGate = 8192;

    private static readonly string[] ChordNames = StyleTrackParams.ChordNames;
    private static readonly string[] RootNames =
    [
        "C", "Cs", "D", "Eb", "E", "F", "Fs", "G", "Ab", "A", "Bb", "B"
    ];

    /// <summary>
    /// The variations of an element for one track and MIDI channel: one per playlist, in playlist order.
    /// </summary>
    /// <remarks>
    /// A playlist that the element's chord table selects (playlist 0 when the table is empty), or that yields events, is kept;
    /// any other becomes <c>null</c>. Trailing <c>null</c> entries are trimmed, but at least one entry stays.
    /// </remarks>
    public static List<ClipVariation> Variations(StyleSequence seq, int element, int track, int channel) {
        StyleElement el = seq.Elements[element];
        HashSet<int> selected = ChordTable(el).ToArray().Select(v => (int)v).ToHashSet();
        if (selected.Count == 0) selected.Add(0);
        var variations = new List<ClipVariation>();
        for (int p = 0; p < el.Playlists.Count; p++) {
            ClipVariation variation = Build(seq, element, p, track, channel);
            // Null entries keep every variation at its playlist index.
            variations.Add(selected.Contains(p) || variation.Events.Count > 0 ? variation : null);
        }

        // Trim the trailing placeholders, keeping at least one entry.
        while (variations.Count > 1 && variations[^1] == null) variations.RemoveAt(variations.Count - 1);
        // With no playlists the list is empty.
        return variations;
    }

    /// <summary>The variation lookup table of the element: its own chord variation table, otherwise the one embedded in
    /// its header.</summary>
    private static ReadOnlySpan<byte> ChordTable(StyleElement el) {
        if (!el.ChordVariationTable.IsEmpty) return el.ChordVariationTable;
        // Only a header of at least 26 bytes with 0x16 at offset 3 supplies the 22-byte table at
        // offsets 4–25.
        return el.Header.Length >= 26 && el.Header[3] == 0x16 ? el.Header.AsSpan(4, 22) : ReadOnlySpan<byte>.Empty;
    }

    /// <summary>The .mu key signature derived from the element's first chord variation: (sharp/flat fifths, minor).</summary>
    public static (int Sf, bool Minor) KeySignature(IReadOnlyList<ClipVariation> variations) {
        // A missing first variation, a missing chord or a root outside 0–11 gives C major.
        if (variations.Count == 0 || variations[0]?.Chord is not (int ct, int cr) ||
            (uint)cr >= 12) return (0, false);
        // Chord types 7–11 count as minor.
        bool minor = ct is >= 7 and <= 11;
        return ((minor ? MinorFifths : MajorFifths)[cr], minor);
    }

    /// <summary>The source-chord header of the .mu <c>chordseg</c>: one <c>CVn</c> per variation inside
    /// <c>ORIGINAL_CHORD</c>; a drum pattern has no chord.</summary>
    public static string OriginalChordXml(IReadOnlyList<ClipVariation> variations, string patternType) {
        var xml = new StringBuilder("<ORIGINAL_CHORD>");
        for (int v = 0; v < variations.Count && patternType != "Drum"; v++) {
            // A skipped variation still uses up its number, so CV numbers can have gaps.
            if (variations[v]?.Chord is not (int ct, int cr) || (uint)cr >= 12 || (uint)ct >= ChordNames.Length) continue;
            xml.Append($"<CV{v + 1} root=\"{RootNames[cr]}\" chord=\"{ChordNames[ct]}\"/>");
        }
        return xml.Append("</ORIGINAL_CHORD>").ToString();
    }

    /// <summary>One variation of the element: the patterns the playlist's slot start/stop meta events select on
    /// <paramref name="track"/>, played on <paramref name="channel"/>. Returned with the first source chord and the
    /// tick-0 start controllers.</summary>
    public static ClipVariation Build(StyleSequence seq, int element, int playlist, int track, int channel) {
        StyleElement el = seq.Elements[element];
        StylePlaylist played = el.Playlists[playlist];
        int firstSlot = 0;
        // SlotPatterns is numbered across all elements and playlists. For example, earlier
        // elements with 5 slots and an earlier playlist with 4 give firstSlot 9.
        for (int e = 0; e < element; e++) firstSlot += seq.Elements[e].Playlists.Sum(p => p.SlotCount);
        for (int p = 0; p < playlist; p++) firstSlot += el.Playlists[p].SlotCount;

        var selections = new List<(int tick, int slot, int stop)>();
        foreach (StyleEvent ev in played.Events) {
            if (ev.Kind != StyleEventKind.Meta || ev.MetaType != 0x7E || ev.MetaData is not { Length: >= 2 }) continue;
            // A start (3) opens a selection only if that slot has none open. A stop (4) closes the
            // newest open one and stores its tick in the stop field. Any other start or stop is
            // ignored.
            int pending = selections.FindLastIndex(x => x.slot == ev.MetaData[1] && x.stop < 0);
            if (ev.MetaData[0] == 3 && pending < 0) selections.Add((ev.Tick, (byte)ev.MetaData[1], -1));
            else if (ev.MetaData[0] == 4 && pending >= 0) selections[pending] = selections[pending] with { stop = ev.Tick };
        }

        // The tracks' start state maintained from the controller events, and the source chord of the sequence.
        var sounding = new List<(int off, byte[] note)>();      // min-heap by release tick
        var notes = new List<(int on, int seq, byte[] data, int off, byte[] note)>();
        (int type, int root)? chord = null;
        var start = new Dictionary<int, int>();
        // Only the low four bits of the channel are used, e.g. 17 becomes 1.
        int ch = channel & 15;
        foreach (var sel in selections.OrderBy(x => x.tick)) {
            int slot = sel.slot, tick = sel.tick, until = sel.stop;
            // Entries are 1-based, and 0 means no pattern, which gives -1.
            int listed = firstSlot + slot < seq.SlotPatterns.Count ? seq.SlotPatterns[firstSlot + slot] - 1 : -1;
            if (slot >= played.SlotCount || 2 + 2 * slot >= played.Table.Length || played.Slot(slot).Track != track || listed < 0 || listed >= seq.Patterns.Count) continue;
            StylePattern pat = seq.Patterns[listed];
            if (pat.Kind == "unknown") continue;                // unknown kinds are skipped
            // The first non-drum pattern with a nonzero chord sets the chord, and type 0 with root
            // 0 counts as none.
            if (pat.Kind != "drum" && (pat.ChordType != 0 || pat.ChordRoot != 0)) chord ??= (pat.ChordType, pat.ChordRoot);
            IReadOnlyList<StyleEvent> events;
            try { events = StyleSequence.ParseEvents(pat.Body, out _); } catch (StyleFormatException) { continue; }
            // Without a stop the selection runs to the playlist's end. A pattern without a length
            // plays once over the whole selection.
            int end = until < 0 ? played.Length : until, span = pat.Length > 0 ? pat.Length : end - tick;
            if (span <= 0) continue;
            // The pattern repeats every span ticks from the selection start, and the last pass is
            // cut at end. For example, start 0, end 1920 and span 480 give passes at 0, 480, 960
            // and 1440.
            for (int rep = tick; rep < end; rep += span) {
                int top = Math.Min(end, rep + span);
                var open = new List<(int key, int gseq)>();      // Notes not yet released, in source order
                foreach (StyleEvent ev in events) {
                    int at = rep + ev.Tick;
                    // Events are read in tick order, and anything at or past the repetition end is
                    // not played.
                    if (at >= top) break;
                    bool rx = ev.Kind is StyleEventKind.FlaggedOn or StyleEventKind.FlaggedOff;
                    if (ev.Kind is StyleEventKind.On or StyleEventKind.FlaggedOn) {
                        open.Add((ev.Data1, notes.Count));
                        // Until a key-off closes it, a note is held to the tick before its
                        // repetition ends, with release velocity 64.
                        notes.Add((at, notes.Count, Note(ch, true, ev.Data1, ev.Data2, rx), top - 1, Note(ch, false, ev.Data1, 64, rx)));
                    } else if (ev.Kind is StyleEventKind.Off or StyleEventKind.FlaggedOff) {
                        // Only notes opened in this repetition can be closed, the newest first. A
                        // key-off with no open note of its key is dropped.
                        int i = open.FindLastIndex(x => x.key == ev.Data1);   // key-off closes the newest Note of that key
                        // The tuple is a copy, so it is written back.
                        if (i >= 0) { var n = notes[open[i].gseq]; n.off = at; n.note = Note(ch, false, ev.Data1, ev.Data2, rx); notes[open[i].gseq] = n; open.RemoveAt(i); }
                    } else {
                        byte[] msg = ev.Kind switch {
                            StyleEventKind.PolyAt => [(byte)(0xA0 | ch), (byte)ev.Data1, (byte)ev.Data2],
                            StyleEventKind.Cc => [(byte)(0xB0 | ch), (byte)ev.Data1, (byte)ev.Data2],
                            StyleEventKind.Program => [(byte)(0xC0 | ch), (byte)ev.Data1],
                            StyleEventKind.ChanAt => [(byte)(0xD0 | ch), (byte)ev.Data1],
                            StyleEventKind.Bend => [(byte)(0xE0 | ch), (byte)(ev.Data1 & 0x7F), (byte)((ev.Data1 >> 7) & 0x7F)],
                            _ => null
                        };
                        // Tick-0 pan, expression and controllers 71 and 74 become the start state instead of events.
                        if (msg is null || (at == 0 && ev.Kind is StyleEventKind.Cc && ev.Data1 is 10 or 11 or 0x47 or 0x4A)) {
                            // Only tick-0 controllers 10, 11, 71 and 74 get here as Cc. The first
                            // value per number wins, and kinds without a message are dropped.
                            if (at == 0 && ev.Kind is StyleEventKind.Cc or StyleEventKind.Program) start.TryAdd(ev.Data1, ev.Data2);
                        } else {
                            // If the very first collected event is a channel aftertouch other than
                            // 0 or a bend away from centre 0x2000, a copy is also sent at the
                            // selection's start tick.
                            if (notes.Count == 0 && ((ev.Kind == StyleEventKind.ChanAt && ev.Data1 != 0) || (ev.Kind == StyleEventKind.Bend && ev.Data1 != 0x2000))) notes.Add((tick, 0, msg, -1, null));
                            notes.Add((at, notes.Count, msg, -1, null));
                        }
                    }
                }
            }
        }

        // Events in tick order, source order among equals; the releases due at a tick go before its new events.
        var ordered = new List<(int tick, byte[] data)>();
        // Sorting by seq, the insertion index, keeps source order among equal ticks. Releases up
        // to a note's tick are written before it.
        foreach (var n in notes.OrderBy(e => e.on).ThenBy(e => e.seq)) {
            ReleaseDue(n.on, ref ordered, ref sounding);
            ordered.Add((n.on, n.data));
            // Long gates are cut to a multiple of 16 before the release is queued, e.g. on 100,
            // off 8300 gives gate 8200, which becomes 8192, so the release falls at 8292. Shorter
            // gates are kept exactly.
            if (n.note is not null) { int gate = n.off - n.on; InsertSounding((n.on + (gate >= LongGate ? gate & ~0xF : gate), n.note), ref sounding); }
        }
        // Releases still pending are written last.
        ReleaseDue(int.MaxValue, ref ordered, ref sounding);
        return new ClipVariation(ordered, played.Length, chord) { StartControllers = start };
    }

    /// <summary>The controller messages of the start state of one accompaniment track (.mu <c>trackseg</c> SetUpEvent),
    /// mostly recorded at tick 24.</summary>
    /// <remarks>
    /// Without the .sty <paramref name="row"/> only bank select, program, volume, the optional <paramref name="pan"/> and
    /// expression are sent; with it, also the row's portamento, pan, sound controllers, reverb, chorus, effect depth and
    /// the parameter numbers that follow from tick 49 on.
    /// </remarks>
    /// <param name="variations">The generated variations. An expression a variation starts with overrides
    /// <paramref name="expression"/>.</param>
    public static List<(int tick, byte[] data)> Setup(int channel, int msb, int lsb, int program, int volume, int expression,
        byte[] row, bool fx3, IReadOnlyList<ClipVariation> variations = null, int? pan = null) {
        byte status = (byte)(0xB0 | (channel & 15));
        var setup = new List<(int tick, byte[] data)>();
        // Every value is clamped to 0–127.
        void Cc(int tick, int controller, int value) => setup.Add((tick, [status, (byte)controller, (byte)Math.Clamp(value, 0, 127)]));
        // Signed bytes are offsets around a centre, e.g. 0xFE is -2, which sends 62.
        int Signed(int at) => unchecked((sbyte)row[at]);

        // Reads reach index 49, so a shorter row counts as no row.
        bool styled = row is { Length: >= 50 };
        if (styled) setup.Add((24, [0xF0, 0x08, 0x42, 0x7F, 0x78, 0x06, 0x01, 0x00, (byte)(row[28] & 0x7F), 0xF7]));
        Cc(24, 0x00, msb);
        Cc(24, 0x20, lsb);
        setup.Add((24, [(byte)(0xC0 | (channel & 15)), (byte)Math.Clamp(program, 0, 127)]));
        if (styled) Cc(24, 0x05, row[49]);                          // Portamento Time
        Cc(24, 0x07, volume);
        if (styled) Cc(24, 0x0A, row[17]);
        else if (pan is { } panned) Cc(24, 0x0A, panned);
        // The first variation that starts with an expression overrides the parameter.
        Cc(24, 0x0B, variations?.FirstOrDefault(v => v?.StartControllers.ContainsKey(0x0B) == true)?.StartControllers[0x0B] ?? expression);
        if (!styled) return setup;

        Cc(24, 0x41, row[48]);                                      // Portamento switch
        // Controllers 71–73 go at tick 24 and 74–78 at tick 48.
        for (int c = 0; c < 8; c++) Cc(c < 3 ? 24 : 48, 0x47 + c, row[20 + c]);          // Sound controllers 71-78
        Cc(48, 0x5B, row[31]); Cc(48, 0x5D, row[32]);               // Reverb, Chorus
        // Without fx3 the effect depth is sent as 0.
        Cc(48, 0x5E, fx3 ? row[47] : 0);
        var rpn = new (int c, int v)[]
        {
            (101, 0), (100, 0), (6, row[40]), (38, 0),                                  // Pitch Bend range
            (100, 1), (6, row[18]), (38, 0),                                            // fine tuning
            (100, 2), (6, 64 + Signed(19)), (38, 0), (99, 3), (98, 0), (6, row[41]), (38, 0),
            (98, 1), (6, 99 + Signed(42)), (38, 0), (98, 2), (6, 64 + Signed(43)), (38, 0), (98, 3), (6, 64 + Signed(44)), (38, 0),
            (98, 4), (6, 64 + Signed(45)), (38, 0), (98, 5), (6, 90), (38, 0),
            (99, 4), (98, 0), (6, 1 - row[35]), (98, 1), (6, 0),
            (101, 127), (100, 127)                                                      // RPN null
        };
        // The messages go one per tick, at ticks 49–84. Their order matters because each data
        // entry applies to the parameter number selected last. The clamp turns 1 - row[35] into 1
        // for 0 and 0 for anything higher.
        for (int i = 0; i < rpn.Length; i++) Cc(49 + i, rpn[i].c, rpn[i].v);
        return setup;
    }

    /// <summary>A note message; with <paramref name="rx"/> as a system exclusive message instead of a channel message.</summary>
    private static byte[] Note(int ch, bool on, int key, int velocity, bool rx) =>
        rx ? [0xF0, 0x09, 0x42, 0x3F, 0x78, 0x01, (byte)(on ? 1 : 0), 0x00, (byte)key, (byte)velocity, 0xF7]
           : [(byte)((on ? 0x90 : 0x80) | ch), (byte)key, (byte)velocity];

    /// <summary>
    /// Indexed by root with C = 0. Negative values count flats and positive ones sharps, e.g. root
    /// 2 major gives 2 and root 9 minor gives 0.
    /// </summary>
    internal static readonly int[] MajorFifths = [0, -5, 2, -3, 4, -1, 6, 1, -4, 3, -2, 5];
    internal static readonly int[] MinorFifths = [-3, 4, -1, -6, 1, -4, 3, -2, 5, 0, -5, 2];

    // ---- the running sounding set of the segment merge (min-heap by release tick) ----

    private static void InsertSounding((int off, byte[] note) n, ref List<(int off, byte[] note)> sounding) {
        sounding.Add(n);
        // Sift up while the parent releases later.
        for (int i = sounding.Count - 1; i > 0 && sounding[i].off < sounding[(i - 1) / 2].off; i = (i - 1) / 2)
            (sounding[i], sounding[(i - 1) / 2]) = (sounding[(i - 1) / 2], sounding[i]);
    }

    /// <summary>
    /// The heap must not be empty.
    /// </summary>
    private static (int off, byte[] note) PopSounding(ref List<(int off, byte[] note)> sounding) {
        (int, byte[]) top = sounding[0];
        sounding[0] = sounding[^1];
        sounding.RemoveAt(sounding.Count - 1);
        // Sift down, taking the child with the earlier release.
        for (int i = 0, c; (c = 2 * i + 1) < sounding.Count; i = c) {
            if (c + 1 < sounding.Count && sounding[c + 1].off < sounding[c].off) c++;
            if (sounding[c].off >= sounding[i].off) break;
            (sounding[i], sounding[c]) = (sounding[c], sounding[i]);
        }
        return top;
    }

    /// <summary>Drain every release due at or before <paramref name="upTo"/>: the note-offs of a tick run before its new events.</summary>
    private static void ReleaseDue(int upTo, ref List<(int tick, byte[] data)> events, ref List<(int off, byte[] note)> sounding) {
        while (sounding.Count > 0 && sounding[0].off <= upTo) {
            // All releases due at one tick are inserted at the same index, so each later pop lands
            // before the earlier ones. The heap keeps no order among equal release ticks.
            int at = sounding[0].off, i = events.Count;
            while (sounding.Count > 0 && sounding[0].off == at) events.Insert(i, PopSounding(ref sounding));
        }
    }
}
