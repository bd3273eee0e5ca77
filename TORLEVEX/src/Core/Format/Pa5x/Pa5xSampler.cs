using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Format.Pa5x;

/// <summary>
/// Resolves notes of user sounds and drum kits in a SOLMEREX folder to PCM samples: melodic
/// sounds through their MULTI layers, kits through their key records. Sounds and samples
/// are loaded once per slot or row and cached.
/// </summary>
public sealed class Pa5xSampler
{
    public const int SoundHead = 313;
    public const int OscSize = 200;
    public const int DrumEntry = 20;
    public const int DrumRecord = 32;

    sealed record Layer(int Multi, int VelLow, int VelHigh);
    sealed record Melodic(IReadOnlyList<Layer> Layers);
    sealed record DrumKey(int Key, int[] Tops, int[] Drums); // velocity thresholds + drum ids, -1 = empty
    sealed record Kit(Dictionary<int, DrumKey> Keys);

    readonly string _root;
    readonly Pa5xKmp _kmp;
    readonly Dictionary<ulong, int> _multi = new();
    readonly Dictionary<ulong, int> _drum = new();
    readonly ConcurrentDictionary<int, Pa5xPcm> _pcm = new();
    readonly ConcurrentDictionary<int, KorfDocument> _pcmFiles = new();
    readonly ConcurrentDictionary<string, KorfDocument> _pcg = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<(string bank, int slot), object> _sounds = new();

    public Pa5xSampler(string solmerexRoot)
    {
        _root = solmerexRoot;
        _kmp = Pa5xKmp.Load(Path.Combine(solmerexRoot, "MULTISMP", "RAM.KMP"));

        // Keys are the 8-byte ids found in sound data. A duplicate id maps to its last row.
        for (int f = 0; f < _kmp.Multis.Count; f++) _multi[Pa5xKmp.MultiId(_kmp.Multis[f])] = f;
        for (int d = 0; d < _kmp.Drums.Count; d++) _drum[Pa5xKmp.DrumId(_kmp.Drums[d])] = d;
    }

    public static bool CanOpen(string root) => File.Exists(Path.Combine(root, "MULTISMP", "RAM.KMP"));

    public Pa5xKmp Kmp => _kmp;

    /// <summary>Sounding layers for a note. Empty when the bank or the program is
    /// unresolvable.</summary>
    public IReadOnlyList<Pa5xNoteSource> Resolve(int msb, int lsb, int program, int key, int velocity)
    {
        var bank = Pa5xSounds.UserBankOf(msb, lsb);
        if (bank is null) return [];
        // Results are cached even when null, so a missing bank file or slot is not looked up
        // again. GetOrAdd may run LoadSound more than once under contention.
        var s = _sounds.GetOrAdd((bank, program), LoadSound);
        return s switch
        {
            Melodic m => ResolveMelodic(m, key, velocity),
            Kit k => ResolveDrum(k, key, velocity),
            _ => [],
        };
    }

    /// <summary>True when the slot has PCM addressable: a melodic entry with layers or a
    /// kit entry with mapped keys.</summary>
    public bool HasSound(int msb, int lsb, int program)
    {
        var bank = Pa5xSounds.UserBankOf(msb, lsb);
        return bank is not null && _sounds.GetOrAdd((bank, program), LoadSound) is Melodic { Layers.Count: > 0 }
            or Kit { Keys.Count: > 0 };
    }

    object? LoadSound((string bank, int program) k)
    {
        var doc = _pcg.GetOrAdd(k.bank, b =>
        {
            var f = Path.Combine(_root, "SOUND", b + ".PCG");
            try { return File.Exists(f) ? KorfDocument.Load(f) : null; }
            catch (InvalidDataException) { return null; }
        });
        var item = doc?.Items.FirstOrDefault(i => i.Slot == k.program);
        if (item is null) return null;
        byte[] d;
        try { d = item.Decode(); }
        catch (InvalidDataException) { return null; }
        // The USERDK bank prefix alone decides kit versus melodic parsing.
        return k.bank.StartsWith("USERDK", StringComparison.OrdinalIgnoreCase)
            ? ParseKit(d)
            : ParseMelodic(d);
    }

