using System.Buffers.Binary;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// Removes the unused sample entries from a Pa700 SETLIST and repairs the SOUND files.
/// </summary>
/// <remarks>
/// A multisample maps key ranges onto sample entries. Entries that no zone refers to are removed. The
/// remaining entries stay bit-exact and nothing is decoded.
/// </remarks>
public static class SampleCompress
{
    /// <summary>
    /// Record length the Pa700 sample table was compressed and verified against. Other layouts stay unsupported.
    /// </summary>
    private const int RowLength = 111;
    /// <summary>Offset of the first primary sample row inside its playable block.</summary>
    private const int RowStart = 44;
    /// <summary>Offset of the PCM data address inside one primary sample row.</summary>
    private const int RowAddress = 68;
    /// <summary>Size of the PCM file header in bytes.</summary>
    private const int PcmHeader = 66;
    /// <summary>Sample type the whole table compression was written and verified against.</summary>
    /// <param name="subType1">First sub type byte of the block.</param>
    /// <param name="subType2">Second sub type byte of the block.</param>
    public static bool IsVerifiedLayout(byte subType1, byte subType2)
        => subType1 == 5 && subType2 == 0;
    /// <summary>
    /// Measures a SET's samples without changing anything: the primary sample rows of MULTISMP\RAM.KMP, the
    /// rows that no zone and no drum sample refers to, the compressed ones, and the SET's PCM total, which is
    /// filled even when the table cannot be read.
    /// </summary>
    /// <remarks>
    /// A row's audio is its PCM block (bank file, slot). A table in an unverified layout, or rows that share
    /// one block, still give figures, with the reason in <see cref="SampleCompressPlan.Refused"/>.
    /// </remarks>
    public static SampleCompressPlan Analyze(string root)
    {
        long pcmBytes = Directory.Exists(root) ? new SetEditSession(root).PcmBytesBefore() : 0;
        string kmp = Path.Combine(root, KmpRel);
        if (!File.Exists(kmp))
            return Refuse(root, Loc.T("SET'te RAM.KMP yok")) with { PcmBytes = pcmBytes };
        Layout layout;
        string why;
        try { layout = ReadLayout(KorfDocument.Load(kmp), out why); }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException
                                      or ArgumentException or IndexOutOfRangeException)
        {
            (layout, why) = (null, e.Message);
        }
        if (layout is null)
            return Refuse(root, Loc.T("RAM.KMP okunamadı: ") + why) with { PcmBytes = pcmBytes };

