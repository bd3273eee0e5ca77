/*
 * Interprets decoded program block bodies by looking up a fixed layout keyed on the block type
 * with its low byte dropped, then slicing repeated fixed-size entries that follow a header.
 * Melodic layouts yield per-entry oscillator layers, oscillator identifiers with a scanned
 * velocity range, and velocity-split layer rules. Drum layouts yield either a flat layer table or
 * a per-key layer map. TryReadDrumKeys tries a key index table first; otherwise it builds one
 * layer per key from TryReadDrumKit. TryReadDrumKit itself falls back to PcgDrumKitLayout for
 * unlisted blocks and for misaligned 20-byte-stride blocks. All readers are static and share only
 * the read-only layout tables.
 */
namespace TORLEVEX.Core.Format.Sound;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

/// <summary>Derived meaning of decoded CPBK-0.1 program blocks that the editor can interpret.</summary>
public static class PcgProgramFormats
{
    /// <summary>
    /// Size of one key entry in the index table that TryLegacyTable reads just before the layer
    /// table; 128 of them take 2304 bytes.
    /// </summary>
    private const int KeyEntryLegacy = 18;
    /// <summary>
    /// Size of one key entry in the table TryExtendedTable searches for; the same value marks
    /// 20-byte layer strides elsewhere, which select the extra uint16 field and the fallback in
    /// TryReadDrumKit.
    /// </summary>
    private const int KeyEntryExtended = 20;
    private const int KeyCount = 128;
    /// <summary>
    /// Size of one layer record in the extended layout, whose records sit at the end of the body
    /// before 8 trailing bytes.
    /// </summary>
    private const int ExtendedRecord = 32;

    /// <summary>Melodic CPBK-0.1 program blocks with observed, regular oscillator tables.</summary>
    private static readonly Dictionary<uint, Melodic> MelodicFormats = new()
    {
        [0x00100000] = new(183, 177, [0, 12]),
        [0x00100100] = new(186, 179, [0, 12]),
        [0x00100200] = new(325, 191, [0, 14]),
        [0x00100300] = new(309, 191, [0, 14]),
        [0x00100500] = new(313, 198, [0, 15]),
        [0x00100600] = new(113, 200, [0, 15])
    };

    /// <summary>Drum kit CPBK-0.1 program blocks with a block-wide key table.</summary>
    private static readonly Dictionary<uint, Drum> DrumFormats = new()
    {
        [0x00100000] = new(2666, 20),
        [0x00100100] = new(2671, 20),
        [0x00100200] = new(2822, 30),
        [0x00100300] = new(2806, 30),
        [0x00100500] = new(4386, 32)
    };

    /// <summary>Layout of a melodic program block: header size, entry stride and layer offsets within an entry.</summary>
    private sealed record Melodic(int Header, int Stride, int[] LayerOffsets);

    /// <summary>Layout of a drum kit program block: start of the layer table and layer stride.</summary>
    private sealed record Drum(int Base, int Stride);

    /// <summary>Gets the CPBK-0.1 block type without its low byte.</summary>
    private static uint Key(uint blockType) => blockType >> 8;

    /// <summary>Gets whether a known CPBK-0.1 program block has derived fields beyond its header.</summary>
    public static bool IsKnown(uint blockType) => MelodicFormats.ContainsKey(Key(blockType)) || DrumFormats.ContainsKey(Key(blockType));

    /// <summary>Gets whether a CPBK-0.1 block type lies in the foreign type range.</summary>
    public static bool IsForeign(uint blockType) => (blockType >> 24) == 0x07;

