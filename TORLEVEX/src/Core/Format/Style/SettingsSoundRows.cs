namespace TORLEVEX.Core.Format.Style;

using System.Buffers.Binary;

/// <summary>One sound row: its group, index, where it sits in the data, and its bank MSB, LSB and program.</summary>
public sealed record SettingsSoundRow(int Group, int Index, int RowOffset, byte Msb, byte Lsb, byte Program)
{
    /// <summary>
    /// These match the bytes Add reads: o + 3, o + 4 and o + 6.
    /// </summary>
    public int MsbOffset => RowOffset + 3;
    public int LsbOffset => RowOffset + 4;
    public int ProgramOffset => RowOffset + 6;
}

/// <summary>
/// The block's sound rows, flat or chunked: every group, in the order the data writes them. Style rows have group -1;
/// the rest are the keyboard groups of four rows each. All reads are bounded by the block's length.
/// </summary>
public static class SettingsSoundRows
{
    private const int Row = 37;      // row stride in the flat layout
    private const int StyleRows = 8;
    private const int KeyboardRows = 4;

    public static bool TryRead(uint blockType, byte[] d, out IReadOnlyList<SettingsSoundRow> rows)
    {
        var list = new List<SettingsSoundRow>();
        rows = list;
        // Only the top 24 bits pick the layout, so 0x9000205 reads as flat version 0 whatever its
        // low byte.
        var ok = (blockType >> 8) switch
        {
            0x90002 => Flat(d, 0, list),
            0x90003 => Flat(d, 1, list),
            0x90100 or 0x90200 or 0x90201 => Chunked(d, list),
            _ => false,
        };
        if (!ok)
            list.Clear(); // never hand back a partial read after a failed one
        return ok;
    }

    /// <summary>The block's keyboard sound rows alone, from the flat or the chunked layout, without the strict value checks.</summary>
    public static bool TryReadKeyboardRows(byte[] d, out IReadOnlyList<SettingsSoundRow> rows)
    {
        // The keyboard view skips style rows. They are bounds-checked all the same, so one out of
        // bounds fails the keyboard read too.
        var ok = TryReadAllRows(d, out var all);
        rows = all.Where(r => r.Group >= 0).ToList();
        return ok;
    }

    /// <summary>Every sound row of the block, style rows first, from the flat or the chunked layout,
    /// without the strict value checks.</summary>
    internal static bool TryReadAllRows(byte[] d, out IReadOnlyList<SettingsSoundRow> rows)
    {
        var list = new List<SettingsSoundRow>();
        rows = list;
        // Header bytes 00, 00 or 01, 00, 08 mean the flat layout; anything else is tried as
        // chunked.
        var ok = d.Length >= 4 && d[0] == 0 && d[2] == 0 && d[3] == 8 && d[1] <= 1
            ? Flat(d, d[1], list, strict: false)
            : Chunked(d, list, strict: false);
        if (!ok)
            list.Clear();
        return ok;
    }

    private static bool Flat(byte[] d, int version, List<SettingsSoundRow> list, bool strict = true)
    {
        // At least 24 bytes, so the size at 4 and the group count at 20 can be read.
        if (d.Length < 24 || d[0] != 0 || d[1] != version || d[2] != 0 || d[3] != 8)
            return false;
        var header = version == 1 ? 221 : 125;
        var extra = version == 1 ? 209 : 113;
        var performances = d[20];
        // The stored size counts the bytes after the first nine; long keeps the sum from
        // overflowing.
        var end = 9L + BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(4));
        var stride = extra + 148;
        // Eight style rows of 37 bytes make the 296; each keyboard group is extra bytes then four
        // rows, so stride = extra + 148. Example, version 0 with two groups: 125 + 296 + 2 × 261 =
        // 943, so the stored size must be 934.
        if (end > d.Length || header + 296 + performances * (long)stride != end)
            return false; // size prefix says the data goes to the end, and the layout it decodes to says where it is

