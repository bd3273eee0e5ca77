using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TORLEVEX.Core.Format.Codec;
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// Decoded KORF KMP Multisample table.
///
/// Plaintext layout (big-endian):
///   +0  u16 H0   legacy count — not used for decoding
///   +2  u16 H1   primary PCM record count
///   +4  u16 H2   drum PCM record count
///   +6  u16 H3   Zone count
///   +8  u16 H4   Multisample Record count
///   +10 …  H1 primary PCM records, H2 drum PCM records, H3 Zone records,
///        H4 Multisample Records, with strides from the GetStrides page
///        (or the first page whose strides fill the block exactly).
/// When no page fits, Multisample Records are found by scanning for their
/// 128-B key maps.
/// </summary>
public sealed class KmpMultisampleTable
{
    private KmpMultisampleTable(
        int headerH0, int headerH1, int headerH2, int headerZones, int headerMultisamples,
        IReadOnlyList<KmpPrimarySample> primarySamples,
        IReadOnlyList<KmpDrumSample> drumSamples,
        IReadOnlyList<KmpZone> zones,
        IReadOnlyList<KmpMultisample> multisamples,
        IReadOnlyList<string> issues)
    {
        HeaderH0 = headerH0;
        HeaderH1 = headerH1;
        HeaderH2 = headerH2;
        HeaderZones = headerZones;
        HeaderMultisamples = headerMultisamples;
        PrimarySamples = primarySamples;
        DrumSamples = drumSamples;
        Zones = zones;
        Multisamples = multisamples;
        Issues = issues;
    }

    public int HeaderH0 { get; }

    public int HeaderH1 { get; }

    public int HeaderH2 { get; }

    public int HeaderZones { get; }

    public int HeaderMultisamples { get; }

    public IReadOnlyList<KmpPrimarySample> PrimarySamples { get; }

    public IReadOnlyList<KmpDrumSample> DrumSamples { get; }

    public IReadOnlyList<KmpZone> Zones { get; }

    public IReadOnlyList<KmpMultisample> Multisamples { get; }

    public IReadOnlyList<string> Issues { get; }

    /// <summary>True when the record counts agree with the header.</summary>
    public bool IsConsistent => Issues.Count == 0;

    /// <summary>First stride page selector used to decode the table.</summary>
    public byte SubType1 { get; private init; } = 1;

    /// <summary>Second stride page selector used to decode the table.</summary>
    public byte SubType2 { get; private init; }

    /// <summary>Find multisample by its 8-byte id.</summary>
    public KmpMultisample? FindById(ReadOnlySpan<byte> id)
    {
        // The first multisample with a matching id wins. Ids are not checked for uniqueness.
        foreach (KmpMultisample m in Multisamples)
            if (id.SequenceEqual(m.MultisampleId)) return m;
        return null;
    }

    /// <summary>Find primary sample by index.</summary>
    public KmpPrimarySample? FindPrimarySample(int index)
        => index < 0 || index >= PrimarySamples.Count ? null : PrimarySamples[index];

    /// <summary>Find drum sample by index.</summary>
    public KmpDrumSample? FindDrumSample(int index)
        => index < 0 || index >= DrumSamples.Count ? null : DrumSamples[index];

    public KmpDrumSample? FindDrumSampleById(ReadOnlySpan<byte> id)
    {
        foreach (KmpDrumSample d in DrumSamples)
            if (id.SequenceEqual(d.SampleId)) return d;
        return null;
    }

    /// <summary>
    /// Byte offset of a drum PCM record's name within a `stride`-B record:
    /// 8 for 40-B records, 12 for 48-B records, otherwise stride-24.
    /// </summary>
    public static int DrumNameOffset(int drumStride) => drumStride switch
    {
        40 => 8,
        48 => 12,
        _ => drumStride - 24,
    };

    /// <summary>Record strides for the subType1/subType2 page.</summary>
    public static (int PrimarySample, int DrumSample, int Zone, int Multisample) GetStrides(
        byte subType1, byte subType2) => (subType1, subType2) switch
    {
        (0, 0) => (28, 20, 8, 148),
        (0, > 0) => (59, 30, 8, 156),
        (1, _) => (94, 40, 20, 166),
        (2, _) => (95, 40, 20, 166),
        (3, _) => (99, 48, 20, 166),
        _ => (111, 48, 20, 166),
    };