    /// <summary>Tries to read the repeated oscillator tables of a known melodic program block.</summary>
    public static bool TryReadMelodic(uint blockType, ReadOnlySpan<byte> decoded, out IReadOnlyList<OscillatorLayer> layers)
    {
        layers = [];
        if (!MelodicFormats.TryGetValue(Key(blockType), out var format))
        {
            return false;
        }

        // At least one full entry must follow the header, and the body must split evenly into
        // strides; for example, header 183 and stride 177 accept a length of 537 (two entries) but
        // reject 183 or 536.
        if (decoded.Length < format.Header + format.Stride || (decoded.Length - format.Header) % format.Stride != 0)
        {
            return false;
        }

        var count = (decoded.Length - format.Header) / format.Stride;
        var result = new List<OscillatorLayer>(count * format.LayerOffsets.Length);
        for (var program = 0; program < count; program++)
        {
            for (var layer = 0; layer < format.LayerOffsets.Length; layer++)
            {
                // Each layer is 12 bytes read at a fixed offset inside the entry: an 8-byte
                // identifier, a big-endian uint16 and two raw bytes; with offsets 0 and 12 the two
                // layers sit back to back.
                var offset = format.Header + (format.Stride * program) + format.LayerOffsets[layer];
                result.Add(new(
                    program,
                    layer,
                    decoded.Slice(offset, 8).ToArray(),
                    BinaryPrimitives.ReadUInt16BigEndian(decoded.Slice(offset + 8, 2)),
                    decoded.Slice(offset + 10, 2).ToArray()));
            }
        }

        layers = result;
        return true;
    }

    /// <summary>Tries to read the ordered layer table of a known CPBK-0.1 drum kit program block.</summary>
    public static bool TryReadDrumKit(uint blockType, ReadOnlySpan<byte> decoded, out IReadOnlyList<DrumKitLayer> layers)
    {
        layers = [];
        if (!DrumFormats.TryGetValue(Key(blockType), out var format))
        {
            // Block types missing from DrumFormats are handed entirely to PcgDrumKitLayout.
            return PcgDrumKitLayout.TryRead(decoded, out layers);
        }

        // Unlike the melodic check, a body that ends exactly at Base passes and yields an empty
        // list.
        if (decoded.Length < format.Base || (decoded.Length - format.Base) % format.Stride != 0)
        {
            // A misaligned body falls back to PcgDrumKitLayout only for 20-byte strides; 30- and
            // 32-byte formats fail here.
            return format.Stride == KeyEntryExtended && PcgDrumKitLayout.TryRead(decoded, out layers);
        }

        var count = (decoded.Length - format.Base) / format.Stride;
        var result = new List<DrumKitLayer>(count);
        for (var index = 0; index < count; index++)
        {
            var offset = format.Base + (index * format.Stride);
            // Only 20-byte records carry the big-endian uint16 at bytes 2 and 3; wider ones report
            // zero.
            var unknown = format.Stride == KeyEntryExtended
                ? BinaryPrimitives.ReadUInt16BigEndian(decoded.Slice(offset + 2, 2))
                : (ushort)0;
            // The first 128 records map to keys 0 to 127 and later ones get key -1. The flag is
            // set when the first byte is 1, and the identifier is the record's last 8 bytes. The
            // middle slice starts at byte 4 and is 8 bytes long for every stride in DrumFormats.
            result.Add(new(
                index < KeyCount ? index : -1,
                index,
                decoded[offset] == 1,
                unknown,
                decoded.Slice(offset + format.Stride - 8, 8).ToArray(),
                decoded.Slice(offset + 4, Math.Min(8, format.Stride - 12)).ToArray()));
        }

        layers = result;
        return true;
    }

    /// <summary>A secondary layer rule for pitch-split and velocity-split melodic programs.</summary>
    public sealed record SplitLayer(byte[] Id, int Bank, int KeyLow, int KeyHigh, int VelLow, int VelHigh);

