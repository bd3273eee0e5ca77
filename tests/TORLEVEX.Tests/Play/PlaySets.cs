using System.Buffers.Binary;
using System.Text;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Codec;
using TORLEVEX.Core.Format.Conversion;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Engine;
using TORLEVEX.Tests.Foundation;

namespace TORLEVEX.Tests.Play;

/// <summary>
/// SETs with styles built in code: a Pa4X SET whose STYLE/USER01.STY holds one style (two
/// variations: a drum track and a bass track on a user sound) with OC31-compressed style data and
/// settings, and an encrypted style; its bass sound is a sine sample of the SET's own
/// (USER01.PCG → RAM.KMP → RAM01.PCM). A Pa5X SET holds the same style converted to an STG.
/// </summary>
internal sealed class PlaySets : SetBuilder
{
    public const int Tempo = 96;
    public const int DrumKey = 36, BassKeyA = 40, BassKeyB = 43;
    /// <summary>The sample: a 441 Hz sine (100 frames a period) at 44.1 kHz, root key 60.</summary>
    public const int SampleFrames = 44100, SamplePeriod = 100;
    public static readonly byte[] MultisampleId = [0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88];
    /// <summary>Track sounds: (volume, msb, lsb, program); track 2 plays the SET's user sound 121/64/0.</summary>
    public static readonly (byte Vol, byte Msb, byte Lsb, byte Prog)[] Sounds =
        [(100, 120, 0, 0), (100, 120, 0, 0), (100, 121, 64, 0), (100, 121, 0, 48), (100, 121, 0, 24), (100, 121, 0, 0), (100, 121, 0, 4), (100, 121, 0, 56)];

    public string Pa4x => Path.Combine(Root, "Show.SET");
    public string Pa5x => Path.Combine(Root, "Live.SOLMEREX");

    public PlaySets() : base("torlevex-play-")
    {
        File("Show.SET/STYLE/USER01.STY", Bank(KorfIndexFormat.Fixed24, 0,
            ("Pop Ballad", 2, 0, 0x06000020, Oc31Encoder.Encode(StyleData("Pop Ballad"))),
            ("Pop Ballad", 7, 0, 0x09000220, Oc31Encoder.Encode(Settings())),
            ("Locked", 2, 1, 0x06000060, new byte[32]),
            ("Locked", 7, 1, 0x09000200, Settings())));
        File("Show.SET/SOUND/USER01.PCG", Bank(KorfIndexFormat.Fixed24, 0, ("Sine Bass", 4, 0, 0x10010038, Program())));
        File("Show.SET/MULTISMP/RAM.KMP", Bank(KorfIndexFormat.Fixed24, 0, ("RAM", 5, 0, 0x04010018, Kmp())));
        File("Show.SET/PCM/RAM01.PCM", Bank(KorfIndexFormat.Fixed24, 0, ("Sine", 6, 0, 0x0B000018, Pcm())));
        File("Show.SET/GLOBAL/SETUP.GBL", Encoding.ASCII.GetBytes("model PA4X global setup"));
        File("Live.SOLMEREX/STYLE/BANK01/01 Pop Ballad.STG",
            Pa4xToSolmerex.BuildStyleTree("Pop Ballad", StyleData("Pop Ballad"), Settings(), 0x09000200).Save());
    }

    public static SetItem Style(OpenedSet set, string name) => set.Items(SetCategory.Style).Single(i => i.Name == name);

