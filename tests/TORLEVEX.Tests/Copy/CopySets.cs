using System.Buffers.Binary;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Codec;
using TORLEVEX.Core.Format.Conversion;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Engine;
using TORLEVEX.Tests.Foundation;

namespace TORLEVEX.Tests.Copy;

/// <summary>SET folders for the copy tests, built in a temp folder with the project's KORF writer.</summary>
internal sealed class CopySets() : SetBuilder("torlevex-copy-")
{
    /// <summary>The full path of <paramref name="rel"/>, its folder made.</summary>
    public string Dir(string rel) => Directory.CreateDirectory(Path.Combine(Root, rel)).FullName;

    /// <summary>Writes a KORF bank at <paramref name="rel"/> under the temp root.</summary>
    public string Bank(string rel, KorfIndexFormat format, byte bank, params (string Name, byte Kind, byte Slot, byte[]? Data)[] items)
        => File(rel, Bank(format, bank, items.Select(i =>
        {
            byte[] payload = i.Data ?? Enumerable.Repeat(i.Slot, 16).ToArray();
            // Style settings are stored compressed, as the keyboard writes them.
            return i.Kind == KorfKind.StyleHeader
                ? (i.Name, i.Kind, i.Slot, (uint)i.Kind << 24 | 0x20, Oc31Encoder.Encode(payload))
                : (i.Name, i.Kind, i.Slot, (uint)i.Kind << 24, payload);
        }).ToArray()));

    /// <summary>A Pa5X SET: the standard folders, a sound bank and an empty sample library.</summary>
    public string Solmerex(string name, params (string Name, byte Slot)[] sounds)
    {
        foreach (var f in NewSetService.Pa5xFolders) Dir(Path.Combine(name, f));
        Bank(Path.Combine(name, "SOUND", "USER01.PCG"), KorfIndexFormat.Tlv, 9,
            sounds.Select(s => (s.Name, KorfKind.Sound, s.Slot, (byte[]?)null)).ToArray());
        Bank(Path.Combine(name, "MULTISMP", "RAM.KMP"), KorfIndexFormat.Tlv, 0, ("RAM", 0, 0, [1, 3, .. new byte[16]]));
        return Path.Combine(Root, name);
    }

    /// <summary>A Pa5X style or pad file at <paramref name="rel"/>: one clip whose Main.mid plays the given sound.</summary>
    public string Clip(string rel, byte msb, byte lsb, byte program)
    {
        var clip = new Pa5xNode("Clip.pdc");
        clip.Children.Add(new Pa5xNode("Main.mid", true, SmfWriter.WriteClip(0, msb, lsb, program, null, null, 120, [], 1536)));
        var root = new Pa5xNode("");
        root.Children.Add(clip);
        return File(rel, Pa5xTree.Create(256, root).Save());
    }

    /// <summary>A style settings block (flat layout, no keyboard groups) whose style tracks play the given sounds.</summary>
    public static byte[] Settings(params (int Track, byte Msb, byte Lsb, byte Program)[] rows)
    {
        var d = new byte[125 + 8 * 37];
        d[3] = 8;
        BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(4), (uint)(d.Length - 9));
        foreach (var (track, msb, lsb, program) in rows)
        {
            int o = 125 + track * 37;
            (d[o + 3], d[o + 4], d[o + 6]) = (msb, lsb, program);
        }
        return d;
    }

    /// <summary>Name and kind of each item of a bank file, by slot.</summary>
    public static ILookup<int, (string Name, byte Kind)> Items(string path)
        => KorfDocument.Load(path).Items.ToLookup(i => (int)i.Slot, i => (i.Name, i.Kind));

    /// <summary>A new-folder output under the temp root.</summary>
    public OutputOptions NewFolder() => new(OutputMode.NewFolder, Dir("out"));
}