    /// <summary>Tries to expose the repeated layer table for a split melodic program block.</summary>
    public static bool TryReadSplitLayers(uint type, ReadOnlySpan<byte> data, out IReadOnlyList<SplitLayer> layers)
    {
        // Only the melodic keys with split rules are accepted; 0x00100600 is listed in
        // MelodicFormats but excluded here, so the indexer below cannot miss for the keys that
        // pass.
        var key = Key(type);
        if (key is not 0x00100000 and not 0x00100100 and not 0x00100200 and not 0x00100300 and not 0x00100500)
        {
            layers = [];
            return false;
        }

        var format = MelodicFormats[key];
        var secondary = format.LayerOffsets[1];
        // A body shorter than the header makes bodyLength negative, which the stride check also
        // rejects.
        var bodyLength = data.Length - format.Header;
        if (bodyLength < format.Stride || bodyLength % format.Stride != 0)
        {
            layers = [];
            return false;
        }

        var result = new List<SplitLayer>();
        for (var offset = format.Header; offset < data.Length; offset += format.Stride)
        {
            var entry = data.Slice(offset, format.Stride);
            // Five bytes describe the split: split velocity, velocity low, velocity high, key low,
            // key high. They start at byte 31 for 0x00100500 and otherwise just past twice the
            // secondary offset, so at 25 for offset 12 and 29 for offset 14.
            var splitPoint = key == 0x00100500 ? 31 : (2 * secondary) + 1;
            var split = entry[splitPoint];
            var first = entry[splitPoint + 1];
            var second = entry[splitPoint + 2];
            var low = entry[splitPoint + 3];
            var high = entry[splitPoint + 4];
            // One malformed entry rejects the whole block and discards layers already built; key
            // low is not bounded below, so 0 is allowed.
            if (split is < 1 or > 127 || first < 1 || second < first || second > 127 || high < low || high > 127)
            {
                layers = [];
                return false;
            }

            // The primary layer (first 8 bytes, bank at byte 10) takes velocities from the split
            // upwards; with split 64, first 1 and second 127 it gets 64 to 127.
            if (second >= split)
            {
                result.Add(new(entry[..8].ToArray(), entry[10], low, high, Math.Max(first, split), second));
            }

            // The secondary layer takes velocities below the split, 1 to 63 in the same example; a
            // split of 1, or a range starting at or above the split, adds no secondary layer.
            if (first < split)
            {
                result.Add(new(entry.Slice(secondary, 8).ToArray(), entry[secondary + 10], low, high, first, Math.Min(second, split - 1)));
            }
        }

        layers = result;
        return true;
    }

    /// <summary>Tries to read each program entry's oscillator identifiers and velocity range.</summary>
    public static bool TryReadOscillators(
        uint blockType,
        ReadOnlySpan<byte> decoded,
        out IReadOnlyList<MelodicOscillator> oscillators)
    {
        oscillators = [];
        if (!MelodicFormats.TryGetValue(Key(blockType), out var format))
        {
            return false;
        }

        if (decoded.Length < format.Header + format.Stride || (decoded.Length - format.Header) % format.Stride != 0)
        {
            return false;
        }

        var count = (decoded.Length - format.Header) / format.Stride;
        var results = new List<MelodicOscillator>(count);
        for (var program = 0; program < count; program++)
        {
            var offset = format.Header + (format.Stride * program);
            var identifiers = new List<byte[]>(format.LayerOffsets.Length);
            foreach (var referenceOffset in format.LayerOffsets)
            {
                identifiers.Add(decoded.Slice(offset + referenceOffset, 8).ToArray());
            }

            // Defaults cover the full velocity range when no pattern is found, with hasVelocity
            // left false.
            var velocityLow = 1;
            var velocityHigh = 127;
            var hasVelocity = false;
            // Scans the 21 positions from 24 to 44 bytes into the entry for this pattern: a low
            // byte in 1..127, a high byte no lower and at most 127, a zero byte, any byte, then
            // 128; the first match wins.
            for (var candidate = offset + 24; candidate + 4 < decoded.Length && candidate <= offset + 44; candidate++)
            {
                if (decoded[candidate] is >= 1 and <= 127
                    && decoded[candidate + 1] >= decoded[candidate]
                    && decoded[candidate + 1] <= 127
                    && decoded[candidate + 2] == 0
                    && decoded[candidate + 4] == 128)
                {
                    velocityLow = decoded[candidate];
                    velocityHigh = decoded[candidate + 1];
                    hasVelocity = true;
                    break;
                }
            }

            // The pointer check runs only when every identifier is all zero, and is set if any
            // layer's big-endian uint16 right after its identifier is nonzero.
            var hasPointer = false;
            if (!identifiers.Any(id => id.Any(b => b != 0)))
            {
                foreach (var referenceOffset in format.LayerOffsets)
                {
                    hasPointer |= BinaryPrimitives.ReadUInt16BigEndian(decoded.Slice(offset + referenceOffset + 8, 2)) != 0;
                }
            }

            results.Add(new(program, identifiers, velocityLow, velocityHigh, hasVelocity, hasPointer));
        }

        oscillators = results;
        return true;
    }

