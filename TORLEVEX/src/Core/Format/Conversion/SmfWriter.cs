/*
 * Produces Standard MIDI File bytes in memory. Each writer fills one or more track byte lists with
 * delta-timed events, and Assemble prepends the MThd header and the MTrk chunk headers. Delta
 * times are encoded by Vlq, and every track ends with the FF 2F 00 End of Track meta. WriteClip
 * and WriteClipTracks put time signature and tempo first and shift note or variation content back
 * by one measure, which leaves that measure for sound setup such as the events SetupEvents builds.
 * Out-of-range inputs are clamped to MIDI ranges rather than rejected.
 */
using System.Buffers.Binary;

using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Core.Format.Conversion;

// SMF の最小書き出し(I/O はしない純変換)。MThd + MTrk 群を組み立て、既定は Format 1。
public static class SmfWriter
{
    /// <summary>
    /// Ticks per quarter note, written into the MThd header; every tick value in this class is in
    /// these units.
    /// </summary>
    public const int Ppq = 384;

    // 4/4 の 1 小節の長さ(384*4=1536tick)。
    public const int SetupMeasureTicks = Ppq * 4;

    // 拍子から 1 小節の MIDI ティック長(4/4=1536, 3/4=1152, 5/4=1920, 6/8=1152)。
    // Ppq*4*num/2^denomPower の計算。
    public static int MeasureTicks(int numerator, int denominatorPower)
        => numerator * Ppq * 4 >> denominatorPower;

    // 単一チャンネルのクリップ。Track 0 に拍子・テンポ、Track 1 に音色設定とノートを書き、
    // ノートはセットアップ小節 1 つ分後ろへずらす。小節長は numerator/denominatorPower を反映。
    public static byte[] WriteClip(
        int channel, int msb, int lsb, int program,
        int? volume, int? expression, int bpm,
        IEnumerable<StyleSequence.Note> notes, int totalLengthTicks,
        int numerator = 4, int denominatorPower = 2)
    {
        // Clamping keeps numerator within one byte and denominatorPower at 0..6 (whole note to
        // 64th) before both go into the FF 58 meta and into the measure length.
        numerator = Math.Clamp(numerator, 1, 255);
        denominatorPower = Math.Clamp(denominatorPower, 0, 6);
        int measure = MeasureTicks(numerator, denominatorPower);
        int ch = Math.Clamp(channel, 0, 15);
        // Microseconds per quarter note from the clamped bpm: 120 bpm gives 60,000,000 / 120 =
        // 500,000 (0x07A120), which is written below as three big-endian bytes.
        int usPerQ = Math.Clamp((int)Math.Round(60_000_000.0 / Math.Clamp(bpm, 30, 300)),
            100_000, 2_000_000);
        var tr = new List<byte>(32); // 拍子・テンポのトラック
        Vlq(tr, 0);
        // 0x18 and 0x08 are the SMF fields for 24 MIDI clocks per metronome click and eight 32nd
        // notes per quarter note; this whole track sits at delta 0.
        tr.AddRange([0xFF, 0x58, 0x04, (byte)numerator, (byte)denominatorPower, 0x18, 0x08]); // 拍子
        Vlq(tr, 0);
        tr.AddRange([0xFF, 0x51, 0x03, (byte)(usPerQ >> 16), (byte)(usPerQ >> 8), (byte)usPerQ]); // テンポ
        Vlq(tr, 0);
        tr.AddRange([0xFF, 0x2F, 0x00]);

        // 音色設定(clock 0)+ ノート群(1 小節後ろへずらす)。clock 昇順、同一 clock では
        // 設定 → Note Off → Note On、さらに追加順で並べる。
        var init = new List<(int Tick, int Kind, int Seq, byte[] Msg)>(); // Kind 0=設定,1=NoteOff,2=NoteOn
        int seq = 0;
        init.Add((0, 0, seq++, [(byte)(0xB0 | ch), 0x00, (byte)Math.Clamp(msb, 0, 127)])); // Bank MSB
        init.Add((0, 0, seq++, [(byte)(0xB0 | ch), 0x20, (byte)Math.Clamp(lsb, 0, 127)]));
        init.Add((0, 0, seq++, [(byte)(0xC0 | ch), (byte)Math.Clamp(program, 0, 127)]));
        if (volume is { } v) init.Add((0, 0, seq++, [(byte)(0xB0 | ch), 0x07, (byte)Math.Clamp(v, 0, 127)])); // Volume
        if (expression is { } e) init.Add((0, 0, seq++, [(byte)(0xB0 | ch), 0x0B, (byte)Math.Clamp(e, 0, 127)])); // Expression
        // end starts at the setup measure plus the requested length and grows to the latest Note
        // Off, so notes past totalLengthTicks are never cut. With no notes and length 0, as in
        // WriteSetupOnly, the track lasts one measure, which is 1536 ticks in 4/4.
        int end = measure + Math.Max(0, totalLengthTicks);
        foreach (var n in notes) {
            // Negative ticks are pulled to the measure start and lengths below 1 become 1, so each
            // Note Off is strictly after its Note On. Velocity stays at least 1 because a Note On
            // with velocity 0 would act as a Note Off.
            int on = measure + Math.Max(0, n.Tick);
            int off = on + Math.Max(1, n.Length);
            var key = (byte)Math.Clamp(n.Key, 0, 127);
            var vel = (byte)Math.Clamp(n.Velocity, 1, 127);
            init.Add((on, 2, seq++, [(byte)(0x90 | ch), key, vel])); // Note On
            init.Add((off, 1, seq++, [(byte)(0x80 | ch), key, 0x00])); // Note Off
            if (off > end) end = off;
        }
        // The sort is by tick, then kind, then insertion order. At the same tick this puts
        // settings first and a Note Off before a Note On, so a note ending where the same key
        // restarts does not silence the new note.
        init.Sort((a, b) => { int c = a.Tick.CompareTo(b.Tick); if (c != 0) return c; c = a.Kind.CompareTo(b.Kind); return c == 0 ? a.Seq.CompareTo(b.Seq) : c; });
        var ev = new List<byte>(init.Count * 5 + 16);
        int prev = 0;
        foreach (var item in init) {
            Vlq(ev, Math.Max(0, item.Tick - prev)); ev.AddRange(item.Msg); prev = item.Tick;
        }
        Vlq(ev, Math.Max(0, end - prev)); // クリップ長(または最後の Note Off)まで
        ev.AddRange([0xFF, 0x2F, 0x00]); // End of Track
        return Assemble(tr, ev);
    }

