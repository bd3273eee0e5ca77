/*
 * Converts Pa5X resource files between bytes and an in-memory tree of named Branch and Leaf nodes.
 * Parse checks the 11-byte Root header and exact size, then ReadNodes recursively splits each
 * payload into child nodes, bounding every node by its parent's end. Save writes the same layout
 * back, building each branch's payload in a scratch stream first so its size can be written before
 * it. Names are read and written as Latin1, so each name byte maps to one character and back.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace TORLEVEX.Core.Format.Pa5x;

/// <summary>
/// Pa5X resource-file parser + serializer: reads a resource file and
/// re-emits it byte-stably, and lets authored trees be written as well.
///
/// Layout: "Root\0"(5), U16BE version, U32BE root size, root payload =
/// Branch/Leaf tree: kind cstring + name cstring + U32BE size + payload
/// (Leaf payload = raw bytes; Branch payload = nested nodes).
/// </summary>
public sealed class Pa5xNode
{
    /// <summary>
    /// Mutable so callers can build or edit trees; leaves are saved from Data and branches from
    /// Children, so the other member is ignored when saving.
    /// </summary>
    public List<Pa5xNode> Children { get; } = [];

    public Pa5xNode(string name, bool isLeaf = false, byte[]? data = null)
    {
        Name = name;
        IsLeaf = isLeaf;
        Data = data ?? [];
    }
    public string Name { get; }
    public bool IsLeaf { get; }
    public byte[] Data { get; }
    /// <summary>
    /// Only direct children are searched, first match wins, comparing names ordinally ignoring
    /// case.
    /// </summary>
    public Pa5xNode? Child(string name) => Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    public Pa5xNode? Find(Func<Pa5xNode, bool> match)
    {
        // Depth-first pre-order: each child is tested before its own subtree, and the node Find is
        // called on is never tested itself.
        foreach (Pa5xNode c in Children)
        {
            if (match(c))
            {
                return c;
            }
            Pa5xNode? r = c.Find(match);
            if (r != null)
            {
                return r;
            }
        }
        return null;
    }
    public string Text => System.Text.Encoding.UTF8.GetString(Data);
}

public sealed class Pa5xTree
{
    private Pa5xTree(ushort version, Pa5xNode root)
    {
        Version = version;
        Root = root;
    }
    /// <summary>Factory for authored trees.</summary>
    public static Pa5xTree Create(ushort version, Pa5xNode root) => new(version, root);

    public ushort Version { get; }
    public Pa5xNode Root { get; }
    public static bool LooksLike(ReadOnlySpan<byte> data) => data.Length >= 11 && data[..5].SequenceEqual("Root\0"u8);
    public static Pa5xTree Load(string path)
    {
        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] data = new byte[fs.Length];
        fs.ReadExactly(data);
        return Parse(data);
    }
    public static Pa5xTree Parse(byte[] data)
    {
        if (!LooksLike(data))
        {
            throw new InvalidDataException("not a Pa5X resource file (no 'Root' header)");
        }
        ushort version = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(5));
        uint rootSize = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(7));
        // Compared as ulong so a root size near uint.MaxValue cannot wrap; the payload must fill
        // the file exactly.
        if (11UL + rootSize != (ulong)data.Length)
        {
            throw new InvalidDataException($"Root size {rootSize} does not match the file ({data.Length - 11})");
        }
        // The root is an unnamed branch of its own; only its children appear in the file.
        Pa5xNode root = new("", false);
        int p = 11;
        ReadNodes(data, ref p, data.Length, root);
        return new Pa5xTree(version, root);
    }
    private static string CStr(byte[] d, ref int p, int end)
    {
        int st = p;
        while (p < end && d[p] != 0)
        {
            p++;
        }
        // Reaching end without a NUL throws; otherwise p ends just past the NUL.
        if (p >= end)
        {
            throw new InvalidDataException("unterminated name");
        }
        string s = System.Text.Encoding.Latin1.GetString(d, st, p - st);
        p++;
        return s;
    }
    private static void ReadNodes(byte[] d, ref int p, int end, Pa5xNode parent)
    {
        while (p < end)
        {
            string kind = CStr(d, ref p, end);
            if (kind != "Branch" && kind != "Leaf")
            {
                throw new InvalidDataException("unknown node kind '" + kind + "'");
            }
            string name = CStr(d, ref p, end);
            if (p + 4 > end)
            {
                throw new InvalidDataException("truncated node size");
            }
            uint size = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p));
            p += 4;
            if ((ulong)p + size > (ulong)end)
            {
                throw new InvalidDataException("node '" + name + "' runs past its parent");
            }
            // The check above keeps p + size within end, so this cast cannot overflow.
            int payloadEnd = p + (int)size;
            if (kind == "Leaf")
            {
                parent.Children.Add(new Pa5xNode(name, true, d[p..payloadEnd]));
            }
            else
            {
                Pa5xNode br = new(name, false);
                // Children are read only up to this node's payload end, so a child cannot spill
                // into a sibling or the parent.
                ReadNodes(d, ref p, payloadEnd, br);
                parent.Children.Add(br);
            }
            // Resyncs to the declared end after each node.
            p = payloadEnd;
        }
    }
    public byte[] Save()
    {
        using MemoryStream ms = new();
        ms.Write("Root\0"u8);
        Span<byte> ver = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(ver, Version);
        ms.Write(ver);
        using MemoryStream body = new();
        foreach (Pa5xNode c in Root.Children)
        {
            WriteNode(body, c);
        }
        WriteU32(ms, (uint)body.Length);
        body.Position = 0;
        body.CopyTo(ms);
        return ms.ToArray();
    }
    private static void WriteNode(Stream s, Pa5xNode n)
    {
        s.Write(n.IsLeaf ? "Leaf\0"u8 : "Branch\0"u8);
        // Latin1 mirrors how CStr read the name, so parsed names round-trip byte for byte.
        s.Write(System.Text.Encoding.Latin1.GetBytes(n.Name));
        s.WriteByte(0);
        if (n.IsLeaf)
        {
            WriteU32(s, (uint)n.Data.Length);
            s.Write(n.Data);
        }
        else
        {
            using MemoryStream body = new();
            foreach (Pa5xNode c in n.Children)
            {
                WriteNode(body, c);
            }
            WriteU32(s, (uint)body.Length);
            body.Position = 0;
            body.CopyTo(s);
        }
    }
    private static void WriteU32(Stream s, uint v)
    {
        Span<byte> b = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, v);
        s.Write(b);
    }
}