    /// <summary>Tries to read the per-key legacy index table of a drum program block.</summary>
    private static bool TryLegacyTable(ReadOnlySpan<byte> d, Drum f, out IReadOnlyDictionary<int, IReadOnlyList<DrumKeyLayer>> keys)
    {
        keys = new Dictionary<int, IReadOnlyList<DrumKeyLayer>>();
        const int entrySize = KeyEntryLegacy;
        // The 128-entry index table ends exactly at Base; for Base 2666 it starts at 362.
        var indexOffset = f.Base - KeyCount * entrySize;
        // Later reads at indexOffset need no bounds check of their own, because the body is at
        // least Base long.
        if (indexOffset < 0 || d.Length < f.Base || (d.Length - f.Base) % f.Stride != 0)
        {
            return false;
        }

        var layerCount = (d.Length - f.Base) / f.Stride;
        var parsed = new Dictionary<int, IReadOnlyList<DrumKeyLayer>>();
        var first = 0;
        for (var key = 0; key < KeyCount; key++)
        {
            var entry = indexOffset + (key * entrySize);
            var count = d[entry];
            // Each entry holds its layer count in byte 0 and, in bytes 16 and 17 with the top bit
            // masked off, the cumulative end index of its layers.
            var end = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(entry + 16, 2)) & 0x7FFF;
            // Entries must tile the layer table in key order: end equals the previous end plus
            // count, count is at most 8, and end stays within layerCount; for example, counts 2,
            // 0, 1 need ends 2, 2, 3.
            if (count > 8 || end < first || end - first != count || end > layerCount)
            {
                return false;
            }

            if (count > 0)
            {
                var result = new DrumKeyLayer[count];
                // Per-layer bytes come from the entry starting at byte 7 for 20-byte strides and
                // byte 8 for 30-byte ones, so up to 8 of them stay clear of the end field at byte
                // 16.
                var unknownOffset = f.Stride == KeyEntryExtended ? 7 : 8;
                for (var i = 0; i < count; i++)
                {
                    var layer = f.Base + ((first + i) * f.Stride);
                    var id = d.Slice(layer + f.Stride - 8, 8).ToArray();
                    // The flag needs a first byte of 1 and a nonzero identifier. An entry byte 1
                    // above 127 becomes 64. The uint16 at layer bytes 2 and 3 is read only when
                    // the first byte is 0, else -1.
                    result[i] = new(
                        d[layer] == 1 && id.Any(b => b != 0),
                        id,
                        d[entry + unknownOffset + i],
                        -1,
                        d[layer],
                        d[entry + 1] > 127 ? 64 : d[entry + 1],
                        d[layer] == 0 ? BinaryPrimitives.ReadUInt16BigEndian(d.Slice(layer + 2, 2)) : -1);
                }

                parsed[key] = result;
            }

            first = end;
        }

        // Every layer must belong to some key; leftover layers after key 127 reject the table.
        if (first != layerCount)
        {
            return false;
        }