    // Track 0 に拍子・テンポ・調とセットアップイベント、続けて variation ごとに 1 トラックを書く。
    // variation の内容はセットアップ小節 1 つ分後ろへずらす。
    internal static byte[] WriteClipTracks(int bpm, int numerator, int denominatorPower, int keyFifths, bool keyMinor,
        IEnumerable<(int Tick, byte[] Msg)> setup, IReadOnlyList<ClipVariation> variations)
    {
        numerator = Math.Clamp(numerator, 1, 255);
        denominatorPower = Math.Clamp(denominatorPower, 0, 6);
        int m = MeasureTicks(numerator, denominatorPower);
        int usPerQuarterNote = Math.Clamp(60_000_000 / Math.Clamp(bpm, 30, 300), 100_000, 2_000_000);
        var tracks = new List<List<byte>>();
        // Track 0: 拍子・テンポ・調 + セットアップイベント
        var t0 = new List<byte>(64);
        t0.AddRange([0x00, 0xFF, 0x58, 0x04, (byte)numerator, (byte)denominatorPower, 0x18, 0x08]);
        t0.AddRange([0x00, 0xFF, 0x51, 0x03, (byte)(usPerQuarterNote >> 16), (byte)(usPerQuarterNote >> 8), (byte)usPerQuarterNote]);
        // Casting through sbyte stores negative fifths in two's complement, so -3 (three flats)
        // becomes 0xFD.
        t0.AddRange([0x00, 0xFF, 0x59, 0x02, (byte)(sbyte)keyFifths, (byte)(keyMinor ? 1 : 0)]);
        // Setup events keep their own ticks (shift 0), and track 0 ends at the end of the first
        // measure.
        WriteEvents(t0, setup, 0, m);
        tracks.Add(t0);
        foreach (var vr in variations) {
            var t = new List<byte>();
            if (vr is null) // 内容なしの variation は空トラック
                t.AddRange([0x00, 0xFF, 0x2F, 0x00]);
            else
                WriteEvents(t, vr.Events, m, m + Math.Max(0, vr.Length));
            tracks.Add(t);
        }
        return Assemble([.. tracks]);
    }

    // コード情報の MIDI ファイル。拍子・調とコード名の Text メタ(FF 01)を並べた Format 0。
    internal static byte[] WriteChordClip(int numerator, int denominatorPower, int keyFifths, bool keyMinor,
        IEnumerable<(int Clock, string Name)> chords, int endTick)
    {
        var tr = new List<byte>(128);
        tr.AddRange([0x00, 0xFF, 0x58, 0x04, (byte)Math.Clamp(numerator, 1, 255), (byte)Math.Clamp(denominatorPower, 0, 6), 0x18, 0x08]);
        tr.AddRange([0x00, 0xFF, 0x59, 0x02, (byte)(sbyte)keyFifths, (byte)(keyMinor ? 1 : 0)]);
        WriteEvents(tr, chords.Select(c =>
        {
            // Each chord becomes an FF 01 text meta: the two type bytes, then the byte count as a
            // variable-length quantity, then the name's Latin-1 bytes.
            var text = System.Text.Encoding.Latin1.GetBytes(c.Name);
            var msg = new List<byte> { 0xFF, 0x01 };
            Vlq(msg, text.Length);
            msg.AddRange(text);
            return (c.Clock, msg.ToArray());
        }), 0, endTick);
        var file = Assemble(tr);
        // Assemble always writes Format 1; byte 9 is the low byte of the big-endian format field,
        // so zeroing it turns this single-track file into Format 0.
        file[9] = 0x00; // Format 0
        return file;
    }

