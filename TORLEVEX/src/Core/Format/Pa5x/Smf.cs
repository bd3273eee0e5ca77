/*
 * Reads a Standard MIDI File from memory into a tick-ordered list of channel voice events plus
 * division, measure length and last tick, and can rewrite Program Change numbers of a raw byte
 * array in place. Parse and RemapPrograms walk track chunks alike: a variable-length delta,
 * running status, skipped meta and SysEx events, and a track stop at End of Track, chunk end or an
 * unusable status. ScaledTo converts a parsed result to another division without touching any
 * bytes.
 */
using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Pa5x;

/// <summary>
/// Standard MIDI File reader (pure, read-only): time division, measure
/// length, last event tick and the channel voice events of every track,
/// merged and ordered by tick. Pure (no file I/O).
/// </summary>
public sealed class Smf
{
    /// <summary>
    /// Status keeps the channel in its low nibble; D2 is 0 for the one-data-byte messages Program
    /// Change and Channel Pressure.
    /// </summary>
    public sealed record Event(int Tick, int Status, int D1, int D2);  // channel voice events

    public int Division { get; private init; }
    public int MeasureTicks { get; private init; }
    /// <summary>Last event tick over all tracks (trailing rests included).</summary>
    public int EndTick { get; private init; }
    public IReadOnlyList<Event> Events { get; private init; } = Array.Empty<Event>();
    public static Smf Parse(byte[] m)
    {
        if (m.Length < 14 || m[0] != 0x4D || m[1] != 0x54 || m[2] != 0x68 || m[3] != 0x64)
        {
            throw new InvalidDataException("no MThd");
        }
        int nTracks = (m[10] << 8) | m[11];
        int div = (m[12] << 8) | m[13];
        // Zero or a set high bit (SMPTE timecode) is rejected, so the measure math and the
        // division in ScaledTo work on a positive ticks-per-quarter value.
        if (div <= 0 || (div & 0x8000) != 0)
        {
            throw new InvalidDataException("unsupported time division");
        }
        // Tracks are read from byte 14, right after a 6-byte header chunk body.
        int p = 14;
        int num = 4;
        int den = 2;       // meter: num/(2^den) notes; default 4/4
        int end = 0;
        List<Event> ev = [];
        for (int t = 0; t < nTracks && p + 8 <= m.Length; t++)
        {
            if (m[p] != 0x4D || m[p + 1] != 0x54 || m[p + 2] != 0x72 || m[p + 3] != 0x6B)
            {
                throw new InvalidDataException("no MTrk");
            }
            int len = (m[p + 4] << 24) | (m[p + 5] << 16) | (m[p + 6] << 8) | m[p + 7];
            p += 8;
            int tEnd = Math.Min(m.Length, p + len);
            int tick = 0;
            int run = 0;
            while (p < tEnd)
            {
                int dt = 0;
                byte b;
                // The delta is a big-endian number of 7-bit groups: 0x81 0x00 gives 128. It is
                // added before the event is handled, so an End of Track delay also advances the
                // tick.
                do { b = m[p++]; dt = (dt << 7) | (b & 0x7F); }
                while ((b & 0x80) != 0 && p < tEnd);
                tick += dt;
                if (p >= tEnd)
                {
                    break;
                }
                int s = m[p];
                // A data byte here means running status: the previous channel status is reused and
                // the byte stays as the first data byte. With no earlier status, run is 0 and the
                // track stops below.
                if (s < 0x80)
                {
                    s = run;                 // running status
                }
                else
                {
                    p++;
                }
                if (s == 0xFF)
                {
                    byte mt = m[p++];
                    int mlen = VarLen(m, ref p);
                    // Time Signature: first byte numerator, second the denominator as a power of
                    // two; the last one read in any track wins for the whole file.
                    if (mt == 0x58 && mlen >= 2)
                    {
                        num = m[p];
                        den = m[p + 1];
                    }
                    p += mlen;
                    if (mt == 0x2F)
                    {
                        break;
                    }
                    continue;
                }
                if (s == 0xF0 || s == 0xF7)
                {
                    int slen = VarLen(m, ref p);
                    p += slen;
                    continue;
                }
                if (s < 0x80)
                {
                    break;                   // corrupt stream — stop this track
                }
                run = s;
                int type = s & 0xF0;
                ev.Add(new Event(tick, s, m[p], (type == 0xC0 || type == 0xD0) ? 0 : m[p + 1]));
                p += (type == 0xC0 || type == 0xD0) ? 1 : 2;
            }
            // EndTick is the largest track end, counting the End of Track delta.
            end = Math.Max(end, tick);
            p = tEnd;
        }
        // OrderBy is stable, so events sharing a tick keep their track and file order.
        ev = ev.OrderBy(e => e.Tick).ToList();
        // Ticks per measure = division × 4 × numerator / 2^den: 480 in 3/4 gives 480 × 4 × 3 / 4 =
        // 1440. The exponent is clamped to 0..6, and a zero result falls back to one 4/4 bar.
        int measure = div * 4 * num / (1 << Math.Clamp(den, 0, 6));
        return new Smf { Division = div, MeasureTicks = measure > 0 ? measure : div * 4, EndTick = end, Events = ev };
    }
    /// <summary>In place: rewrite a stream's Program Change programs
    /// (running status honoured). <paramref name="map"/> receives the CURRENT
    /// Bank Select (CC0 msb / CC32 lsb) and the PC's current program, and
    /// returns the new program or null to keep it. Returns the PC count
    /// changed.</summary>
    public static int RemapPrograms(byte[] m, Func<int, int, int, int?> map)
    {
        if (m.Length < 14 || m[0] != 0x4D || m[1] != 0x54 || m[2] != 0x68 || m[3] != 0x64)
        {
            throw new InvalidDataException("no MThd");
        }
        int nTracks = (m[10] << 8) | m[11];
        // Unlike Parse, the first track is located from the header chunk's own length field.
        int p = 8 + ((m[4] << 24) | (m[5] << 16) | (m[6] << 8) | m[7]);   // past MThd
        int changed = 0;
        // Bank Select state per channel, starting at 0 and kept across tracks.
        int[] msb = new int[16], lsb = new int[16];
        for (int t = 0; t < nTracks && p + 8 <= m.Length; t++)
        {
            if (m[p] != 0x4D || m[p + 1] != 0x54 || m[p + 2] != 0x72 || m[p + 3] != 0x6B)
            {
                throw new InvalidDataException("no MTrk");
            }
            int len = (m[p + 4] << 24) | (m[p + 5] << 16) | (m[p + 6] << 8) | m[p + 7];
            p += 8;
            int tEnd = Math.Min(m.Length, p + len);
            int run = 0;
            while (p < tEnd)
            {
                byte b;
                // Only skips the delta bytes; ticks are not needed for remapping.
                do { b = m[p++]; }
                while ((b & 0x80) != 0 && p < tEnd);
                if (p >= tEnd)
                {
                    break;
                }
                int s = m[p];
                if (s < 0x80)
                {
                    s = run;                 // running status
                }
                else
                {
                    p++;
                }
                if (s == 0xFF)
                {
                    byte mt = m[p++];
                    int mlen = VarLen(m, ref p);
                    p += mlen;
                    if (mt == 0x2F)
                    {
                        break;
                    }
                    continue;
                }
                if (s == 0xF0 || s == 0xF7)
                {
                    int slen = VarLen(m, ref p);
                    p += slen;
                    continue;
                }
                if (s < 0x80)
                {
                    break;                   // corrupt stream — stop this track
                }
                run = s;
                int ch = s & 0x0F, type = s & 0xF0;
                if (type == 0xB0 && m[p] == 0x00)
                {
                    msb[ch] = m[p + 1];
                }
                else if (type == 0xB0 && m[p] == 0x20)
                {
                    lsb[ch] = m[p + 1];
                }
                else if (type == 0xC0)
                {
                    // The callback sees the bank state reached so far in byte order, track after
                    // track, not in time order across tracks.
                    int? np = map(msb[ch], lsb[ch], m[p]);
                    if (np is int v && v != m[p])
                    {
                        // Only a different result is written, masked to 7 bits, and counted.
                        m[p] = (byte)(v & 0x7F);
                        changed++;
                    }
                }
                p += (type == 0xC0 || type == 0xD0) ? 1 : 2;
            }
            p = tEnd;
        }
        return changed;
    }
    /// <summary>Rescales every tick (measure, end and events) to
    /// <paramref name="ppq"/>; returns this instance when the division
    /// already matches.</summary>
    public Smf ScaledTo(int ppq)
    {
        if (Division == ppq)
        {
            return this;
        }
        // The product is taken as long so large ticks do not overflow before dividing; division
        // truncates, so 96 to 480 turns tick 50 into 250 and 480 to 96 turns tick 7 into 1.
        long scale(int t) => (long)t * ppq / Division;
        return new Smf
        {
            Division = ppq,
            MeasureTicks = (int)scale(MeasureTicks),
            EndTick = (int)scale(EndTick),
            Events = Events.Select(e => e with { Tick = (int)scale(e.Tick) }).ToList()
        };
    }
    private static int VarLen(byte[] m, ref int q)
    {
        int v = 0;
        byte b;
        // Takes 7 bits per byte while the high bit is set: 0x81 0x48 gives 128 + 72 = 200.
        do { b = m[q++]; v = (v << 7) | (b & 0x7F); }
        while ((b & 0x80) != 0);
        return v;
    }
}
