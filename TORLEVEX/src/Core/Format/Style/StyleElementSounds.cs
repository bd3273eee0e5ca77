/*
 * Parses a block as nested big-endian chunks, each with an 8-byte header of tag and size. Read
 * walks the chunks after the first header and treats tag 0x03000000 as an element. Each element's
 * second child becomes up to eight six-byte sound records. Strict mode turns each layout mismatch
 * into StyleFormatException, while lenient mode skips the element or stops the walk.
 */
namespace TORLEVEX.Core.Format.Style;

public static class StyleElementSounds
{
    /// <summary>
    /// Checked only in strict mode: a record chunk tagged 0x02000008 must be 48 bytes long, one
    /// tagged 0x02000208 must be 80 bytes, and so on.
    /// </summary>
    private static readonly Dictionary<uint, int> RecordChunks = new()
    {
        [0x02000008] = 48, [0x02000008 + 0x200] = 80, [0x02000008 + 0x300] = 88, [0x02000008 + 0x400] = 96,
    };

    public static IReadOnlyList<ElementSoundRecord> Read(byte[] plain, bool strict = false)
    {
        var records = new List<ElementSoundRecord>();
        if (plain.Length < 16) throw new StyleFormatException("style block too small");
        // Bytes 4-7 hold the root size big-endian, and it must equal everything after the 8-byte
        // header.
        if (strict && ((plain[4] << 24) | (plain[5] << 16) | (plain[6] << 8) | plain[7]) != plain.Length - 8)
            throw new StyleFormatException("root chunk does not span the block");
        var element = 0;
        foreach (var (tag, off, size) in Chunks(plain, 8, plain.Length, strict))
        {
            if (tag != 0x03000000) continue;
            var children = Chunks(plain, off, off + size, strict).ToList();
            // The index is taken before the record check, so a skipped element still uses up an
            // index.
            var e = element++;
            if (children.Count < 2) { if (strict) throw new StyleFormatException("element without a record chunk"); continue; }
            // True when any child after the record chunk has a payload of at least 8 bytes.
            var hasTable = children.Skip(2).Any(c => c.Size >= 8);
            var (tag2, off2, size2) = children[1];
            if (strict && (!RecordChunks.TryGetValue(tag2, out var expect) || expect != size2))
                throw new StyleFormatException($"unknown record chunk {tag2:X8} ({size2} bytes)");
            // Records are 6 bytes each, capped at eight: a 48-byte chunk gives 8, a 96-byte chunk
            // still gives 8, and a 20-byte chunk gives 3.
            for (var i = 0; i < 8 && 6 * i + 6 <= size2; i++)
            {
                var o = off2 + 6 * i;
                if (strict && (plain[o] > 127 || plain[o + 1] > 127 || plain[o + 2] > 127 || plain[o + 3] > 127))
                    throw new StyleFormatException("record byte above 127");
                // Only the first four bytes of each record are kept, and o is stored as the
                // absolute offset in plain.
                records.Add(new ElementSoundRecord(e, i, o, plain[o], plain[o + 1], plain[o + 2], plain[o + 3], hasTable));
            }
        }
        if (element == 0) throw new StyleFormatException("no elements");
        return records;
    }

    /// <summary>
    /// Yields each child's tag, payload offset and size between off and end. The size is read as a
    /// signed int, so a set high bit gives a negative size and ends the walk.
    /// </summary>
    private static IEnumerable<(uint Tag, int Off, int Size)> Chunks(byte[] b, int off, int end, bool strict)
    {
        while (off + 8 <= end)
        {
            var tag = (uint)((b[off] << 24) | (b[off + 1] << 16) | (b[off + 2] << 8) | b[off + 3]);
            var sz = (b[off + 4] << 24) | (b[off + 5] << 16) | (b[off + 6] << 8) | b[off + 7];
            if (sz < 0 || sz > end - off - 8)
            {
                if (strict) throw new StyleFormatException("chunk size runs past its parent");
                yield break;
            }
            yield return (tag, off + 8, sz);
            off += 8 + sz;
        }

        // Trailing bytes too short for a header are tolerated unless strict.
        if (strict && off != end) throw new StyleFormatException("chunks do not fill their parent");
    }
}