        KmpMultisampleTable table = layout.Table;
        var used = new HashSet<int>(table.Zones.Where(z => z.HasSample).Select(z => z.SampleIndex));
        foreach (KmpDrumSample d in table.DrumSamples)
        {
            used.Add(d.PrimaryIndex);
            used.Add(d.RightPrimaryIndex);
        }
        var banks = new Dictionary<string, KorfDocument>(StringComparer.OrdinalIgnoreCase);
        var owners = new Dictionary<(string File, byte Slot), int>();
        var unused = new List<KmpPrimarySample>();
        var counted = new HashSet<(string, byte)>();
        long unusedBytes = 0, compressedBytes = 0;
        int compressed = 0;
        foreach (KmpPrimarySample p in table.PrimarySamples)
        {
            KorfItem item = p.HasPcm ? PcmBlock(root, p, banks) : null;
            bool isUnused = !used.Contains(p.Index);
            if (isUnused)
                unused.Add(p);
            if (item is null)
                continue;
            var key = (p.PcmFileName, p.PcmSlot);
            owners[key] = owners.GetValueOrDefault(key) + 1;
            long bytes = item.Payload.Length;
            // A block several rows share is counted once.
            if (isUnused && counted.Add(key))
                unusedBytes += bytes;
            if (!KorgPcmDecoder.IsEncrypted(item) && IsCompressedPcm(item))
            {
                compressed++;
                compressedBytes += bytes;
            }
        }
        bool shared = owners.Values.Any(n => n > 1);
        return new SampleCompressPlan
        {
            Root = root,
            Refused = !layout.Verified || layout.PrimaryStride != RowLength ? UnverifiedLayoutReason(layout)
                : shared ? SharedAudioReason : null,
            Samples = table.PrimarySamples.Count,
            CompressedSamples = compressed,
            CompressedBytes = compressedBytes,
            PcmBytes = pcmBytes,
            Unused = unused,
            UnusedBytes = unusedBytes,
            UnusedIsUpperBound = shared,
            UnverifiedLayout = !layout.Verified || layout.PrimaryStride != RowLength,
        };
    }

    /// <summary>The PCM block a primary sample row plays, or null when its bank file or slot is absent.</summary>
    private static KorfItem PcmBlock(string root, KmpPrimarySample p, Dictionary<string, KorfDocument> banks)
    {
        if (!banks.TryGetValue(p.PcmFileName, out KorfDocument bank))
        {
            string file = Path.Combine(root, "PCM", p.PcmFileName);
            try { bank = File.Exists(file) ? KorfDocument.Load(file) : null; }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException
                                          or ArgumentException or IndexOutOfRangeException)
            { bank = null; }
            banks[p.PcmFileName] = bank;
        }
        return bank?.Items.FirstOrDefault(i => i.Slot == p.PcmSlot);
    }

    private static bool IsCompressedPcm(KorfItem item)
    {
        try { return KorgPcmDecoder.IsCompressed(item.Decode()); }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// Reads the single multisample table of a KMP and checks that its layout matches its size.
    /// </summary>
    /// <remarks>
    /// The four strides come from <see cref="KmpMultisampleTable.GetStrides"/>. The header counts and the
    /// total size must match those strides, <see cref="KmpMultisampleTable.IsConsistent"/> must hold and the
    /// parsed counts must equal the header counts. A table that is locked refuses the whole SET, because it
    /// cannot be parsed.
    /// </remarks>
    internal static Layout ReadLayout(KorfDocument doc, out string why)
    {
        why = null;
        // Only a KMP holding exactly one block is handled, and an empty one is refused too.
        if (doc.Items.Count != 1)
        {
            why = $"{doc.Items.Count} blocks instead of 1";
            return null;
        }
        KorfItem item = doc.Items[0];
        // A locked table cannot be parsed, so the SET is refused.
        if (KorgPcmDecoder.IsEncrypted(item))
        {
            why = "the table is locked";
            return null;
        }
        byte[] data = item.Decode();
        // The header is 10 bytes, so this check keeps every U16 read below in range.
        if (data.Length < 10)
        {
            why = "too short";
            return null;
        }
        // The sub types are the second and third bytes of BlockType from the low end. For example,
        // 0x00050000 gives 5/0, the verified pair.
        byte s1 = (byte)(item.BlockType >> 16), s2 = (byte)(item.BlockType >> 8);
        var (pStride, keyStride, zStride, mStride) = KmpMultisampleTable.GetStrides(s1, s2);
        // Bytes 2, 4, 6 and 8 hold the four big-endian record counts. The record regions follow
        // the 10-byte header in this order.
        int samples = U16(data, 2), keys = U16(data, 4), zones = U16(data, 6), structs = U16(data, 8);
        int off1 = 10;
        // For example, 2 primary samples with a 111-byte stride put the keyboard region at 10 + 2
        // * 111 = 232.
        int off2 = off1 + samples * pStride;
        int off3 = off2 + keys * keyStride;
        int end = off3 + zones * zStride;
        // The size must match exactly, so any trailing or missing byte refuses the table.
        if (end + structs * mStride != data.Length)
        {
            why = $"layout {s1}/{s2} does not match its size";
            return null;
        }
        // Minimum record sizes of a primary sample, a keyboard sample and a zone, and the exact multisample
        // record size; smaller strides leave no place for the sample records.
        if (pStride < 59 || keyStride < 4
            || zStride < 2 || mStride != 166)
        {
            why = $"layout {s1}/{s2} has no sample places";
            return null;
        }
        var table = KmpMultisampleTable.Read(data, s1, s2);
        if (!table.IsConsistent)
        {
            why = string.Join("; ", table.Issues);
            return null;
        }
        // Read can pass IsConsistent yet return fewer records than the header declares, so the
        // counts are compared as well.
        if (table.PrimarySamples.Count != samples || table.DrumSamples.Count != keys || table.Zones.Count != zones
            || table.Multisamples.Count != structs)
        {
            why = "counts do not match";
            return null;
        }
        // The end of the zone region becomes Off4.
        return new Layout(data, table, pStride, keyStride, zStride, mStride, off1, off2, off3, end, item, s1, s2);
    }

    /// <summary>
    /// This reads four big-endian bytes at offset 68, so Raw must hold at least 72 bytes or the
    /// read throws.
    /// </summary>
    private static uint Address(KmpPrimarySample p)
        => BinaryPrimitives.ReadUInt32BigEndian(p.Raw.AsSpan(RowAddress));
    private static int U16(byte[] b, int at)
        => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at));
    /// <summary>
    /// Only 8-byte ids are recorded, and ids of all zero bits or all one bits never are. TryAdd
    /// keeps the first entry, so a repeated id leaves its flag as it was.
    /// </summary>
    private static void AddId(Dictionary<ulong, bool> ids, byte[] id)
    {
        if (id.Length != 8)
            return;
        ulong k = BinaryPrimitives.ReadUInt64BigEndian(id);
        if (k != 0 && k != ulong.MaxValue)
            ids.TryAdd(k, false);
    }

    public static string UnverifiedLayoutReason(int rowLength)
        => Loc.T("Bu SET'in sample tablosu düzeni ({0} baytlık satırlar) doğrulanmadı: yalnızca Pa700 dönemi düzeni (111 baytlık satırlar) doğrulandı. Kullanılmayan sample'lar yalnızca gösterilir, hiçbir şey kaldırılmaz.",
            rowLength);
    public static string UnverifiedLayoutReason(byte subType1, byte subType2)
        => Loc.T("Bu SET'in sample tablosu türü ({0}/{1}) doğrulanmadı: yalnızca Pa700 dönemi türü (5/0) doğrulandı. Kullanılmayan sample'lar yalnızca gösterilir, hiçbir şey kaldırılmaz.",
            subType1, subType2);
    /// <summary>
    /// The primary stride is the row length. A row length other than 111 is reported first, and
    /// the sub type pair is reported only when the row length matches.
    /// </summary>
    private static string UnverifiedLayoutReason(Layout layout)
        => layout.PrimaryStride != RowLength ? UnverifiedLayoutReason(layout.PrimaryStride) : UnverifiedLayoutReason(layout.Sub1, layout.Sub2);
    /// <summary>Shown when rows of a SET share their audio data with other samples.</summary>
    public static string SharedAudioReason
        => Loc.T("Bu SET'te bazı satırlar ses verisini başka sample'larla paylaşıyor; bu paylaşım yalnızca Pa700 dönemi SET'lerinde doğrulandı.");
    /// <summary>
    /// Counts that are not passed are reported as zero.
    /// </summary>
    private static SampleCompressPlan Refuse(string root, string why, int samples = 0, int compressed = 0,
        long compressedBytes = 0)
        => new()
        {
            Root = root, Refused = why, Samples = samples, CompressedSamples = compressed,
            CompressedBytes = compressedBytes
        };
    /// <summary>Relative path of the one KMP the verified table compression is pinned to.</summary>
    public static readonly string KmpRel = Path.Combine("MULTISMP", "RAM.KMP");
    /// <summary>The parsed layout plus the region offsets inside <c>Decoded</c> (absolute offsets, so a
    /// repacked copy is rebuilt with the same strides).</summary>
    internal sealed record Layout(byte[] Decoded, KmpMultisampleTable Table, int PrimaryStride, int KeyStride,
        int ZoneStride, int MultisampleStride, int Off1, int Off2, int Off3, int Off4, KorfItem Item, byte Sub1, byte Sub2)
    {
        /// <summary>
        /// This depends only on the sub type pair, not on the row length.
        /// </summary>
        public bool Verified => IsVerifiedLayout(Sub1, Sub2);
    }
}
/// <summary>Where and under which mode to write the result.</summary>
public sealed record OutputOptions(
    OutputMode Mode,
    string? OutputParent = null,
    string? OutputName = null,
    bool CopyUnchangedFiles = true,
    string? UndoFolder = null,
    long? MaxPcmBytes = null,
    // Neither destination may go under this much free space (64 MiB).
    long ReserveBytes = OutputOptions.DefaultReserveBytes)
{
    /// <summary>
    /// 64 * 1024 * 1024 = 67,108,864 bytes.
    /// </summary>
    public const long DefaultReserveBytes = 64L * 1024 * 1024;
}

/// <summary>What the command got done, or why it did not.</summary>
public sealed class SetEditResult
{
    public bool Success { get; init; }
    public string OutputRoot { get; init; } = "";
    public string ReportPath { get; init; } = "";
    public IReadOnlyList<string> ChangedFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Log { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Issues { get; init; } = Array.Empty<string>();
}
