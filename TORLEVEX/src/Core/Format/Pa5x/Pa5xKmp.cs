/*
 * Parses a sample bank stored as a single KORF item and writes it back. Parse decodes that item,
 * checks the header bytes, reads four big-endian counts and requires them to account for the block
 * exactly. It then cuts the block into fixed-size rows for the sample, drum, zone and multisample
 * tables, runs Check, and throws if Check reports anything. Rows stay raw byte arrays, so callers
 * can edit the lists. SavePlain rebuilds the block from the current list sizes, and Save puts that
 * block back into the document.
 */
using System.Buffers.Binary;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Format.Pa5x;

/// <summary>
/// The RAM.KMP sample bank: a KORF document with one block holding a header,
/// then the sample, drum-kit, zone and multisample tables.
/// </summary>
public sealed class Pa5xKmp
{
    /// <summary>
    /// Row sizes in bytes. For example, counts 2 samples, 0 drums, 3 zones and 1 multisample need
    /// 18 + 244 + 0 + 48 + 176 = 486 bytes.
    /// </summary>
    public const int HeaderSize = 18, SampleSize = 122, DrumSize = 126, ZoneSize = 16, MultiSize = 176;
    /// <summary>
    /// Within a sample row, the name takes 32 bytes ending at 106 and the 8-byte ID takes 107..114.
    /// </summary>
    public const int SampleNameAt = 75, SampleIdAt = 107, SampleBankAt = 115, SampleSlotAt = 116;
    public const int DrumRefsAt = 32, DrumIdAt = 118;
    /// <summary>
    /// The multisample count is a single byte at 166, and the 8-byte ID at 168 runs to the end of
    /// the 176-byte row.
    /// </summary>
    public const int MultiFirstZoneAt = 32, MultiCountAt = 166, MultiIdAt = 168;

    public byte[] Header { get; }
    public List<byte[]> Samples { get; }
    public List<byte[]> Drums { get; }
    public List<byte[]> Zones { get; }
    public List<byte[]> Multis { get; }
    public KorfDocument Document { get; }

    Pa5xKmp(KorfDocument doc, byte[] header, List<byte[]> s, List<byte[]> d,
            List<byte[]> z, List<byte[]> m)
    {
        Document = doc;
        Header = header;
        Samples = s;
        Drums = d;
        Zones = z;
        Multis = m;
    }

    public static Pa5xKmp Load(string path) => Parse(File.ReadAllBytes(path));

    public static Pa5xKmp Parse(byte[] file)
    {
        KorfDocument doc = KorfDocument.Parse(file);
        if (doc.Items.Count != 1)
            throw new InvalidDataException(
                $"RAM.KMP: expected one block, found {doc.Items.Count}");
        byte[] b = doc.Items[0].Decode();
        if (b.Length < HeaderSize || b[0] != 1 || b[1] != 3)
            throw new InvalidDataException("RAM.KMP: unknown header");

        // The counts are signed big-endian values at header offsets 2, 6, 10 and 14, the same
        // offsets SavePlain writes.
        int ns = I32(b, 2), nd = I32(b, 6), nz = I32(b, 10), nm = I32(b, 14);

        // Untrusted counts: reject negative ones and any larger than the block
        // before multiplying.
        foreach ((int n, int sz) in new[]
        {
            (ns, SampleSize), (nd, DrumSize), (nz, ZoneSize), (nm, MultiSize),
        })
            if (n < 0 || n > b.Length / sz)
                throw new InvalidDataException($"RAM.KMP: impossible count {n}");

        // Long arithmetic keeps the sum from overflowing. Exact equality rejects both short blocks
        // and trailing bytes.
        long need = HeaderSize + (long)ns * SampleSize + (long)nd * DrumSize
                  + (long)nz * ZoneSize + (long)nm * MultiSize;
        if (need != b.Length)
            throw new InvalidDataException(
                $"RAM.KMP: counts give {need} bytes, block has {b.Length}");

        // o is a shared cursor. C# evaluates the arguments left to right, so Slice reads samples,
        // drums, zones and multis in the same order SavePlain writes them.
        int o = HeaderSize;
        var kmp = new Pa5xKmp(doc, b[..HeaderSize],
            Slice(ns, SampleSize, b, ref o), Slice(nd, DrumSize, b, ref o),
            Slice(nz, ZoneSize, b, ref o), Slice(nm, MultiSize, b, ref o));
        // Only the first five problems go into the exception message.
        var errors = kmp.Check();
        if (errors.Count > 0)
            throw new InvalidDataException("RAM.KMP: " + string.Join("; ",
                errors.Take(5)));
        return kmp;
    }