    private static byte[] U32(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); return b; }

    /// <summary>An event stream: events at absolute ticks, each after its delta, then end of track.</summary>
    private static byte[] Events(int end, params (int Tick, byte[] Data)[] events)
    {
        var s = new List<byte>();
        int at = 0;
        foreach (var (tick, data) in events.Append((end, new byte[] { 0x09, 0x2F, 0, 0 })).OrderBy(e => e.Item1))
        {
            var delta = new List<byte>();
            for (int d = tick - at; d > 0; d >>= 7) delta.Insert(0, (byte)(0x80 | d & 0x7F));
            s.AddRange(delta);
            s.AddRange(data);
            at = tick;
        }
        return [.. s];
    }

    private static (int, byte[])[] Note(int tick, int length, int key) =>
        [(tick, [0x01, (byte)key, 0x80 | 100]), (tick + length, [0x00, (byte)key, 0x80])];

    private static (int, byte[]) Marker(int tick, byte what, byte slot) => (tick, [0x09, 0x7E, 0, 2, what, slot]);

    /// <summary>The plain style block: meta, pattern pool (drum, bass A, bass B) and two one-bar
    /// variations that play the drum on track 0 and a bass (A, then B) on track 2.</summary>
    public static byte[] StyleData(string name)
    {
        const int bar = 1536;
        var meta = Chunk(0x01000008, [(byte)name.Length], Encoding.Latin1.GetBytes(name), new byte[18]);
        var drum = Chunk(0x02000008, Chunk(bar, Events(bar, [.. Note(0, 192, DrumKey), .. Note(768, 192, DrumKey)])));
        byte[] Bass(int key) { var body = Events(bar, Note(0, 700, key)); return Chunk(0x03000008, U32(bar), U32(body.Length), body, [0, 0]); }
        var pool = Chunk(0x02000000, Chunk(0x01000008, [0, 0, 0, 4, 0, 1, 0, 2, 0, 1, 0, 3]), drum, Bass(BassKeyA), Bass(BassKeyB));
        var sounds = Sounds.SelectMany(s => new byte[] { s.Vol, s.Msb, s.Lsb, s.Prog, 0, 0 }).ToArray();
        var playlistEvents = Events(bar, Marker(0, 3, 0), Marker(0, 3, 1), Marker(bar, 4, 0), Marker(bar, 4, 1));
        byte[] Element() => Chunk(0x03000000, Chunk(0x01000008, new byte[4]), Chunk(0x02000008, sounds),
            Chunk(0x04000000, U32(bar), U32(playlistEvents.Length), playlistEvents, [2, 0, 0, 1, 2]));
        return Chunk(0, meta, pool, Element(), Element());
    }

    /// <summary>Flat style settings (version 0, no keyboard groups): saved sounds off, the tempo, and
    /// the eight track rows (sound and volume 100).</summary>
    public static byte[] Settings()
    {
        var d = new byte[421];
        d[3] = 8;
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(4), d.Length - 9);
        d[25] = Tempo;
        for (int t = 0; t < 8; t++)
        {
            int at = 125 + 37 * t;
            (d[at], d[at + 3], d[at + 4], d[at + 6], d[at + 7], d[at + 8]) = (127, Sounds[t].Msb, Sounds[t].Lsb, Sounds[t].Prog, 100, 64);
        }
        return d;
    }

    /// <summary>A one-oscillator program whose first layer names the RAM multisample.</summary>
    private static byte[] Program()
    {
        var d = new byte[186 + 179];
        MultisampleId.CopyTo(d, 186);
        return d;
    }

    /// <summary>RAM.KMP table (page 1,0): one primary sample (RAM01.PCM slot 0, 44.1 kHz, root 60),
    /// one zone over every key, one multisample mapping every key to it.</summary>
    private static byte[] Kmp()
    {
        var d = new byte[10 + 94 + 20 + 166];
        (d[3], d[7], d[9]) = (1, 1, 1);
        int p = 10;
        Encoding.Latin1.GetBytes("Sine").CopyTo(d, p + 63);
        (d[p + 87], d[p + 88]) = (0, 0);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(p + 89), 44100);
        d[p + 93] = 60;
        int z = p + 94;
        (d[z + 3], d[z + 4]) = (127, 60);
        int m = z + 20;
        Encoding.Latin1.GetBytes("Sine MS").CopyTo(d, m + 2);
        d[m + 156] = 1;
        MultisampleId.CopyTo(d, m + 158);
        return d;
    }

    /// <summary>A PCM record: 38-byte header (mono 16-bit, rate, frames, loop) and big-endian samples.</summary>
    private static byte[] Pcm()
    {
        var d = new byte[38 + 2 * SampleFrames];
        BinaryPrimitives.WriteUInt16BigEndian(d.AsSpan(8), 0x0110);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(10), 44100);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(14), SampleFrames);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(22), SamplePeriod);
        BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(26), SampleFrames - 1);
        for (int i = 0; i < SampleFrames; i++)
            BinaryPrimitives.WriteInt16BigEndian(d.AsSpan(38 + 2 * i), (short)(12000 * Math.Sin(2 * Math.PI * i / SamplePeriod)));
        return d;
    }
}