        keys = parsed;
        return true;
    }

    /// <summary>Tries to locate and read the later extended key index table of a drum program block.</summary>
    private static bool TryExtendedTable(ReadOnlySpan<byte> d, out IReadOnlyDictionary<int, IReadOnlyList<DrumKeyLayer>> keys)
    {
        keys = new Dictionary<int, IReadOnlyList<DrumKeyLayer>>();
        // Tries every start offset where 128 entries plus 8 bytes fit, returning the first that
        // validates.
        for (var start = 0; start + (KeyCount * KeyEntryExtended) + 8 <= d.Length; start++)
        {
            // A candidate must begin with key 0's first index of 0 and 127 in byte 2.
            if (d[start] != 0 || d[start + 1] != 0 || d[start + 2] != 127)
            {
                continue;
            }

            var expected = 0;
            var valid = true;
            for (var key = 0; key < KeyCount && valid; key++)
            {
                var entry = start + (key * KeyEntryExtended);
                var first = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(entry, 2));
                var count = d[entry + 4];
                // Each key's first index must equal the running total of earlier counts, with at
                // most 8 layers per key.
                valid = first == expected && count <= 8;
                expected += count;
            }

            // An all-empty table is treated as a false match.
            if (!valid || expected == 0)
            {
                continue;
            }

            // Records are 32 bytes each and end 8 bytes before the body's end. With length 10000
            // and 40 layers they start at 8712, which must not precede the last key entry, so
            // start can be at most 6172.
            var entries = d.Length - 8 - (expected * ExtendedRecord);
            if (entries < start + (KeyCount * KeyEntryExtended) - KeyEntryExtended)
            {
                continue;
            }

            var parsed = new Dictionary<int, IReadOnlyList<DrumKeyLayer>>();
            for (var key = 0; key < KeyCount; key++)
            {
                var entry = start + (key * KeyEntryExtended);
                var first = BinaryPrimitives.ReadUInt16BigEndian(d.Slice(entry, 2));
                var count = d[entry + 4];
                if (count == 0)
                {
                    continue;
                }

                var result = new DrumKeyLayer[count];
                for (var i = 0; i < count; i++)
                {
                    var layer = entries + ((first + i) * ExtendedRecord);
                    var id = d.Slice(layer, 8).ToArray();
                    var unknown = d[layer + 8];
                    // Record byte 8 sets the flag when it is 1, and only then is the uint16 at
                    // bytes 10 and 11 read. Per-layer bytes come from entry byte 12 onwards, and
                    // the next argument is fixed at 64.
                    result[i] = new(
                        unknown == 1,
                        id,
                        d[entry + 12 + i],
                        unknown == 1 ? BinaryPrimitives.ReadUInt16BigEndian(d.Slice(layer + 10, 2)) : -1,
                        unknown,
                        64,
                        -1);
                }

                parsed[key] = result;
            }

            keys = parsed;
            return true;
        }

        return false;
    }

    /// <summary>Tries to read each key's drum layers from a drum program body.</summary>
    public static bool TryReadDrumKeys(
        uint blockType,
        ReadOnlySpan<byte> d,
        out IReadOnlyDictionary<int, IReadOnlyList<DrumKeyLayer>> keys,
        out DrumKeyTableKind kind)
    {
        keys = new Dictionary<int, IReadOnlyList<DrumKeyLayer>>();
        kind = DrumKeyTableKind.OneLayerPerKey;
        var key = Key(blockType);
        // Drum formats with 20- or 30-byte strides try the index table before Base; a failure
        // there falls through to the one-layer-per-key path instead of trying the extended search.
        if (DrumFormats.TryGetValue(key, out var f) && f.Stride is KeyEntryExtended or 30)
        {
            if (TryLegacyTable(d, f, out keys))
            {
                kind = DrumKeyTableKind.KeyTable;
                return true;
            }
        }
        else if (key is 0x00100500 or 0x00100600 && TryExtendedTable(d, out keys))
        {
            // Reached only for 0x00100500, whose 32-byte stride skips the first branch, and for
            // 0x00100600, which has no DrumFormats entry.
            kind = DrumKeyTableKind.KeyTable;
            return true;
        }

        // The fallback keeps kind as OneLayerPerKey and fills keys from the flat layer table.
        if (!TryReadDrumKit(blockType, d, out var layers))
        {
            return false;
        }

        var parsed = new Dictionary<int, IReadOnlyList<DrumKeyLayer>>();
        foreach (var layer in layers)
        {
            // Layers with key -1 (those past index 127) are dropped; each kept key gets one layer
            // with the fixed values 127, -1, 0, 64 and -1.
            if (layer.Key is >= 0 and < KeyCount)
            {
                parsed[layer.Key] = [
                    new(
                        layer.IsRam && layer.DrumSampleId.Any(b => b != 0),
                        layer.DrumSampleId,
                        127,
                        -1,
                        0,
                        64,
                        -1)
                ];
            }
        }

        keys = parsed;
        return true;
    }
}