    /// <summary>Decode a KMP container's Multisample block into record form.</summary>
    public static KmpMultisampleTable? LoadFromKmpFile(string kmpPath)
    {
        if (!File.Exists(kmpPath)) return null;
        byte[] file = File.ReadAllBytes(kmpPath);
        KorfContainer container = KorfContainer.Parse(file);
        KorfBlock? block = container.ContentBlocks.FirstOrDefault();
        if (block is null) return null;

        // Block header bytes +1/+2 select the stride page.
        byte subType1 = file[block.Offset + 1];
        byte subType2 = file[block.Offset + 2];

        // Decode the payload (sub_type 0x18 stored vs compressed).
        byte[]? decoded = null;
        // Sub-type 0x18 at block +3 means the payload is stored as is. Any other value goes
        // through OC31, and a failed decode makes the load return null.
        if (file[block.Offset + 3] == 0x18)
        {
            decoded = file[block.PayloadOffset..(block.PayloadOffset + block.PayloadLength)];
        }
        else
        {
            Oc31Result oc = Oc31Decoder.Decode(file, block.PayloadOffset, block.PayloadLength);
            if (oc.IsOk) decoded = oc.Data;
        }
        return decoded is null ? null : KmpMultisampleTable.Read(decoded, subType1, subType2);
    }

