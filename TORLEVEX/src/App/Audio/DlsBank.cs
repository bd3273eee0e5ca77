using System.Buffers.Binary;
using System.Text;

namespace TORLEVEX.App.Audio;

/// <summary>
/// Reader for a DLS level 1 bank (the Windows General MIDI bank, gm.dls): the instruments
/// (<c>lins</c>) with their key regions, the pool table (<c>ptbl</c>) and the waves
/// (<c>wvpl</c>). A region's own sample info (<c>wsmp</c>) wins over its wave's.
/// </summary>
public sealed class DlsBank
{
    /// <summary>One wave ready to play.</summary>
    /// <param name="Pcm">16-bit mono samples (the left channel of a stereo wave).</param>
    /// <param name="Rate">The sample rate.</param>
    /// <param name="UnityNote">The key that plays the wave at its own pitch.</param>
    /// <param name="FineTune">Cents the player subtracts from the pitch.</param>
    /// <param name="AttenuationCb">Attenuation in 1/65536 centibels.</param>
    /// <param name="LoopStart">Loop start frame, -1 when the wave does not loop.</param>
    /// <param name="LoopLength">Loop length in frames.</param>
    public sealed record Wave(short[] Pcm, int Rate, int UnityNote, int FineTune, int AttenuationCb, int LoopStart, int LoopLength);

    private sealed record SampleInfo(int UnityNote, int FineTune, int Attenuation, int LoopStart, int LoopLength);
    private sealed record Region(int KeyLow, int KeyHigh, int WaveIndex, SampleInfo? Info);
    private sealed record Instrument(bool Drum, int Bank, int Program, List<Region> Regions);
    private sealed record PoolWave(short[] Left, short[]? Right, int Rate, SampleInfo? Info);

    private readonly List<Instrument> _instruments = [];
    private readonly List<PoolWave?> _waves = [];

