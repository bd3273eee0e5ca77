using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Korf;

/// <summary>
/// Writes the KORF container that <see cref="KorfContainer"/> reads: magic, body size, the blocks in
/// order, then the end block with the KBEG offset table, KEND and the block count.
/// </summary>
public static class KorfWriter
{
    /// <summary>
    /// The header block of a new file: type 02 00 00 18, a 12-byte payload with "KORF" at payload
    /// offset 7 (file offset 23). The other payload bytes are zero.
    /// </summary>
    public static ReadOnlySpan<byte> StandardHeaderBlock =>
    [
        0x02, 0x00, 0x00, 0x18, 0x00, 0x00, 0x00, 0x0C,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, (byte)'K', (byte)'O', (byte)'R', (byte)'F', 0x00,
    ];

    /// <summary>One block: u32BE type, u32BE payload length, the payload.</summary>
    public static byte[] MakeBlock(uint type, byte[] payload)
    {
        var block = new byte[8 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(block, type);
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(4), (uint)payload.Length);
        payload.CopyTo(block, 8);
        return block;
    }

    /// <summary>
    /// The whole file from its blocks (header, index, content...). The end block lists the offsets
    /// of every block after the header.
    /// </summary>
    public static byte[] Build(IReadOnlyList<byte[]> blocks)
    {
        int count = blocks.Count - 1;
        int endOffset = 8 + blocks.Sum(b => b.Length);
        var file = new byte[endOffset + 20 + 4 * count];
        file[0] = 0x01; file[2] = 0x01; file[3] = 0x14;
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(4), (uint)(file.Length - 8));

        int pos = 8;
        var offsets = new int[blocks.Count];
        for (int i = 0; i < blocks.Count; i++)
        {
            offsets[i] = pos;
            blocks[i].CopyTo(file, pos);
            pos += blocks[i].Length;
        }

        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(pos), KorfContainer.TypeEnd);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(pos + 4), (uint)(12 + 4 * count));
        "KBEG"u8.CopyTo(file.AsSpan(pos + 8));
        pos += 12;
        for (int i = 1; i <= count; i++, pos += 4)
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(pos), (uint)offsets[i]);
        "KEND"u8.CopyTo(file.AsSpan(pos));
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(pos + 4), (uint)count);
        return file;
    }
}