    Melodic ParseMelodic(byte[] d)
    {
        var layers = new List<Layer>();
        // Starting far below zero keeps the first match from counting as a repeat.
        int lastAt = -1000;
        for (int i = 0; i + 8 <= d.Length; i++)
        {
            if (!_multi.TryGetValue(BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(i)), out var n)) continue;
            // A match within 24 bytes of the previous accepted one is the same entry seen again. i
            // += 7 together with the loop's i++ skips the whole 8-byte id.
            if (i - lastAt < 24) { i += 7; continue; } // same entry seen again
            lastAt = i;

            // The layer's own velocity window, searched at +30..+40 as the pattern
            // u8 lo | u8 hi | 0 | any | 0x80.
            int lo = 1, hi = 127;
            // j + 4 < d.Length keeps the d[j + 4] probe in range. Without a match the layer keeps
            // the full 1..127 window.
            for (int j = i + 30; j + 4 < d.Length && j <= i + 40; j++)
            {
                byte a = d[j];
                if (a is >= 1 and <= 127 && d[j + 1] >= a && d[j + 1] <= 127 && d[j + 2] == 0 && d[j + 4] == 0x80)
                { lo = a; hi = d[j + 1]; break; }
            }
            layers.Add(new Layer(n, lo, hi));
            i += 7;
        }
        return new Melodic(layers);
    }

    Kit ParseKit(byte[] d)
    {
        var keys = new Dictionary<int, DrumKey>();
        // 128 x 20-byte key records from the constant f+0..f+2 = 00 00 7F.
        int recs = -1;
        for (int i = 0; i + 40 + 3 < d.Length; i++)
            if (d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 0x7F && d[i + 20] == 0 && d[i + 21] == 1 && d[i + 22] == 0x7F)
            { recs = i; break; }
        if (recs < 0) return new Kit(keys);
        // Dictionary section: 32-byte records until the last 8 bytes before EOF. It is
        // variable-length (one record per zone), so it is located backwards from EOF
        // rather than assumed at a fixed offset.
        int total = 0;
        for (int k = 0; k < 128 && recs + k * 20 + 4 < d.Length; k++)
            total += Math.Clamp((int)d[recs + k * 20 + 4], 0, 8);
        // The dictionary is counted back from EOF by the clamped zone total. For example, 128 keys
        // with one zone each give total 128, so dict = Length - 8 - 4096.
        int dict = d.Length - 8 - total * 32;
        // A dictionary start that falls before the last key record means the counts don't fit the
        // data, and the kit is left empty.
        if (dict < recs + 127 * 20) return new Kit(keys);

        for (int k = 0; k < 128; k++)
        {
            int o = recs + k * 20;
            if (o + 20 > d.Length) break;
            int mapKey = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(o));
            int nz = Math.Clamp((int)d[o + 4], 0, 8);
            var tops = new int[nz];
            var drums = new int[nz];
            for (int z = 0; z < nz; z++)
            {
                tops[z] = d[o + 12 + z];
                drums[z] = -1;
                // dict advances for every zone, even one that matches no drum, so zone z of key k
                // always reads its own record in key-then-zone order.
                if (dict + 32 <= d.Length && _drum.TryGetValue(BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(dict)), out var di))
                    drums[z] = di;
                dict += 32;
            }
            // Sparse 128-slot index keyed by MIDI note.
            if (mapKey is >= 0 and < 128 && drums.Any(x => x >= 0))
                keys[mapKey] = new DrumKey(mapKey, tops, drums);
        }
        return new Kit(keys);
    }

    IReadOnlyList<Pa5xNoteSource> ResolveMelodic(Melodic m, int key, int velocity)
    {
        var r = new List<Pa5xNoteSource>();
        // Every layer whose window holds the velocity sounds; with none, the nearest one.
        var sel = m.Layers.Where(l => velocity >= l.VelLow && velocity <= l.VelHigh).ToList();
        if (sel.Count == 0 && m.Layers.Count > 0)
            sel.Add(m.Layers.MinBy(l => Math.Min(Math.Abs(velocity - l.VelLow), Math.Abs(velocity - l.VelHigh)))!);
        // Several matching layers get 1/sqrt(n) each, so four layers play at 0.5.
        double g = sel.Count > 1 ? 1.0 / Math.Sqrt(sel.Count) : 1.0;

        foreach (var l in sel)
        {
            var mb = _kmp.Multis[l.Multi];
            int zoneCount = mb[Pa5xKmp.MultiCountAt];
            if (zoneCount == 0) continue;

            // mb[36 + key] is a per-key zone index. Clamping key to 0..127 and the index to the
            // zone count keeps both lookups inside the multi.
            int sample = Pa5xKmp.I32(mb, Pa5xKmp.MultiFirstZoneAt) + Math.Clamp(mb[36 + Math.Clamp(key, 0, 127)], 0, zoneCount - 1);
            var z = _kmp.Zones[sample];
            uint s = Pa5xKmp.U32(z, 0);
            // 0xFFFFFFFF marks a zone with no sample. Rows outside the sample table are skipped
            // the same way.
            if (s == 0xFFFFFFFF || s >= (uint)_kmp.Samples.Count) continue;
            var pcm = Sample((int)s);
            if (pcm is null) continue;

            // Zone root: a MIDI-readable key, else the sample's own root.
            int root = z[11] is > 0 and < 128 ? z[11] : pcm.RootKey;
            // The pitch offset is in semitones from the zone root.
            r.Add(new Pa5xNoteSource(pcm, key - root, g, false));
        }
        return r;
    }

    IReadOnlyList<Pa5xNoteSource> ResolveDrum(Kit kit, int key, int velocity)
    {
        if (!kit.Keys.TryGetValue(key, out var k)) return [];
        int level = 0;
        while (level < k.Tops.Length - 1 && velocity > k.Tops[level]) level++;
        // An empty zone falls back to the key's first mapped drum.
        int di = k.Drums[level] >= 0 ? k.Drums[level] : k.Drums.First(x => x >= 0);
        var samples = _kmp.SamplesOfDrum(di).ToList();
        if (samples.Count == 0) return [];
        var pcm = Sample(samples[0]);
        if (pcm is null) return [];
        // A second sample of the same length becomes the right channel.
        if (samples.Count >= 2 && pcm.Right is null)
        {
            var r = Sample(samples[1]);
            // with yields a new record, so the cached mono sample is left as it is.
            if (r is not null && r.Left.Length == pcm.Left.Length) pcm = pcm with { Right = r.Left };
        }
        return
        [
            new Pa5xNoteSource(pcm, 0, 1.0, true),
        ];
    }

    /// <summary>
    /// 129 entries, because |(sbyte)-128| is 128. Step[16] = 1 and Step[128] = 255, so 128 * Step
    /// tops out at 32640.
    /// </summary>
    static readonly double[] Step = Enumerable.Range(0, 129).Select(i => Math.Pow(2.0, i / 16.0) - 1.0).ToArray();

    /// <summary>Decoded sample of a KMP sample row, or null when its PCM is missing,
    /// encrypted or unreadable. Cached per row.</summary>
    public Pa5xPcm? Sample(int row) => _pcm.GetOrAdd(row, LoadSample);

    Pa5xPcm? LoadSample(int row)
    {
        var m = _kmp.Samples[row];
        int file = m[Pa5xKmp.SampleBankAt], slot = m[Pa5xKmp.SampleSlotAt];
        var doc = _pcmFiles.GetOrAdd(file, LoadPcmFile);
        var item = doc?.Items.FirstOrDefault(i => i.Slot == slot);
        if (item is null || KorgPcmDecoder.IsEncrypted(item)) return null;
        try
        {
            // Recurrence coefficients, signed Q1.14 at +59 and +61.
            double c1 = (short)BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(59)) / 16384.0;
            double c2 = (short)BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(61)) / 16384.0;
            return Decode(item.Decode(), c1, c2, m[121]);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    KorfDocument? LoadPcmFile(int b)
    {
        // Bank numbers are zero-based, so bank 0 reads RAM01.PCM.
        var f = Path.Combine(_root, "PCM", $"RAM{b + 1:D2}.PCM");
        try { return File.Exists(f) ? KorfDocument.Load(f) : null; }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>Decode a PCM record with the shared Korg decoder.</summary>
    public static Pa5xPcm Decode(byte[] d, double c1, double c2, int rootKey) => KorgPcmDecoder.Decode(d, c1, c2, rootKey);

    internal static Pa5xPcm DecodeSolmerexOnly(byte[] d, double c1, double c2, int rootKey)
    {
        // 0x52 bytes of header precede the body, and all header fields read lie within it.
        if (d.Length < 0x52) throw new InvalidDataException("PCM record too short");
        int fmt = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(0x10));
        int rate = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(0x12));
        int framesU = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(0x16));
        int loop = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(0x3A));
        int rlen = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(0x3E));
        // High byte 02 = two interleaved channels, else one.
        int stride = fmt >> 8 == 0x02 ? 2 : 1;
        int sub = fmt & 0xFF;
        if (rate is < 4000 or > 192000) throw new InvalidDataException($"PCM rate {rate}");
        var body = d.AsSpan(0x52);
        short[] left, right = [];
        if (sub == 0x80)
        {
            // Signed 8-bit steps on an exponential scale, fed through a two-pole recurrence per channel.
            framesU = Math.Min(framesU, body.Length / stride);
            left = new short[framesU];
            if (stride == 2) right = new short[framesU];
            for (int ch = 0; ch < stride; ch++)
            {
                var dst = ch == 0 ? left : right;
                double y1 = 0, y2 = 0;
                for (int n = 0; n < framesU; n++)
                {
                    int t = (sbyte)body[n * stride + ch];
                    double y = c1 * y1 + c2 * y2 + 128.0 * Math.Sign(t) * Step[Math.Abs(t)];
                    y2 = y1;
                    y1 = y;
                    dst[n] = (short)Math.Clamp(Math.Round(y), -32768.0, 32767.0);
                }
            }
        }
        else if (sub == 0x10)
        {
            // 16-bit little-endian, channels interleaved.
            framesU = Math.Min(framesU, body.Length / (2 * stride));
            left = new short[framesU];
            if (stride == 2) right = new short[framesU];
            for (int n = 0; n < framesU; n++)
            {
                left[n] = BinaryPrimitives.ReadInt16LittleEndian(body.Slice(2 * stride * n));
                if (stride == 2) right[n] = BinaryPrimitives.ReadInt16LittleEndian(body.Slice(2 * stride * n + 2));
            }
        }
        else throw new InvalidDataException($"PCM format {fmt:X4}");
        return new Pa5xPcm(left, stride == 2 ? right : null, rate,
            loop, Math.Min(rlen, framesU - 1),
            rootKey is > 0 and < 128 ? rootKey : 60);
    }
}
