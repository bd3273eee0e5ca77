using System.Buffers.Binary;
using System.Text;
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Tests.Foundation;

/// <summary>Builds SET folders in a temp folder with the project's own KORF writer.</summary>
internal sealed class SetBuilder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("torlevex-found-").FullName;

    public void Dispose() => Directory.Delete(Root, recursive: true);

    /// <summary>Writes a file under the temp root, creating its folders.</summary>
    public string File(string rel, byte[] data)
    {
        string path = Path.Combine(Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>A KORF bank: one item per (name, kind, slot), all in one bank, with opaque 16-byte payloads.</summary>
    public static byte[] Bank(KorfIndexFormat format, byte bank, params (string Name, byte Kind, byte Slot)[] items)
    {
        var doc = KorfDocument.CreateEmpty(format);
        foreach (var (name, kind, slot) in items)
            doc.Items.Add(new KorfItem(Record(format, name, kind, bank, slot),
                KorfWriter.MakeBlock((uint)kind << 24, Enumerable.Repeat(slot, 16).ToArray()), format));
        return doc.Save();
    }

    /// <summary>An index record: Fixed24 (name[18], kind, bank, slot, subtype, spare) or TLV (tag 2 name, tag 0 kind/bank/slot).</summary>
    public static byte[] Record(KorfIndexFormat format, string name, byte kind, byte bank, byte slot)
    {
        byte[] n = Encoding.Latin1.GetBytes(name);
        if (format == KorfIndexFormat.Fixed24)
        {
            var r = new byte[24];
            n.CopyTo(r, 0);
            r[18] = kind; r[19] = bank; r[20] = slot;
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
}
