/*
 * Checks a byte array against the KORF container layout and records each rule it breaks as a text
 * issue instead of throwing. Parse checks the fixed header, walks the chain of length-prefixed
 * blocks from offset 8, then cross-checks the closing block's offset table against the block
 * starts it found. The result keeps the block list even when invalid, but exposes content blocks
 * only when no issue was recorded.
 */
using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Korf;

/// <summary>KORF container block: offset/length/TypeId.</summary>
public sealed record KorfBlock(int Index, int Offset, int Length, uint TypeId)
{
    public string TypeHex => TypeId.ToString("X8");
    /// <summary>
    /// Each block starts with an 8-byte header (TypeId, then length field), so its payload begins 8
    /// bytes in and is 8 bytes shorter than Length.
    /// </summary>
    public int PayloadOffset => Offset + 8;
    public int PayloadLength => Length - 8;
}

/// <summary>
/// KORF asset container (read/validate only): big-endian, starts with
/// 01 00 01 14 + "KORF", blocks of [u32BE TypeId][u32BE (blocklen-8)],
/// ends with KBEG/offset-table + KEND + count.
/// </summary>
public sealed class KorfContainer
{
    public const uint TypeHeader = 0x0200_0018, TypeEnd = 0xFE00_0018;
    private KorfContainer(int size, IReadOnlyList<KorfBlock> blocks, IReadOnlyList<string> issues)
    {
        FileSize = size;
        Blocks = blocks;
        Issues = issues;
    }
    public int FileSize { get; }
    public IReadOnlyList<KorfBlock> Blocks { get; }
    public IReadOnlyList<string> Issues { get; }
    public bool IsValid => Issues.Count == 0;
    /// <summary>
    /// Skips the first two blocks and the last one; an invalid container yields nothing, so callers
    /// never see blocks from a partial walk.
    /// </summary>
    public IEnumerable<KorfBlock> ContentBlocks => IsValid
        ? Blocks.Skip(2).SkipLast(1)
        : Enumerable.Empty<KorfBlock>();
    public static KorfContainer Parse(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        List<string> issues = [];
        List<KorfBlock> blocks = [];
        int n = data.Length;
        if (n < 48)
        {
            issues.Add($"too small ({n} bytes)");
            return new KorfContainer(n, blocks, issues);
        }
        if (data[0] != 1 || data[1] != 0 || data[2] != 1 || data[3] != 0x14)
        {
            issues.Add("bad magic (expected 01 00 01 14)");
        }
        uint bodySize = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4));
        if (bodySize != n - 8)
        {
            issues.Add("U32BE(0x04) != size - 8");
        }
        // The size check above guarantees bytes 8 to 26 exist, so these fixed reads cannot run
        // past the array.
        if (BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8)) != TypeHeader || data[23] != 'K' || data[24] != 'O' || data[25] != 'R' || data[26] != 'F')
        {
            issues.Add("header block 02 00 00 18 / 'KORF' missing");
        }
        long pos = 8;
        int maxBlocks = n / 8;
        while (pos < n)
        {
            if (pos + 8 > n)
            {
                issues.Add($"block header beyond EOF at 0x{pos:X}");
                break;
            }
            // The stored length excludes the 8-byte header, so 8 is added: a field of 0x10 gives a
            // 24-byte block.
            long len = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan((int)pos + 4)) + 8L;
            if (pos + len > n)
            {
                issues.Add($"block beyond EOF at 0x{pos:X}");
                break;
            }
            blocks.Add(new KorfBlock(blocks.Count, (int)pos, (int)len, BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan((int)pos))));
            pos += len;
            if (blocks.Count > maxBlocks)
            {
                issues.Add("too many blocks");
                break;
            }
        }
        // Header or walk problems return here, because the closing-block checks below index blocks
        // and data by positions that only mean something after a clean walk.
        if (issues.Count > 0)
        {
            return new KorfContainer(n, blocks, issues);
        }
        if (blocks.Count < 3)
        {
            issues.Add("fewer than 3 blocks");
            return new KorfContainer(n, blocks, issues);
        }
        KorfBlock end = blocks[^1];
        // Number of blocks the offset table must list: all but the first and the closing block.
        int count = blocks.Count - 2;
        if (end.TypeId != TypeEnd)
        {
            // Only the first failing closing-block check is reported, since each later check
            // relies on the ones before it.
            issues.Add("last block is not FE 00 00 18");
        }
        else if (end.Length != 20 + 4 * count)
        {
            // The closing block holds an 8-byte header, KBEG, one 4-byte offset per counted block,
            // KEND and a 4-byte count, so 3 counted blocks need 8 + 4 + 12 + 4 + 4 = 32 bytes.
            issues.Add($"FE block length {end.Length} != {20 + 4 * count}");
        }
        else if (!IsAscii(data, end.Offset + 8, "KBEG") || !IsAscii(data, n - 8, "KEND"))
        {
            issues.Add("KBEG/KEND markers missing");
        }
        else if (BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(n - 4)) != count)
        {
            issues.Add("count after KEND does not match");
        }
        else
        {
            for (int i = 1; i <= count; i++)
            {
                // Entries start after the closing block's header and KBEG tag; entry i must equal
                // the offset of blocks[i], and the loop stops at the first mismatch.
                uint offset = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(end.Offset + 12 + 4 * (i - 1)));
                if (offset != blocks[i].Offset)
                {
                    issues.Add($"KBEG table entry {i} = 0x{offset:X} but block starts at 0x{blocks[i].Offset:X}");
                    break;
                }
            }
        }
        return new KorfContainer(n, blocks, issues);
    }
    private static bool IsAscii(byte[] d, int pos, string s)
    {
        if (pos < 0 || pos + s.Length > d.Length)
        {
            return false;
        }
        for (int i = 0; i < s.Length; i++)
        {
            if (d[pos + i] != (byte)s[i])
            {
                return false;
            }
        }
        return true;
    }
}
