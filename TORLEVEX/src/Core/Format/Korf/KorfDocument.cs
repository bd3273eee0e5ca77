using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using TORLEVEX.Core.Format.Codec;

#nullable enable

namespace TORLEVEX.Core.Format.Korf;

/// <summary>
/// One KORF slot: its index record (name, kind, bank, slot) and the content block it points at.
/// </summary>
public sealed class KorfItem
{
    /// <summary>
    /// Offset of the {kind, bank, slot} triple inside Record. It is 18 for Fixed24, or the data
    /// start of the tag-0 field for TLV. WithBankSlot writes bank at +1 and slot at +2.
    /// </summary>
    private readonly int _kbsOffset;

    public KorfItem(byte[] record, byte[] block, KorfIndexFormat format)
    {
        Record = record;
        Block = block;
        Format = format;

        // Every property is re-read from the record bytes. An edited copy built from changed bytes
        // therefore reports the new values. A TLV record without a length-3 tag-0 field throws
        // here.
        var fields = ReadRecord(record, format);
        Name = fields.Name;
        Kind = fields.Kind;
        Bank = fields.Bank;
        Slot = fields.Slot;
        _kbsOffset = fields.KbsOffset;
    }

    public byte[] Record { get; }
    public byte[] Block { get; }
    public KorfIndexFormat Format { get; }

    // Fields read from the index record.
    public string Name { get; }
    public byte Kind { get; }
    public byte Bank { get; }
    public byte Slot { get; }

    /// <summary>
    /// The first four block bytes, big-endian. A block shorter than four bytes throws.
    /// </summary>
    public uint BlockType => BinaryPrimitives.ReadUInt32BigEndian(Block);
    public string BlockTypeHex => BlockType.ToString("X8");

    // For an uncompressed block this is the sample data itself.
    public ReadOnlySpan<byte> Payload => Block.AsSpan(8);

    // Flag bit 0x20 and the OC3 marker together.
    public bool IsCompressed => (BlockType & 0x20) != 0 && Block.Length >= 12
        && Block[8] == 'O' && Block[9] == 'C' && Block[10] == '3';

    /// <summary>
    /// Four ASCII bytes starting at the OC3 signature, empty when uncompressed. WithContent passes
    /// it back to the encoder so a re-encoded block keeps the same marker.
    /// </summary>
    public string Marker => IsCompressed ? System.Text.Encoding.ASCII.GetString(Block, 8, 4) : "";

    /// <summary>The decoded sample (without container padding).</summary>
    public byte[] Decode()
    {
        // A copy of everything after the 8-byte header, so the caller never holds a view into
        // Block.
        if (!IsCompressed) return Payload.ToArray();
        // The decoder starts at offset 8, the marker, not at the block header.
        var result = Oc31Decoder.Decode(Block, 8, Block.Length - 8);
        if (!result.IsOk)
            throw new InvalidDataException($"{Marker} block does not decode: {result.Status} {result.Error}");
        return result.Data;
    }

    /// <summary>Replaces the sample, keeping everything that identifies the slot.</summary>
    public KorfItem WithContent(byte[] plain)
    {
        // Keeps the slot's representation: compressed slots are re-encoded under their own marker,
        // and uncompressed ones store the plain bytes directly.
        byte[] newBlock = IsCompressed
            ? Oc31Encoder.Encode(plain, Marker)
            : plain;
        // Record and BlockType are reused, so the name, kind, bank, slot and block type stay as
        // they were and only the content changes.
        return new KorfItem(Record, KorfWriter.MakeBlock(BlockType, newBlock), Format);
    }

    /// <summary>Moves the slot to another bank/slot.</summary>
    public KorfItem WithBankSlot(byte bank, byte slot)
    {
        // Cloned so the original item keeps its record untouched. A document still holding that
        // item saves unchanged.
        var r = (byte[])Record.Clone();
        // The kind byte at _kbsOffset is left as it is.
        r[_kbsOffset + 1] = bank;
        r[_kbsOffset + 2] = slot;
        return new KorfItem(r, Block, Format);
    }