    public byte[] SavePlain()
    {
        // Works on a clone so Header is left unchanged; bytes 0..1 are carried over as they are.
        byte[] h = (byte[])Header.Clone();
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(2), Samples.Count);
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(6), Drums.Count);
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(10), Zones.Count);
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(14), Multis.Count);
        using var ms = new MemoryStream();
        ms.Write(h);
        foreach (var t in Samples) ms.Write(t);
        foreach (var t in Drums) ms.Write(t);
        foreach (var t in Zones) ms.Write(t);
        foreach (var t in Multis) ms.Write(t);
        return ms.ToArray();
    }

    public byte[] Save()
    {
        // Starts from a document parsed from Document's own saved bytes and replaces only item 0
        // with the SavePlain output.
        var doc = KorfDocument.Parse(Document.Save());
        doc.Items[0] = doc.Items[0].WithContent(SavePlain());
        return doc.Save();
    }

    /// <summary>
    /// Structural sanity. A multisample is a contiguous RANGE of zones
    /// (first..first+count); the ranges follow one another and end at the
    /// last zone, and every zone and drum reference points at a sample.
    /// </summary>
    public List<string> Check()
    {
        var errors = new List<string>();
        // expect is where the next multisample must begin. For ranges (0,3) then (3,2) it ends at
        // 5, which must equal Zones.Count.
        int expect = 0;
        for (int m = 0; m < Multis.Count; m++)
        {
            int first = I32(Multis[m], MultiFirstZoneAt),
                count = Multis[m][MultiCountAt];
            if (first != expect)
                errors.Add($"multisample {m}: first zone {first}, expected {expect}");
            expect = first + count;
        }
        if (expect != Zones.Count)
            errors.Add($"multisample zones end at {expect}, file has {Zones.Count}");
        foreach (var z in Zones)
        {
            // uint.MaxValue marks an empty reference. The break stops at the first bad zone, so
            // zones add at most one error.
            uint s = U32(z, 0);
            if (s != uint.MaxValue && s >= Samples.Count)
            { errors.Add($"zone → sample {s} out of range"); break; }
        }
        foreach (var d in Drums)
            for (int q = 0; q < 4; q++)
            {
                // This break leaves only the inner loop, so each drum can add one error.
                uint s = U32(d, DrumRefsAt + 4 * q);
                if (s != uint.MaxValue && s >= Samples.Count)
                { errors.Add($"drum sample → sample {s} out of range"); break; }
            }
        if (Samples.Select(SampleId).Distinct().Count() != Samples.Count)
            errors.Add("duplicate sample IDs");
        return errors;
    }

    /// <summary>
    /// Pa5xSoundSamples matches these 8-byte IDs against raw sound data.
    /// </summary>
    public static ulong SampleId(byte[] row) =>
        BinaryPrimitives.ReadUInt64BigEndian(row.AsSpan(SampleIdAt));

    public static ulong DrumId(byte[] row) =>
        BinaryPrimitives.ReadUInt64BigEndian(row.AsSpan(DrumIdAt));

    public static ulong MultiId(byte[] row) =>
        BinaryPrimitives.ReadUInt64BigEndian(row.AsSpan(MultiIdAt));

    /// <summary>Display name off a row: the first 24 bytes, NUL-padded.</summary>
    public static string NameOf(byte[] row) =>
        System.Text.Encoding.Latin1.GetString(row, 0, 24).TrimEnd('\0');

    /// <summary>
    /// Unlike NameOf, this cuts at the first NUL, not only the trailing ones.
    /// </summary>
    public static string SampleNameOf(byte[] row)
    {
        string name = System.Text.Encoding.Latin1.GetString(row, SampleNameAt, 32);
        int n = name.IndexOf('\0');
        return n >= 0 ? name[..n] : name;
    }

    /// <summary>Zones of one multisample, as contiguous indexes.</summary>
    public IEnumerable<int> ZonesOf(int multi) =>
        Enumerable.Range(I32(Multis[multi], MultiFirstZoneAt), Multis[multi][MultiCountAt]);

    /// <summary>
    /// Follows each zone of the multisample to its sample and skips zones that hold the empty
    /// marker.
    /// </summary>
    public IEnumerable<int> SamplesOfMulti(int multi) =>
        ZonesOf(multi).Select(z => U32(Zones[z], 0)).Where(s => s != uint.MaxValue).Select(s => (int)s);

    /// <summary>
    /// A drum row holds four 4-byte sample references starting at offset 32.
    /// </summary>
    public IEnumerable<int> SamplesOfDrum(int drum) =>
        Enumerable.Range(0, 4).Select(q => U32(Drums[drum], DrumRefsAt + 4 * q))
            .Where(s => s != uint.MaxValue).Select(s => (int)s);

    /// <summary>
    /// Both readers are big-endian and throw if fewer than four bytes remain after o.
    /// </summary>
    internal static int I32(byte[] d, int o) => BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(o));

    internal static uint U32(byte[] d, int o) => BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(o));

    /// <summary>
    /// Each range slice copies one row into its own array and moves o past it.
    /// </summary>
    static List<byte[]> Slice(int n, int sz, byte[] b, ref int o)
    {
        var l = new List<byte[]>(n);
        for (int i = 0; i < n; i++, o += sz)
            l.Add(b[o..(o + sz)]);
        return l;
    }
}
