using System.Buffers.Binary;
using TORLEVEX.Core.Format.Codec;
using TORLEVEX.Core.Format.Conversion;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Tests.Foundation;

namespace TORLEVEX.Tests.Converter;

/// <summary>SET folders for the convert tests, built in a temp folder with the project's KORF writer.</summary>
internal sealed class ConvertSets() : SetBuilder("torlevex-convert-")
{
    public const KorfIndexFormat Tlv = KorfIndexFormat.Tlv;

    /// <summary>Block type of a flat (version 0) settings block, as styles and keyboard sets store it.</summary>
    public const uint FlatSettingsType = 0x09000200;

    public string Path(string rel) => System.IO.Path.Combine(Root, rel);

    /// <summary>A KORF bank file of one bank: an item per (name, kind, slot, block type, payload).</summary>
    public string Bank(string rel, byte bank, params (string Name, byte Kind, byte Slot, uint Type, byte[] Data)[] items)
        => File(rel, Bank(Tlv, bank, items));

    /// <summary>
    /// A flat settings block (version 0) with one keyboard group: rows 0-7 are the style tracks, rows 8-11 the
    /// four keyboard parts (full key and velocity range, volume 100). Rows not given play 121/0/0.
    /// </summary>
    public static byte[] Settings(params (int Row, byte Msb, byte Lsb, byte Program)[] sounds)
    {
        var d = new byte[125 + 296 + 261];
        d[3] = 8;
        d[20] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(4), (uint)(d.Length - 9));
        for (int row = 0; row < 12; row++)
        {
            int o = row < 8 ? 125 + row * 37 : 125 + 296 + 113 + (row - 8) * 37;
            (byte msb, byte lsb, byte program) = (121, 0, 0);
            foreach (var s in sounds.Where(s => s.Row == row))
                (msb, lsb, program) = (s.Msb, s.Lsb, s.Program);
            (d[o], d[o + 2], d[o + 3], d[o + 4], d[o + 6], d[o + 7]) = (127, 127, msb, lsb, program, 100);
        }
        return d;
    }

    /// <summary>A style (or pad) sequence block: the name chunk and an empty pattern pool, no element.</summary>
    public static byte[] Sequence(string name)
    {
        var meta = new byte[1 + name.Length + 18];
        meta[0] = (byte)name.Length;
        System.Text.Encoding.Latin1.GetBytes(name).CopyTo(meta, 1);
        byte[] pool = Chunk(0x01000008, [0, 0, 0, 0]);
        return [.. new byte[8], .. Chunk(0x01000008, meta), .. Chunk(0x02000000, pool)];
    }

    /// <summary>A Pa4X SET with one style (settings playing <paramref name="styleSound"/> on track 0), one pad
    /// and one keyboard set, plus a sound bank with the given programs.</summary>
    public string Pa4x(string name, (byte Msb, byte Lsb, byte Program) styleSound, params (string Name, byte Slot)[] sounds)
    {
        // Style blocks are stored OC31-compressed (flag 0x20 in the block type), as the keyboard writes them.
        Bank($"{name}/STYLE/USER01.STY", 0x10,
            ("Pop", 2, 0, 0x06000020, Oc31Encoder.Encode(Sequence("Pop"))),
            ("Pop", 7, 0, FlatSettingsType | 0x20, Oc31Encoder.Encode(Settings((0, styleSound.Msb, styleSound.Lsb, styleSound.Program)))));
        Bank($"{name}/PAD/USER01.PAD", 0x20, ("Hit", 9, 0, 0x0C000000, Sequence("Hit")));
        Bank($"{name}/KEYBOARDSET/USER01.PRF", 1, ("Stage", 1, 0, FlatSettingsType, Settings((8, 121, 64, 3))));
        Bank($"{name}/SOUND/USER01.PCG", 9, sounds.Select(s => (s.Name, (byte)4, s.Slot, 0x04000000u, new byte[16])).ToArray());
        return Path(name);
    }

    /// <summary>A Pa5X SET with one style whose Var 1 drum clip plays the given keys, one per quarter note, and a Pa4X
    /// format sound bank.</summary>
    public string Pa5x(string name, params int[] drumKeys)
    {
        var notes = drumKeys.Select((k, i) => new StyleSequence.Note(i * 384, 192, 0, k, 100));
        var clip = new Pa5xNode("Drum.pdc");
        clip.Children.Add(new Pa5xNode("Main.mid", true, SmfWriter.WriteClip(9, 120, 0, 0, 100, null, 120, notes, 1536)));
        var scene = new Pa5xNode("Var1.scn");
        scene.Children.Add(clip);
        var ssn = new Pa5xNode("Main.ssn");
        ssn.Children.Add(scene);
        var stc = new Pa5xNode("Pop.stc");
        stc.Children.Add(ssn);
        var root = new Pa5xNode("");
        root.Children.Add(stc);
        File($"{name}/STYLE/BANK01/Pop.stg", Pa5xTree.Create(256, root).Save());
        // Lower case, as the keyboard writes a Pa5X SET's file names.
        Bank($"{name}/SOUND/user01.pcg", 9, ("Piano", 4, 0, 0x04000000u, new byte[16]));
        return Path(name);
    }

    /// <summary>
    /// MULTISMP/RAM.KMP in the verified layout (sub types 5/0) and PCM/RAM01.PCM: three samples with 200, 300 and
    /// 400 bytes of audio in PCM slots 0-2, the first stored compressed. A multisample zone plays sample 0, a drum
    /// sample plays sample 1; sample 2 is used by nothing.
    /// </summary>
    public void Samples(string name)
    {
        var primaries = Enumerable.Range(0, 3).Select(i =>
        {
            var raw = new byte[111];
            System.Text.Encoding.Latin1.GetBytes("Sample" + i).CopyTo(raw, 80);
            raw[96 + 7] = (byte)(i + 1);       // the sample id
            (raw[104], raw[105]) = (0, (byte)i); // PCM bank (RAM01.PCM) and slot
            return new KmpPrimarySample(i, "Sample" + i, raw[96..104], 0, (byte)i, 0, 60, raw);
        }).ToList();
        byte[] drum = new byte[48];
        (drum[1], drum[2], drum[3]) = (1, 0xFF, 0xFF);
        var zone = new KmpZone(0, 0, 0, 127, 60, new byte[20]);
        var ms = new KmpMultisample(0, 0, "Multi", 0, 1, [0, 0, 0, 0, 0, 0, 0, 9], new byte[128], new byte[10], 0);
        byte[] table = TORLEVEX.Core.Format.Engine.KmpManagerCore.BuildDecodedPayload(primaries,
            [new KmpDrumSample(0, "Kick", new byte[8], drum)], [zone], [ms], 5, 0, 3);
        Bank($"{name}/MULTISMP/RAM.KMP", 0, ("RAM", 0, 0, 0x00050000, table));
        byte[] Audio(int length, bool compressed)
        {
            var d = new byte[length];
            (d[8], d[9]) = compressed ? ((byte)1, (byte)0x80) : ((byte)1, (byte)16);
            return d;
        }
        Bank($"{name}/PCM/RAM01.PCM", 0, ("S0", 0, 0, 0, Audio(200, true)), ("S1", 0, 1, 0, Audio(300, false)), ("S2", 0, 2, 0, Audio(400, false)));
    }
}