    /// <summary>
    /// Renames the slot, keeping the record's length. Latin-1, zero-padded.
    /// </summary>
    public KorfItem WithName(string name)
    {
        var r = (byte[])Record.Clone();
        var (off, len) = NameField(r, Format);
        byte[] bytes = System.Text.Encoding.Latin1.GetBytes(name);
        // Latin-1 is one byte per character, so the limit is in characters too. A Fixed24 name of
        // 18 characters fits and 19 throws.
        if (bytes.Length > len)
            throw new ArgumentException($"name longer than {len} bytes", nameof(name));
        // Clearing first leaves a shorter name zero-padded, which the reader's TrimEnd('\0')
        // strips again.
        r.AsSpan(off, len).Clear();
        bytes.CopyTo(r, off);
        return new KorfItem(r, Block, Format);
    }

    // Where the name field lives. Fixed24: the first 18 bytes. TLV: the tag-2 field.
    private static (int Offset, int Length) NameField(byte[] r, KorfIndexFormat format)
    {
        if (format == KorfIndexFormat.Fixed24) return (0, 18);
        // Offset 0 holds the byte length after that word and offset 2 the field count, so fields
        // begin at 4.
        int fields = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(2));
        int pos = 4;
        // The pos + 4 bound ends the walk at the record end instead of reading past it.
        for (int i = 0; i < fields && pos + 4 <= r.Length; i++)
        {
            ushort tag = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(pos));
            int len = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(pos + 2));
            if (tag == 2) return (pos + 4, len);
            pos += 4 + len;
        }
        throw new InvalidDataException("TLV record has no name field");
    }

    /// <summary>True when both items hold the same block bytes.</summary>
    public bool SameBlock(KorfItem other)
    {
        // Compares whole blocks including the 8-byte header, so the same payload under another
        // block type counts as different.
        return Block.AsSpan().SequenceEqual(other.Block);
    }

    // Fixed24: name, kind, bank and slot at fixed offsets. TLV: the name is the tag-2 field, and
    // kind/bank/slot is located by its (tag 0, len 3) signature.
    private static (string Name, byte Kind, byte Bank, byte Slot, int KbsOffset) ReadRecord(byte[] r, KorfIndexFormat format)
    {
        if (format == KorfIndexFormat.Fixed24)
        {
            if (r.Length != 24) throw new InvalidDataException("Fixed24 record must be 24 bytes");
            // Trailing zero padding is trimmed: "Kick" followed by 14 zero bytes reads as "Kick".
            string name = System.Text.Encoding.Latin1.GetString(r, 0, 18).TrimEnd('\0');
            // Bytes 21 to 23 are not exposed here but remain in Record, so saving reproduces them.
            return (name, r[18], r[19], r[20], 18);
        }

        string n = "";
        // -1 means not found, so a missing triple throws below instead of being read from offset
        // 0.
        int kbs = -1;
        int fields = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(2));
        int pos = 4;
        for (int i = 0; i < fields && pos + 4 <= r.Length; i++)
        {
            int tag = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(pos));
            int len = BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(pos + 2));
            int dp = pos + 4;
            if (tag == 2)
            {
                n = System.Text.Encoding.Latin1.GetString(r, dp, len).TrimEnd('\0');
            }
            else if (tag == 0 && len == 3)
            {
                // If several tag-0 fields of length 3 occur, the last one wins.
                kbs = dp;
            }
            pos = dp + len;
        }
        if (kbs < 0) throw new InvalidDataException("TLV record has no kind/bank/slot field");
        return (n, r[kbs], r[kbs + 1], r[kbs + 2], kbs);
    }
}

/// <summary>
/// A parsed KORF document: header block, index block, content blocks. Parsing delegates container and
/// index work to the strict reader (<see cref="KorfContainer"/> and <see cref="KorfIndex"/>), which
/// hard-fails on any mismatch instead of dropping or guessing. Saving reassembles every block in its
/// original order, so an unmodified document saves byte-for-byte.
/// </summary>
public sealed class KorfDocument
{
    private KorfDocument(byte[] headerBlock, uint indexType, KorfIndexFormat format, List<KorfItem> items)
    {
        HeaderBlock = headerBlock;
        IndexType = indexType;
        Format = format;
        Items = items;
    }

