using System.Text;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.App.Audio;

/// <summary>
/// Writes the style timeline as a single Type 1 Standard MIDI File. Track 0 carries the
/// tempo and the section names; tracks 1..8 are the style tracks in order, each with the
/// program chosen for its voice.
/// </summary>
public static class MidiFileExport
{
    /// <summary>Drum tracks 1/2 and any track whose voice bank is a drum bank → channel 10.</summary>
    private static readonly int[] TrackChannel = [9, 9, 1, 2, 3, 4, 5, 6];

    /// <summary>Channel 10 can only play ONE drum kit — track 1 (Drum 1) owns its Program
    /// Change; the second drum track writes none.</summary>
    public static Result Write(
        string path, StyleSequence seq, IReadOnlyList<int> elements, int tempo, int root,
        bool minor, Func<int, int, int, int, int> gmProgram, string title,
        Func<int, int, int, int>? drumKit = null)
    {
        drumKit ??= (msb, lsb, prog) => GmGuess.DrumKit(msb, lsb, prog);
        LicenceGate.EnsureLicensed();
        return WriteLicensed(path, seq, elements, tempo, root, minor, gmProgram, title, drumKit);
    }

    /// <summary>The body of <see cref="Write"/>, run once the licence check has passed.</summary>
    internal static Result WriteLicensed(
        string path, StyleSequence seq, IReadOnlyList<int> elements, int tempo, int root,
        bool minor, Func<int, int, int, int, int> gmProgram, string title, Func<int, int, int, int> drumKit)
    {
        const int Ppq = 384;
        var tracks = new List<List<(int Tick, byte[] Data)>>();
        for (int i = 0; i < 9; i++) tracks.Add([]);

        tracks[0].Add((0, Meta(0x03, Encoding.ASCII.GetBytes(Ascii(title)))));
        // Microseconds per quarter note from BPM, clamped to 20..400 so the value fits the 3-byte
        // tempo meta. For example, 120 BPM gives 500000 (0x07A120), and 20 BPM gives 3000000.
        int mpqn = 60_000_000 / Math.Clamp(tempo, 20, 400);
        tracks[0].Add((0, Meta(0x51, [(byte)(mpqn >> 16), (byte)(mpqn >> 8), (byte)mpqn])));
        for (int t = 0; t < 8; t++)
            tracks[t + 1].Add((0, Meta(0x03, Encoding.ASCII.GetBytes(StyleSequence.TrackNames[t]))));

        int offset = 0, notes = 0, sections = 0;
        var patched = new int[16];
        // -1 means no program has been sent yet, so the first Program Change on each channel is
        // always written.
        Array.Fill(patched, -1);           // one Program Change per channel, like the hardware
        foreach (int element in elements)
        {
            StyleSequence.RenderedElement r;
            // An element whose data fails to parse is skipped entirely. It gets no marker, and the
            // offset does not advance.
            try { r = seq.Render(element, seq.SelectPlaylist(element, minor), false); }
            catch (StyleFormatException) { continue; }
            // Empty elements are skipped so that no marker lands on the same tick as the next
            // section.
            if (r.Length == 0) continue;
            tracks[0].Add((offset, Meta(0x06, Encoding.ASCII.GetBytes(seq.GetElementName(element)))));
            for (int t = 0; t < 8; t++)
            {
                var s = t < r.Sounds.Count ? r.Sounds[t] : null;
                if (s is null) continue;
                bool drums = t < 2 || StyleTrackSound.IsDrumBank(s.Msb);
                int ch = drums ? 9 : TrackChannel[t];
                // The two drum tracks share one kit on channel 10, so only track 1 changes it.
                int program = drums ? drumKit(s.Msb, s.Lsb, s.Program) : gmProgram(t, s.Msb, s.Lsb, s.Program);
                // Melodic tracks always qualify. Of the drums, only track 1 may change the kit.
                bool changeProgram = !drums || t == 0;
                if (changeProgram && patched[ch] != program)
                {
                    // Bank 0 is selected first, so the General MIDI program is not read against a
                    // bank left over from earlier.
                    tracks[t + 1].Add((offset, new byte[] { (byte)(0xB0 | ch), 0x00, 0x00 }));   // Bank Select MSB 0
                    tracks[t + 1].Add((offset, new byte[] { (byte)(0xC0 | ch), (byte)Math.Clamp(program, 0, 127) }));
                    patched[ch] = program;
                }
                if (!drums)
                {
                    // Drum kits keep their own levels; only melodic tracks get a volume.
                    tracks[t + 1].Add((offset, new byte[] { (byte)(0xB0 | ch), 0x07, (byte)(s.Volume is >= 0 and <= 127 ? s.Volume : 100) }));
                }
            }
            foreach (var n in r.Notes)
            {
                var s = n.Track < r.Sounds.Count ? r.Sounds[n.Track] : null;
                bool drums = n.Track < 2 || (s != null && StyleTrackSound.IsDrumBank(s.Msb));
                int ch = drums ? 9 : TrackChannel[n.Track];
                // Drum tracks, tracks 1/2 and fixed notes keep their key. Every other note is
                // retuned to the chord root, with 7 passed for minor.
                int key = drums || n.Track < 2 || n.Fixed ? n.Key : StyleChord.Retune(n.Key, minor ? 7 : 0, root);
                // Each note lasts at least 1 tick and its note-off falls no later than its section's end.
                // For example, with Length 1536, Tick 1500 and note length 100, the note ends at
                // offset + 1536.
                int start = offset + n.Tick, end = offset + Math.Min(r.Length, n.Tick + Math.Max(1, n.Length));
                tracks[n.Track + 1].Add((start, new byte[] { (byte)(0x90 | ch), (byte)key, (byte)Math.Clamp(n.Velocity, 1, 127) }));
                tracks[n.Track + 1].Add((end, new byte[] { (byte)(0x80 | ch), (byte)key, 0 }));
                notes++;
            }
            offset += r.Length;
            sections++;
        }

        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);
        bw.Write("MThd"u8);
        // Header length 6, format 1, 9 tracks, 384 ticks per quarter note.
        BE32(bw, 6); BE16(bw, 1); BE16(bw, tracks.Count); BE16(bw, Ppq);
        foreach (var tr in tracks)
        {
            // On equal ticks, note-offs come first so a repeated key is not cut off by the
            // previous note's release. The original index keeps all other events in insertion
            // order.
            var ordered = tr.Select((e, i) => (e, i)).OrderBy(x => x.e.Tick)
                .ThenBy(x => (x.e.Data[0] & 0xF0) != 0x80 ? 1 : 0)   // note-offs then note-ons on ties
                .ThenBy(x => x.i).Select(x => x.e);
            using var ms = new MemoryStream();
            int last = 0;
            foreach (var (tick, data) in ordered)
            {
                VarLen(ms, tick - last);
                ms.Write(data);
                last = tick;
            }
            // Every track's End of Track sits at the total length, so all tracks end together. The
            // delta is never negative.
            VarLen(ms, Math.Max(0, offset - last));
            ms.Write([0xFF, 0x2F, 0x00]);
            bw.Write("MTrk"u8);
            BE32(bw, (int)ms.Length);
            bw.Write(ms.ToArray());
        }
        return new Result(sections, notes, offset);
    }

    /// <summary>
    /// Each character becomes exactly one byte, and non-ASCII characters become '?'.
    /// </summary>
    private static string Ascii(string s) => new(s.Select(c => c < 128 ? c : '?').ToArray());

    private static byte[] Meta(byte type, byte[] data)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(0xFF); ms.WriteByte(type); VarLen(ms, data.Length); ms.Write(data);
        return ms.ToArray();
    }

    private static void VarLen(Stream s, int v)
    {
        // Seven bits per byte, most significant group first, with the high bit set on all but the
        // last byte. For example, 200 becomes 0x81 0x48.
        var bytes = new Stack<byte>();
        bytes.Push((byte)(v & 0x7F));
        while ((v >>= 7) > 0) bytes.Push((byte)(v & 0x7F | 0x80));
        foreach (var b in bytes) s.WriteByte(b);
    }

    private static void BE32(BinaryWriter w, int v) { w.Write((byte)(v >> 24)); w.Write((byte)(v >> 16)); w.Write((byte)(v >> 8)); w.Write((byte)v); }
    private static void BE16(BinaryWriter w, int v) { w.Write((byte)(v >> 8)); w.Write((byte)v); }

    public sealed record Result(int Elements, int Notes, int Ticks);
}
