using System.Buffers.Binary;
using System.Text;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Engine;

namespace TORLEVEX.Tests.Foundation;

/// <summary>Builds SET folders in a temp folder with the project's own KORF writer.</summary>
internal class SetBuilder(string prefix = "torlevex-found-") : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory(prefix).FullName;

    public void Dispose() => Directory.Delete(Root, recursive: true);

    /// <summary>Writes a file under the temp root, creating its folders.</summary>
    public string File(string rel, byte[] data)
    {
        string path = Path.Combine(Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>The SET as the program opens it, without the demo check of <see cref="OpenedSet.Open"/>.</summary>
    public static OpenedSet Open(string root) => new(SetCatalog.Load(root));

    /// <summary>A KORF bank: one item per (name, kind, slot), all in one bank, with opaque 16-byte payloads.</summary>
    public static byte[] Bank(KorfIndexFormat format, byte bank, params (string Name, byte Kind, byte Slot)[] items)
        => Bank(format, bank, items.Select(i => (i.Name, i.Kind, i.Slot, (uint)i.Kind << 24, Enumerable.Repeat(i.Slot, 16).ToArray())).ToArray());

    /// <summary>A KORF bank of one bank: an item per (name, kind, slot, block type, payload).</summary>
    public static byte[] Bank(KorfIndexFormat format, byte bank, params (string Name, byte Kind, byte Slot, uint Type, byte[] Data)[] items)
    {
        var doc = KorfDocument.CreateEmpty(format);
        foreach (var (name, kind, slot, type, data) in items)
            doc.Items.Add(new KorfItem(Record(format, name, kind, bank, slot, type), KorfWriter.MakeBlock(type, data), format));
        return doc.Save();
    }

    /// <summary>An index record: Fixed24 (name[18], kind, bank, slot, subtype (block type bits 16..8), spare) or TLV
    /// (tag 2 name, tag 0 kind/bank/slot).</summary>
    public static byte[] Record(KorfIndexFormat format, string name, byte kind, byte bank, byte slot, uint type = 0)
    {
        byte[] n = Encoding.Latin1.GetBytes(name);
        if (format == KorfIndexFormat.Fixed24)
        {
            var r = new byte[24];
            n.CopyTo(r, 0);
            r[18] = kind; r[19] = bank; r[20] = slot; r[21] = (byte)(type >> 16); r[22] = (byte)(type >> 8);
            return r;
        }
        var t = new byte[4 + 4 + n.Length + 4 + 3];
        BinaryPrimitives.WriteUInt16BigEndian(t, (ushort)(t.Length - 2));
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(2), 2);
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(4), 2);
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(6), (ushort)n.Length);
        n.CopyTo(t, 8);
        int p = 8 + n.Length;
        BinaryPrimitives.WriteUInt16BigEndian(t.AsSpan(p + 2), 3);
        t[p + 4] = kind; t[p + 5] = bank; t[p + 6] = slot;
        return t;
    }

    /// <summary>A big-endian chunk: tag, body length, then the parts as its body.</summary>
    protected static byte[] Chunk(uint tag, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        var c = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(c, tag);
        BinaryPrimitives.WriteInt32BigEndian(c.AsSpan(4), body.Length);
        body.CopyTo(c, 8);
        return c;
    }
}