    public byte[] HeaderBlock { get; }
    public uint IndexType { get; }
    public KorfIndexFormat Format { get; }
    public List<KorfItem> Items { get; }

    /// <summary>Shared by every slot, or null.</summary>
    public byte? Bank => Items.Select(i => i.Bank).Distinct().ToList() is { Count: 1 } b ? b[0] : null;

    /// <summary>
    /// Every item in the slot; more than one block can share a slot.
    /// </summary>
    public IEnumerable<KorfItem> At(int slot) => Items.Where(i => i.Slot == slot);

    /// <summary>
    /// Matches the slot number in any bank.
    /// </summary>
    public bool IsSlotUsed(int slot) => Items.Any(i => i.Slot == slot);

    /// <summary>Index block type for a format.</summary>
    public static uint IndexTypeFor(KorfIndexFormat format) => format switch
    {
        KorfIndexFormat.Fixed24 => 0x05000018,
        KorfIndexFormat.Tlv => 0x05010018,
        KorfIndexFormat.TlvCompact => 0x05010118,
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    /// <summary>
    /// An empty document in the standard header shell.
    /// </summary>
    public static KorfDocument CreateEmpty(KorfIndexFormat format) =>
        new(KorfWriter.StandardHeaderBlock.ToArray(), IndexTypeFor(format), format, []);

    /// <summary>
    /// An empty document carrying a copy of an existing file's header block.
    /// </summary>
    public static KorfDocument CreateEmpty(KorfIndexFormat format, byte[] headerBlock) =>
        new((byte[])headerBlock.Clone(), IndexTypeFor(format), format, []);

    public static KorfDocument Parse(byte[] data)
    {
        var container = KorfContainer.Parse(data);
        if (!container.IsValid)
            throw new InvalidDataException("KORF container: " + string.Join("; ", container.Issues));

        var index = KorfIndex.Parse(data, container);
        if (!index.IsValid)
            throw new InvalidDataException("KORF index: " + string.Join("; ", index.Issues));

        // Block 0 is the header and block 1 the index. The validity checks above guarantee at
        // least three blocks.
        var headerBlock = container.Blocks[0];
        var indexBlock = container.Blocks[1];
        var content = container.ContentBlocks.ToList();

        var items = new List<KorfItem>(content.Count);
        // Records and content blocks pair up by position. KorfIndex rejects a count mismatch, so
        // Records[i] always exists.
        for (int i = 0; i < content.Count; i++)
        {
            var b = content[i];
            // Range slicing copies, so items do not share memory with data.
            items.Add(new KorfItem(index.Records[i].Raw,
                data[b.Offset..(b.Offset + b.Length)], index.Format));
        }

        return new KorfDocument(
            data[headerBlock.Offset..(headerBlock.Offset + headerBlock.Length)],
            indexBlock.TypeId, index.Format, items);
    }

    public static KorfDocument Load(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The whole file is held in memory. ReadExactly throws if fewer bytes arrive than the
        // reported length.
        var buf = new byte[fs.Length];
        fs.ReadExactly(buf);
        return Parse(buf);
    }

    /// <summary>
    /// Reassembles the container: header, index regenerated from the current records, then every
    /// content block in order. Unmodified records and blocks reproduce the original bytes.
    /// </summary>
    public byte[] Save()
    {
        int totalRecords = Items.Sum(i => i.Record.Length);
        var indexData = new byte[totalRecords];
        int p = 0;
        foreach (var item in Items)
        {
            // Mixed formats would produce an index block whose type word contradicts its records.
            if (item.Format != Format)
                throw new InvalidOperationException($"record format {item.Format} does not match file format {Format}");
            item.Record.CopyTo(indexData, p);
            p += item.Record.Length;
        }

        // IndexType is the value read from the file, not recomputed, so an unchanged document
        // writes back the same type word.
        byte[] indexBlock = KorfWriter.MakeBlock(IndexType, indexData);
        // Header first, index second, then content in Items order. That order pairs each block
        // with its record on the next Parse.
        var blocks = new List<byte[]>(Items.Count + 2) { HeaderBlock, indexBlock };
        blocks.AddRange(Items.Select(i => i.Block));
        return KorfWriter.Build(blocks);
    }
}