    /// <summary>Where Windows keeps its General MIDI bank.</summary>
    private static string WindowsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "drivers", "gm.dls");

    private static readonly Lazy<DlsBank?> WindowsBank = new(LoadWindows);

    /// <summary>The Windows General MIDI bank, read once on first use (it is not changed after it is
    /// read); null when this machine has none or it cannot be read.</summary>
    public static DlsBank? Windows => WindowsBank.Value;

    private static DlsBank? LoadWindows()
    {
        var path = WindowsPath;
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return null;
        try { return Load(path); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Reads a DLS file.</summary>
    private static DlsBank Load(string path) => Parse(File.ReadAllBytes(path));

    /// <summary>Reads a DLS image.</summary>
    internal static DlsBank Parse(byte[] d)
    {
        if (d.Length < 12 || Id(d, 0) != "RIFF" || Id(d, 8) != "DLS ")
            throw new InvalidDataException("Not a DLS file.");
        var bank = new DlsBank();
        int end = (int)Math.Min(d.Length, 8L + BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4)));
        List<int> cues = [];
        int wvpl = -1, wvplEnd = -1;
        foreach (var (id, o, size) in Chunks(d, 12, end))
        {
            if (id == "ptbl" && size >= 8)
            {
                int head = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o));
                int count = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + 4));
                for (int i = 0; i < count && o + head + 4 * i + 4 <= o + size; i++)
                    cues.Add((int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + head + 4 * i)));
            }
            else if (id == "LIST" && size >= 4 && Id(d, o) == "lins")
            {
                foreach (var (iid, io, isize) in Chunks(d, o + 4, o + size))
                    if (iid == "LIST" && isize >= 4 && Id(d, io) == "ins ") bank.ReadInstrument(d, io + 4, io + isize);
            }
            else if (id == "LIST" && size >= 4 && Id(d, o) == "wvpl")
                (wvpl, wvplEnd) = (o + 4, o + size);
        }
        // Each cue is the offset of a wave's LIST chunk from the start of the pool's data.
        foreach (int cue in cues)
            bank._waves.Add(wvpl >= 0 && wvpl + cue + 12 <= wvplEnd && Id(d, wvpl + cue) == "LIST"
                ? ReadWave(d, wvpl + cue + 12, (int)Math.Min(wvplEnd, wvpl + cue + 8L + BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(wvpl + cue + 4))))
                : null);
        return bank;
    }

    /// <summary>The wave a key of a melodic program (bank 0) or a drum kit plays, with its right
    /// channel when the wave is stereo; null when the bank has no such instrument or region.</summary>
    public (Wave Wave, short[]? Right)? Find(bool drum, int program, int key)
    {
        var ins = _instruments.FirstOrDefault(i => i.Drum == drum && i.Program == program && (drum || i.Bank == 0))
            ?? _instruments.FirstOrDefault(i => i.Drum == drum && i.Program == program)
            ?? (drum ? _instruments.FirstOrDefault(i => i.Drum) : null);
        var region = ins?.Regions.FirstOrDefault(r => key >= r.KeyLow && key <= r.KeyHigh);
        if (region is null || region.WaveIndex < 0 || region.WaveIndex >= _waves.Count || _waves[region.WaveIndex] is not { } w)
            return null;
        var info = region.Info ?? w.Info ?? new SampleInfo(60, 0, 0, -1, 0);
        return (new Wave(w.Left, w.Rate, info.UnityNote, info.FineTune, info.Attenuation, info.LoopStart, info.LoopLength), w.Right);
    }

    private void ReadInstrument(byte[] d, int o, int end)
    {
        Instrument? ins = null;
        foreach (var (id, co, size) in Chunks(d, o, end))
        {
            if (id == "insh" && size >= 12)
            {
                uint bankWord = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(co + 4));
                ins = new((bankWord & 0x80000000u) != 0, (int)(bankWord & 0x7F7F),
                    (int)(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(co + 8)) & 0x7F), []);
            }
            else if (id == "LIST" && size >= 4 && Id(d, co) == "lrgn" && ins is not null)
            {
                foreach (var (rid, ro, rsize) in Chunks(d, co + 4, co + size))
                    if (rid == "LIST" && rsize >= 4 && Id(d, ro) == "rgn ") ins.Regions.Add(ReadRegion(d, ro + 4, ro + rsize));
            }
        }
        if (ins is not null) _instruments.Add(ins);
    }

    private static Region ReadRegion(byte[] d, int o, int end)
    {
        int low = 0, high = 127, wave = -1;
        SampleInfo? info = null;
        foreach (var (id, co, size) in Chunks(d, o, end))
        {
            if (id == "rgnh" && size >= 4)
                (low, high) = (BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(co)), BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(co + 2)));
            else if (id == "wsmp") info = ReadSampleInfo(d, co, size);
            else if (id == "wlnk" && size >= 12) wave = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(co + 8));
        }
        return new(low, high, wave, info);
    }

    private static SampleInfo? ReadSampleInfo(byte[] d, int o, int size)
    {
        if (size < 20) return null;
        int head = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o));
        int unity = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o + 4));
        int fine = BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(o + 6));
        int attenuation = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(o + 8));
        int loops = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + 16));
        int loopStart = -1, loopLength = 0;
        if (loops > 0 && head + 16 <= size)
        {
            loopStart = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + head + 8));
            loopLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + head + 12));
        }
        // The bank's fine tune raises the pitch; the player subtracts, so the sign is turned.
        return new(unity is >= 0 and <= 127 ? unity : 60, -fine, attenuation, loopStart, loopLength);
    }

    private static PoolWave? ReadWave(byte[] d, int o, int end)
    {
        int channels = 1, rate = 22050, bits = 16;
        SampleInfo? info = null;
        (int Offset, int Size)? data = null;
        foreach (var (id, co, size) in Chunks(d, o, end))
        {
            if (id == "fmt " && size >= 16)
            {
                channels = Math.Max(1, (int)BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(co + 2)));
                rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(co + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(co + 14));
            }
            else if (id == "wsmp") info = ReadSampleInfo(d, co, size);
            else if (id == "data") data = (co, size);
        }
        if (data is not { } pcm || bits is not (8 or 16) || rate is < 1000 or > 192000) return null;
        int bytes = bits / 8, frames = pcm.Size / (bytes * channels);
        var left = new short[frames];
        var right = channels > 1 ? new short[frames] : null;
        for (int n = 0; n < frames; n++)
        {
            int p = pcm.Offset + n * bytes * channels;
            left[n] = Sample(d, p, bits);
            if (right is not null) right[n] = Sample(d, p + bytes, bits);
        }
        return new(left, right, rate, info);
    }

    // 8-bit DLS samples are unsigned; 16-bit ones signed little-endian.
    private static short Sample(byte[] d, int p, int bits)
        => bits == 8 ? (short)((d[p] - 128) << 8) : BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(p));

    private static string Id(byte[] d, int o) => o + 4 <= d.Length ? Encoding.ASCII.GetString(d, o, 4) : "";

    /// <summary>RIFF chunks between two offsets: id, body offset and body size (bodies pad to even).</summary>
    private static IEnumerable<(string Id, int Offset, int Size)> Chunks(byte[] d, int o, int end)
    {
        while (o + 8 <= end)
        {
            int size = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o + 4)));
            if (o + 8L + size > end) yield break;
            yield return (Id(d, o), o + 8, size);
            o += 8 + size + (size & 1);
        }
    }
}