        for (var p = 0; p < StyleRows; p++)
            if (!Add(d, header + p * Row, -1, p, list, strict)) return false;
        for (var g = 0; g < performances; g++)
            for (var r = 0; r < KeyboardRows; r++)
                if (!Add(d, header + 296 + g * stride + extra + r * Row, g, r, list, strict)) return false;
        return true;
    }

    private static bool Chunked(byte[] d, List<SettingsSoundRow> list, bool strict = true)
    {
        // Top chunk 0, inside it chunk 0x01000000; that one holds one style group (0x02000000)
        // and keyboard groups (0x03000000), each a single list chunk of sound elements.
        if (!Find(d, 0, d.Length, 0, out var psd) || !Find(d, psd.Offset, psd.Size, 0x01000000u, out var pss))
            return false;

        var group = 0;
        var done = false;
        // Style and keyboard groups may come in any order; group numbers count keyboard groups
        // alone, from 0.
        foreach (var (top, topOffset, topSize) in Chunks(d, pss.Offset, pss.Size))
        {
            if (top is not (0x02000000 or 0x03000000))
                continue;

            var styleGroup = top == 0x02000000; // the style group; the other kind is a keyboard group
            if (styleGroup && done)  // a second style group is not this shape
                return false;
            // Chunks stops at the first truncated record, so only whole records are counted.
            var items = Chunks(d, topOffset, topSize).ToList();
            if (items.Count != 1)
                return false;
            var listChunk = items[0]; // the list chunk
            var index = 0;
            foreach (var (item, itemOffset, itemSize) in Chunks(d, listChunk.Offset, listChunk.Size))
            {
                // Other element ids are passed over and take no index.
                if (item != 0x09000008u && item != 0x09010008u && item != 0x09010108u)
                    continue;
                // The body holds the index at 0 and the row's eight bytes from 9, ending at 17.
                if (itemSize - itemOffset < 17 || BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(itemOffset)) != index)
                    return false; // each element announces its own index; a mismatch is not this shape
                if (!Add(d, itemOffset + 9, styleGroup ? -1 : group, index++, list, strict))
                    return false;
            }
            if (index != (styleGroup ? StyleRows : KeyboardRows))
                return false;
            if (styleGroup)
                done = true;
            else
                group++;
        }
        // Keyboard groups without a style group are not taken.
        return done;
    }

    private static bool Add(byte[] d, int o, int group, int index, List<SettingsSoundRow> list, bool strict)
    {
        // The row's sound bytes must lie inside the block.
        if (o < 1 || o + 8 > d.Length)
            return false;

        // Strict reads take only rows whose values are in MIDI range.
        if (strict && (d[o + 5] != 0 || d[o + 3] > 127 || d[o + 4] > 127 || d[o + 6] > 127))
            return false;
        list.Add(new(group, index, o, d[o + 3], d[o + 4], d[o + 6]));
        return true;
    }

    private static bool Find(byte[] d, int start, int end, uint id, out (uint Id, int Offset, int Size) chunk)
    {
        // The first record with the id wins; a later one with the same id is never seen.
        foreach (var c in Chunks(d, start, end))
            if (c.Id == id)
            {
                chunk = c;
                return true;
            }
        chunk = default;
        return false;
    }

    /// <summary>Big-endian tagged records: id u32, size u32, then body; bodies may themselves hold records.</summary>
    private static IEnumerable<(uint Id, int Offset, int Size)> Chunks(byte[] d, int off, int end)
    {
        while (off + 8 <= end)
        {
            var id = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(off));
            var size = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(off + 4));
            // 8L keeps off + 8 + size from overflowing int.
            if (size < 0 || off + 8L + size > end)
                yield break; // truncated or inconsistent: a read that went any further would be made up

            // The third value is the body's end position, not its length; callers pass it on as an
            // end bound.
            yield return (id, off + 8, off + 8 + size);
            off += 8 + size;
        }
    }
}