    // セットアップ用のイベント列(Bank/Program/Volume/Expression と RPN null)。
    internal static List<(int Tick, byte[] Msg)> SetupEvents(int channel, int msb, int lsb, int program, int? volume, int? expression)
    {
        // & binds tighter than |, so only the low four bits of channel reach the status byte.
        byte sc = (byte)(0xB0 | channel & 0x0F);
        var list = new List<(int Tick, byte[] Msg)>
        {
            (24, [sc, 0x00, (byte)Math.Clamp(msb, 0, 127)]), // Bank MSB
            (24, [sc, 0x20, (byte)Math.Clamp(lsb, 0, 127)]),
            (24, [(byte)(0xC0 | channel & 0x0F), (byte)Math.Clamp(program, 0, 127)]),
        };
        if (volume is { } v) list.Add((24, [sc, 0x07, (byte)Math.Clamp(v, 0, 127)])); // Volume
        if (expression is { } ex) list.Add((24, [sc, 0x0B, (byte)Math.Clamp(ex, 0, 127)]));
        // After the settings at tick 24, CC 101 and CC 100 set to 127 at ticks 25 and 26 select
        // the null RPN.
        list.Add((25, [sc, 0x65, 0x7F])); list.Add((26, [sc, 0x64, 0x7F])); // RPN null
        return list;
    }

    // イベントを shift だけずらして書き(時刻は後戻りさせない)、end に End of Track を置く。
    private static void WriteEvents(List<byte> track, IEnumerable<(int Tick, byte[] Msg)> events, int shift, int end)
    {
        int prev = 0;
        // An event whose shifted tick falls before the previous one is written at the previous
        // time with delta 0, so time never runs backwards; if end has already passed, End of Track
        // follows with delta 0.
        foreach (var (t, msg) in events) { int at = Math.Max(prev, shift + t); Vlq(track, at - prev); track.AddRange(msg); prev = at; }
        Vlq(track, Math.Max(0, end - prev)); track.AddRange([0xFF, 0x2F, 0x00]);
    }

    // 音色設定だけでノートを持たないクリップ。
    public static byte[] WriteSetupOnly(int channel, int msb, int lsb, int program, int volume, int bpm = 120)
        => WriteClip(channel, msb, lsb, program, volume, null, bpm,
            Array.Empty<StyleSequence.Note>(), 0);

    // テンポだけを持つ空の MIDI ファイル。
    public static byte[] WriteEmptyMfx(int bpm = 120)
    {
        int us = Math.Clamp((int)Math.Round(60_000_000.0 / Math.Clamp(bpm, 30, 300)),
            100_000, 2_000_000);
        var tr = new List<byte>(24);
        Vlq(tr, 0); tr.AddRange([0xFF, 0x51, 0x03, (byte)(us >> 16 & 0xFF), (byte)(us >> 8 & 0xFF), (byte)(us & 0xFF)]);
        Vlq(tr, 0); tr.AddRange([0xFF, 0x2F, 0x00]);
        return Assemble(tr);
    }

    // MThd(Format 1、トラック数、Ppq)と各 MTrk を連結する。
    private static byte[] Assemble(params List<byte>[] tracks)
    {
        // The size is the 14-byte MThd chunk plus, for each track, an 8-byte MTrk header and its
        // data.
        var o = new byte[14 + tracks.Sum(t => 8 + t.Count)];
        o[0] = (byte)'M'; o[1] = (byte)'T'; o[2] = (byte)'h'; o[3] = (byte)'d'; // MThd
        BinaryPrimitives.WriteInt32BigEndian(o.AsSpan(4), 6);
        BinaryPrimitives.WriteUInt16BigEndian(o.AsSpan(8), 1); // Format
        BinaryPrimitives.WriteUInt16BigEndian(o.AsSpan(10), (ushort)tracks.Length);
        BinaryPrimitives.WriteUInt16BigEndian(o.AsSpan(12), Ppq);
        int p = 14;
        foreach (var tr in tracks) {
            o[p] = (byte)'M'; o[p + 1] = (byte)'T'; o[p + 2] = (byte)'r'; o[p + 3] = (byte)'k'; // MTrk
            BinaryPrimitives.WriteInt32BigEndian(o.AsSpan(p + 4), tr.Count); // トラック長
            p += 8; tr.CopyTo(o, p); p += tr.Count;
        }
        return o;
    }

    private static void Vlq(List<byte> dst, int value)
    {
        // Writes big-endian 7-bit groups with the high bit set on every byte but the last: 200
        // becomes 0x81 0x48, and 0 becomes a single 0x00. Negative values are written as 0, and
        // five bytes cover any uint.
        uint v = (uint)Math.Max(0, value);
        Span<byte> buf = stackalloc byte[5];
        int n = 0;
        buf[n++] = (byte)(v & 0x7F);
        while ((v >>= 7) > 0) buf[n++] = (byte)((v & 0x7F) | 0x80);
        for (int i = n - 1; i >= 0; i--) dst.Add(buf[i]);
    }
}