    /// <summary>Decode an already-decoded KORF block payload.
    /// `subType1`/`subType2` select the initial stride page (see GetStrides);
    /// if its strides don't fill the block, the first fitting page is used.</summary>
    public static KmpMultisampleTable Read(byte[] decoded, byte subType1 = 1, byte subType2 = 0)
    {
        ArgumentNullException.ThrowIfNull(decoded);
        List<string> issues = [];
        List<KmpPrimarySample> primaries = [];
        List<KmpDrumSample> drums = [];
        List<KmpZone> zones = [];
        List<KmpMultisample> msRecords = [];

        // Fewer than 10 bytes cannot hold the five u16 counts. The result is then an empty table
        // with one issue, not an exception.
        if (decoded.Length < 10)
        {
            issues.Add("decoded KMP too small");
            return new(0, 0, 0, 0, 0, primaries, drums, zones, msRecords, issues);
        }

        int h0 = decoded[0] << 8 | decoded[1];
        int h1 = decoded[2] << 8 | decoded[3];
        int h2 = decoded[4] << 8 | decoded[5];
        int h3 = decoded[6] << 8 | decoded[7];
        int h4 = decoded[8] << 8 | decoded[9];

        // Record strides from the page's stride row.
        (int primaryStride, int drumStride, int zoneStride, int msStride) = GetStrides(subType1, subType2);

        int off = 10;

        int primaryEnd = off + h1 * primaryStride;
        int drumEnd = primaryEnd + h2 * drumStride;
        int zoneEnd = drumEnd + h3 * zoneStride;
        int msEnd = zoneEnd + h4 * msStride;
        if (msEnd != decoded.Length)
        {
            // The page's stride row may not fit; scan the fixed pages in
            // order and keep the first whole-block fit.
            (byte, byte)[] candidates =
            [
                (1, 0), (0, 3), (0, 4), (2, 0), (3, 0), (5, 0), (0, 0),
            ];
            foreach ((byte c1, byte c2) in candidates)
            {
                var (cp, cd, cz, cm) = GetStrides(c1, c2);
                // The exact-length test is the only check on a page, and more than one page can
                // fit the same counts, so the order of the candidates decides the result. Example:
                // H1=2, H2=0, H3=3, H4=1 on page (1,0) gives 10 + 2*94 + 3*20 + 166 = 424 bytes.
                if (10 + h1 * cp + h2 * cd + h3 * cz + h4 * cm == decoded.Length)
                {
                    // Storing the page that fit makes SubType1/SubType2 on the result report the
                    // strides actually used, not the ones passed in.
                    subType1 = c1;
                    subType2 = c2;
                    primaryStride = cp;
                    drumStride = cd;
                    zoneStride = cz;
                    msStride = cm;
                    primaryEnd = off + h1 * primaryStride;
                    drumEnd = primaryEnd + h2 * drumStride;
                    zoneEnd = drumEnd + h3 * zoneStride;
                    msEnd = decoded.Length;
                    break;
                }
            }
        }
        // If no page fits, the primary, drum and zone lists stay empty and only the key-map scan
        // runs. The zone-sum check below then reports any header zones.
        if (msEnd == decoded.Length)
        {
            for (int i = 0; i < h1; i++)
            {
                int pos = off + i * primaryStride;
                byte[] raw = decoded[pos..(pos + primaryStride)];
                string name = "";
                byte[] sampleId = new byte[8];
                byte pcmBank = 0xFF;
                byte pcmSlot = 0xFF;
                byte rootKey = 60;
                uint sampleRate = 0;
                if (primaryStride >= 59)
                {
                    // Record tail: 16-B name, 8-B sample id, PCM bank u8,
                    // PCM slot u8, u32 sample rate, root key u8.
                    int nameStart = primaryStride - 31;
                    name = Encoding.Latin1.GetString(decoded, pos + nameStart, 16).TrimEnd('\0', ' ');
                    sampleId = decoded[(pos + nameStart + 16)..(pos + nameStart + 24)];
                    pcmBank = decoded[pos + nameStart + 24];
                    pcmSlot = decoded[pos + nameStart + 25];
                    sampleRate = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(decoded.AsSpan(pos + nameStart + 26, 4));
                    rootKey = decoded[pos + nameStart + 30];
                }
                else
                {
                    // Only the 28-B page lands here. Its records carry just a name at the start,
                    // and the other fields keep their defaults.
                    name = Encoding.Latin1.GetString(decoded, pos, Math.Min(16, primaryStride)).TrimEnd('\0', ' ');
                }
                primaries.Add(new(i, name, sampleId, pcmBank, pcmSlot, sampleRate, rootKey, raw));
            }
            for (int i = 0; i < h2; i++)
            {
                int pos = primaryEnd + i * drumStride;
                byte[] raw = decoded[pos..(pos + drumStride)];
                string drumName = "";
                byte[] drumSampleId = new byte[8];
                if (drumStride >= 30)
                {
                    // Tail: last 8 bytes of the record; name at DrumNameOffset.
                    int nameOff = DrumNameOffset(drumStride);
                    drumSampleId = decoded[(pos + drumStride - 8)..(pos + drumStride)];
                    drumName = Encoding.Latin1.GetString(decoded, pos + nameOff, 16).TrimEnd('\0', ' ');
                }
                drums.Add(new(i, drumName, drumSampleId, raw));
            }
            for (int i = 0; i < h3; i++)
            {
                int pos = drumEnd + i * zoneStride;
                byte[] raw = decoded[pos..(pos + zoneStride)];
                int sampleIndex = decoded[pos] << 8 | decoded[pos + 1];
                byte high = zoneStride >= 4 ? decoded[pos + 3] : decoded[pos + 2];
                // The root key is byte 4, but byte 5 is used when byte 4 is zero and byte 5 is not.
                // Records shorter than 5 bytes default to 60.
                byte rootKey = zoneStride >= 5
                    ? ((decoded[pos + 4] != 0 || zoneStride < 6 || decoded[pos + 5] == 0) ? decoded[pos + 4] : decoded[pos + 5])
                    : (byte)60;
                // The low key continues the previous zone's range; a zone
                // that does not rise above it starts at 0.
                byte low = i == 0 || zones[i - 1].HighKey >= high
                    ? (byte)0
                    : (byte)(zones[i - 1].HighKey + 1);
                // This low key is only provisional. The multisample pass below overwrites it for
                // every zone that a multisample references.
                zones.Add(new(i, sampleIndex, low, high, rootKey, raw));
            }
            for (int i = 0; i < h4; i++)
            {
                int pos = zoneEnd + i * msStride;
                byte[] raw = decoded[pos..(pos + msStride)];
                string name = Encoding.Latin1.GetString(decoded, pos + 2, 16).TrimEnd('\0', ' ');
                // In 166-B records the first zone index is the last two bytes of zoneRef
                // (+26..+27), and the zone count is an explicit byte at +156.
                if (msStride == 166)
                {
                    byte headerByte = decoded[pos + 1];
                    byte[] zoneRef = decoded[(pos + 18)..(pos + 28)];
                    int firstZone = decoded[pos + 26] << 8 | decoded[pos + 27];
                    byte[] keyMap = decoded[(pos + 28)..(pos + 156)];
                    int zoneCount = decoded[pos + 156];
                    byte trailByte = decoded[pos + 157];
                    byte[] msId = decoded[(pos + 158)..(pos + 166)];
                    msRecords.Add(new(i, pos, name, firstZone, zoneCount, msId, keyMap, zoneRef,
                        headerByte, trailByte, raw));
                }
                else if (msStride >= 156)
                {
                    byte headerByte = decoded[pos + 1];
                    int firstZone = decoded[pos + 18] << 8 | decoded[pos + 19];
                    byte[] zoneRef = decoded[(pos + 16)..(pos + 20)];
                    byte[] keyMap = decoded[(pos + 20)..(pos + 148)];
                    int maxZone = -1;
                    for (int k = 0; k < 128; k++)
                    {
                        byte b = keyMap[k];
                        if (b != 0xFF && b > maxZone) maxZone = b;
                    }
                    int zoneCount = maxZone >= 0 ? maxZone + 1 : 0;
                    byte[] msId = decoded[(pos + 148)..(pos + 156)];
                    msRecords.Add(new(i, pos, name, firstZone, zoneCount, msId, keyMap, zoneRef,
                        headerByte, 0, raw));
                }
                else
                {
                    // 148-B records carry no key map or zone reference. Their last 8 bytes fill
                    // the id slot, and zones are left at 0.
                    byte[] tail = decoded[(pos + msStride - 8)..(pos + msStride)];
                    msRecords.Add(new(i, pos, name, 0, 0, tail, Array.Empty<byte>(), Array.Empty<byte>(),
                        0, 0, raw));
                }
            }

            // Each multisample's zones form contiguous key ranges: the first
            // starts at 0, the rest continue from the previous high key.
            foreach (KmpMultisample ms in msRecords)
            {
                for (int z = 0; z < ms.ZoneCount; z++)
                {
                    int zoneIndex = ms.FirstZone + z;
                    // Stops at the first reference outside the zone list and leaves the rest of
                    // that multisample unrepaired.
                    if (zoneIndex < 0 || zoneIndex >= zones.Count) break;
                    // For z > 0 the low key comes from the zone just before this one in the global
                    // list, which the previous iteration may have changed already. The clamp stops
                    // a previous high key of 127 from giving 128, so that zone starts at 127.
                    byte low = z == 0 ? (byte)0 : (byte)Math.Clamp(zones[zoneIndex - 1].HighKey + 1, 0, 127);
                    if (zones[zoneIndex].LowKey != low)
                        zones[zoneIndex] = zones[zoneIndex] with { LowKey = low };
                }
            }
        }
        else
        {
            // No stride page fits: locate records by their 128-B key map,
            // followed by the zone count byte and a 10-B trailer.
            int pos = 28;
            // A scan start of 28 keeps recStart (pos - 26) at 2 or more, so the header byte at
            // recStart - 1 stays in range. The 138 bytes are the 128-B key map, the count byte,
            // the trail byte and the 8-B id.
            while (pos + 138 <= decoded.Length)
            {
                int countPos = pos + 128;
                if (TryKeyMap(decoded, pos, out int maxZone) && decoded[countPos] == maxZone + 1
                    && (countPos + 10 == decoded.Length || decoded[countPos + 10] == 0x80))
                {
                    int recStart = pos - 26;
                    string name = Encoding.Latin1.GetString(decoded, recStart, 16).TrimEnd('\0', ' ');
                    byte[] zoneRef = decoded[(recStart + 16)..(recStart + 26)];
                    int firstZone = zoneRef[8] << 8 | zoneRef[9];
                    byte headerByte = decoded[recStart - 1];
                    byte trailByte = decoded[countPos + 1];
                    msRecords.Add(new(msRecords.Count, recStart, name, firstZone, maxZone + 1,
                        decoded[(countPos + 2)..(countPos + 10)], decoded[pos..(pos + 128)], zoneRef,
                        headerByte, trailByte, null));
                    // After a match the scan jumps past the whole trailer. Otherwise it moves on
                    // one byte at a time, so a key map may start at any offset.
                    pos += 138;
                    continue;
                }
                pos++;
            }
        }

        // These checks run for both decode paths. The scan path can find more or fewer records
        // than H4.
        if (msRecords.Count != h4)
            issues.Add($"found {msRecords.Count} multisample records, header says {h4}");
        int zonesInRecords = msRecords.Sum(m => m.ZoneCount);
        if (zonesInRecords != h3)
            issues.Add($"sum of zones {zonesInRecords} != header zones {h3}");
        return new(h0, h1, h2, h3, h4, primaries, drums, zones, msRecords, issues)
        {
            SubType1 = subType1,
            SubType2 = subType2,
        };
    }

    /// <summary>
    /// Valid key map: 128 bytes of 0xFF (unmapped) or non-decreasing zone
    /// indexes below 128, with at least one mapped key and the first mapped
    /// index 0. Returns the highest zone index in `maxZone`.
    /// </summary>
    private static bool TryKeyMap(byte[] d, int o, out int maxZone)
    {
        maxZone = -1;
        int prev = -1;
        int count = 0;
        int first = -1;
        for (int k = 0; k < 128; k++)
        {
            byte b = d[o + k];
            if (b == 0xFF) continue;
            // A skipped 0xFF does not reset prev, so mapped indexes must be non-decreasing across
            // gaps.
            if (b >= 128 || b < prev) return false;
            if (first < 0) first = b;
            prev = b;
            count++;
            if (b > maxZone) maxZone = b;
        }
        // An all-unmapped map, or one whose first mapped key is not zone 0, is rejected.
        return count > 0 && first == 0;
    }
}
