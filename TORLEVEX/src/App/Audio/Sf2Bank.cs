using System.Runtime.InteropServices;
using System.Buffers.Binary;
using System.Text;

namespace TORLEVEX.App.Audio;

/// <summary>
/// Minimal SoundFont 2 (.sf2) reader: the RIFF layout (INAM, the sdta smpl
/// 16-bit sample data, and the pdta hydra: phdr preset headers, pbag/pgen preset zones,
/// inst/ibag/igen instruments). Melodic presets and drum kits (bank 128) resolve to
/// the same `DlsBank.Wave` voice the synths already play: root note, tuning in cents,
/// the 0.4 dB-per-cB attenuation scale (x 65536), and the sample's loop when the
/// zone asks for one.
///
/// Streams directly off the file (seek + read of each sample header's range, identical
/// ranges read once), so the sm24 chunk and ROM samples are never read.
/// </summary>
public sealed class Sf2Bank
{
    public const string FileName = "TORLEVEX-Korg.sf2";
    public long SampleFrames { get; }

    /// <summary>Number of playable presets.</summary>
    public int PresetCount => _presets.Count;

    /// <summary>True when the bank provides its own drum kits (bank 128, or 120/127 in a
    /// bank without any bank-128 presets).</summary>
    public bool HasDrumKits => _presets.Keys.Any(k => IsDrumBank(k.Bank));

    /// <summary>Distinct melodic preset numbers (count varies by bank).</summary>
    public int MelodicPrograms => _presets.Keys
        .Where(k => !IsDrumBank(k.Bank) && k.Bank < FirstAddressBank)
        .Select(k => k.Program).Distinct().Count();

    /// <summary>One preset: bank, program and name.</summary>
    public sealed record PresetInfo(int Bank, int Program, string Name);
    public IReadOnlyList<PresetInfo> Presets => _presets.Values
        .OrderBy(p => p.Bank).ThenBy(p => p.Program)
        .Select(p => new PresetInfo(p.Bank, p.Program, p.Name)).ToList();
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory,
        "SoundFonts", FileName);

    /// <summary>Larger files are refused.</summary>
    public const long MaxFileBytes = 2_000_000_000;
    private const int MaxPdtaBytes = 64 << 20;
    private const int SampleHeaderSize = 46;
    public const double MinReleaseMs = 80;
    public const double MaxReleaseMs = 1500;
    private static Sf2Bank? _default;
    private static bool _tried;

    /// <summary>The shared bank, loaded once on first use; null when the file is
    /// absent or cannot be read.</summary>
    public static Sf2Bank? Default
    {
        get
        {
            // After the first attempt the result is final; a failed load is never retried.
            if (_tried) return _default;
            _tried = true;
            try
            {
                _default = File.Exists(DefaultPath) ? Load(DefaultPath) : null;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException
                                           or UnauthorizedAccessException or OutOfMemoryException)
            { _default = null; }   // corrupt/oversized bank: the synths keep their own sample banks
            return _default;
        }
    }

    public static Sf2Bank Load(string path, IProgress<double>? progress = null,
                               CancellationToken cancel = default)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                      FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        return Load(fs, progress, cancel);
    }

    /// <summary>Parse a seekable SoundFont 2 stream (the bytes are never wholly
    /// loaded up front -- only the hydra and the sample ranges). Every
    /// malformed/truncated field is normalized to InvalidDataException.</summary>
    public static Sf2Bank Load(Stream stream, IProgress<double>? progress = null,
                               CancellationToken cancel = default)
    {
        // Only these parse failures are rewrapped; cancellation and other exceptions pass through
        // unchanged.
        try { return new Sf2Bank(stream, progress, cancel); }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException
              or KeyNotFoundException or OverflowException or EndOfStreamException
              or InvalidOperationException)
        { throw new InvalidDataException("The SoundFont is damaged: " + ex.Message, ex); }
    }

    /// <summary>Content probe (not just the name): a real sf2 starts with "RIFF" +
    /// the "sfbk" form id, so a renamed non-SoundFont is rejected.</summary>
    public static bool LooksLikeSf2(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            Span<byte> b = stackalloc byte[12];
            // A file shorter than 12 bytes reads fewer bytes and is rejected without throwing.
            return fs.ReadAtLeast(b, 12, throwOnEndOfStream: false) == 12
                   && b[..4].SequenceEqual("RIFF"u8) && b.Slice(8, 4).SequenceEqual("sfbk"u8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Parallel to _samples; identical ranges share one array.
    /// </summary>
    private readonly short[][] _pcm;   // indexed as the sample headers (no alloc per zone)
    public string Name { get; private set; } = "";
    private readonly List<Sample> _samples = [];
    // preset (bank,program) -> its resolved zones
    private readonly Dictionary<(int Bank, int Program), Preset> _presets = [];

    private Sf2Bank(Stream s, IProgress<double>? progress, CancellationToken cancel)
    {
        if (!s.CanSeek) throw new ArgumentException("stream must be seekable");
        long fileLen = s.Length;
        if (fileLen > MaxFileBytes)
            throw new InvalidDataException($"The SoundFont is too large ({fileLen / 1048576} MB; at most {MaxFileBytes / 1048576} MB).");
        var head = new byte[12];
        s.Position = 0;
        if (fileLen < 12 || s.ReadAtLeast(head, 12, throwOnEndOfStream: false) != 12
            || Encoding.ASCII.GetString(head, 0, 4) != "RIFF"
            || Encoding.ASCII.GetString(head, 8, 4) != "sfbk")
            throw new InvalidDataException("This is not a SoundFont 2 (.sf2) file.");

        var chunks = new Dictionary<string, (long Off, long Len)>();
        Walk(s, 12, fileLen, chunks, 0);
        // No whole-file slurp: the pdta hydra is read as sequential records, and the
        // sample block is seek+read per sample range (one short[] per distinct
        // (start,end) range, shared by identical ranges).
        if (!chunks.TryGetValue("smpl", out var sdta) || !chunks.ContainsKey("phdr") || !chunks.ContainsKey("shdr"))
            throw new InvalidDataException("The SoundFont has no samples or no presets (the file may be cut off).");
        foreach (var n in new[] { "pbag", "pgen", "inst", "ibag", "igen" })
            if (!chunks.ContainsKey(n))
                throw new InvalidDataException($"The SoundFont is damaged: the '{n}' part is missing.");
        // A bound on an accidentally huge (or padded) set of preset tables.
        if (chunks.Where(c => c.Key != "smpl" && c.Key != "sm24").Sum(c => c.Value.Len) > MaxPdtaBytes)
            throw new InvalidDataException("The SoundFont is damaged: its preset tables are implausibly large.");

        if (chunks.TryGetValue("INAM", out var inam))
            Name = Encoding.ASCII.GetString(Read(s, inam)).Split('\0')[0].Trim();

        // SampleHeader is 46 bytes (20 name + 8 offsets + 4 rate + 4 key + 2 corr + 2 link + 2 type).
        var shdr = Read(s, chunks["shdr"]);
        // A trailing partial header is ignored.
        for (int o = 0; o + SampleHeaderSize <= shdr.Length; o += SampleHeaderSize)
        {
            var h = shdr.AsSpan(o);
            string nm = Encoding.ASCII.GetString(h[..20]).Split('\0')[0];
            _samples.Add(new Sample(
                Start: (int)Math.Min(U32(h[20..]), 2147483647u), End: (int)Math.Min(U32(h[24..]), 2147483647u),
                LoopStart: (int)Math.Min(U32(h[28..]), 2147483647u), LoopEnd: (int)Math.Min(U32(h[32..]), 2147483647u),
                Rate: (int)Math.Min(U32(h[36..]), 2147483647u), Root: h[40], Correction: (sbyte)h[41],
                Link: BinaryPrimitives.ReadUInt16LittleEndian(h[42..]), Type: BinaryPrimitives.ReadUInt16LittleEndian(h[44..]), Name: nm));
        }
        // The terminal header is named EOS and is not a sample.
        if (_samples.Count > 0 && _samples[^1].Name == "EOS") _samples.RemoveAt(_samples.Count - 1);
        if (_samples.Count == 0) throw new InvalidDataException("The SoundFont has no samples.");

        // smpl is 16-bit mono sample data; sample points are in frames. Only the
        // sample ranges are read (the sm24 chunk, if any, and ROM samples are
        // never loaded). Identical ranges share one read.
        long frames = sdta.Len / 2;
        _pcm = new short[_samples.Count][];
        var cache = new Dictionary<(int Start, int End), short[]>();
        // Max(1) avoids dividing by zero. Identical ranges are counted here per sample but read
        // once, so the closing Report(1.0) completes the bar.
        long toRead = Math.Max(1, _samples.Where(x => x.Type < 32768)
            .Sum(x => Math.Max(0L, Math.Min(x.End, frames) - Math.Min(x.Start, frames))));
        long read = 0;
        for (int si = 0; si < _samples.Count; si++)
        {
            cancel.ThrowIfCancellationRequested();
            var sm = _samples[si];
            // Start is clamped into the smpl data and end is kept at or after start. Type bit 15
            // marks ROM samples, which get empty arrays.
            int a = (int)Math.Clamp(sm.Start, 0, frames), b = (int)Math.Clamp(sm.End, a, frames);
            if ((sm.Type & 32768) != 0 || b - a < 2) { _pcm[si] = []; continue; }
            if (!cache.TryGetValue((a, b), out var raw))
            {
                raw = new short[b - a];
                // Two bytes per frame.
                s.Position = sdta.Off + 2L * a;
                // Reads the bytes straight into the short[]; smpl is little-endian, so big-endian
                // hosts swap after the read.
                s.ReadExactly(MemoryMarshal.AsBytes(raw.AsSpan()));
                if (!BitConverter.IsLittleEndian) for (int i = 0; i < raw.Length; i++) raw[i] = BinaryPrimitives.ReverseEndianness(raw[i]);
                cache[(a, b)] = raw;
                read += raw.Length;
                progress?.Report(Math.Min(1.0, (double)read / toRead));
            }
            _pcm[si] = raw;
        }
        SampleFrames = cache.Values.Sum(p => (long)p.Length);
        if (SampleFrames == 0) throw new InvalidDataException("The SoundFont has no playable samples.");
        var ibag = Records(Read(s, chunks["ibag"]), 4);
        var igen = Records(Read(s, chunks["igen"]), 4);
        var inst = Records(Read(s, chunks["inst"]), 22);
        var pbag = Records(Read(s, chunks["pbag"]), 4);
        var pgen = Records(Read(s, chunks["pgen"]), 4);
        var phdr = Records(Read(s, chunks["phdr"]), 38);

        // per-instrument zone list: bags inst[i].Lo..inst[i+1].Lo, each a generator run;
        // the shared global zone supplies defaults the local ones override.
        var instZones = new List<List<Dictionary<int, int>>>();
        for (int i = 0; i + 1 < inst.Count; i++)
            instZones.Add(Zones(ibag, igen, U16(inst[i], 20), U16(inst[i + 1], 20), 53)); // 53 sampleID closes the zone

        // Preset ranges: phdr -> pbag/pgen. Keep every preset; index by (bank,program).
        for (int p = 0; p + 1 < phdr.Count; p++)
        {
            string pname = Encoding.ASCII.GetString(phdr[p], 0, 20).Split('\0')[0].Trim();
            int program = U16(phdr[p], 20), bank = U16(phdr[p], 22);
            // Preset records are 38 bytes: 20-byte name, program, bank, first bag. The next
            // record's bag index ends this preset's range, so the final record is never a preset.
            int z0 = U16(phdr[p], 24), z1 = U16(phdr[p + 1], 24);
            // Programs above 127 are skipped.
            if (program > 127) continue;   // the key is 0..127
            var pre = new Preset(bank, program, pname, []);
            var zsets = Zones(pbag, pgen, z0, z1, 41);    // 41 instrument
            foreach (var pz in zsets)
            {
                // A preset zone must name an existing instrument.
                if (!pz.TryGetValue(41, out int instIx) || instIx >= instZones.Count) continue;
                var (plo, phi) = Range(pz, 43); var (vlo, vhi) = Range(pz, 44);
                foreach (var iz in instZones[instIx])
                {
                    // Zones whose sample was left empty (ROM, or shorter than 2 frames) never
                    // become playable.
                    if (!iz.TryGetValue(53, out int samp) || samp >= _samples.Count || _pcm[samp].Length < 2) continue;
                    var (keyLo, keyHi) = Range(iz, 43); var (velLo, velHi) = Range(iz, 44);
                    // Key and velocity ranges are the intersection of preset and instrument
                    // ranges; preset 0..60 with instrument 48..72 gives 48..60, and an empty
                    // intersection drops the zone.
                    keyLo = Math.Max(keyLo, plo); keyHi = Math.Min(keyHi, phi);
                    velLo = Math.Max(velLo, vlo); velHi = Math.Min(velHi, vhi);
                    if (keyLo > keyHi || velLo > velHi) continue;
                    var sm = _samples[samp];
                    // Root key order: generator 58 when 0..127, else the sample's own root when
                    // below 128, else 60.
                    int root = iz.TryGetValue(58, out int rk) && rk is >= 0 and < 128 ? rk : sm.Root is < 128 ? sm.Root : 60;
                    // semitones: coarse tune plus (fine tune + sample correction) cents, summed as doubles.
                    double tune = (Get(iz, 51) + Get(pz, 51)) + (((Get(iz, 52) + Get(pz, 52)) + sm.Correction) / 100.0);
                    int atten = Math.Clamp(Get(iz, 48) + Get(pz, 48), 0, 1440);
                    // Sample modes 1 and 3 loop and 0 and 2 do not; only the instrument zone's
                    // mode is read.
                    bool looping = (Get(iz, 54) & 3) is 1 or 3;
                    int pan = Math.Clamp(Get(iz, 17) + Get(pz, 17), -500, 500);
                    // An instrument without generator 56 starts from 100 cents per semitone; the
                    // preset value is added before the clamp.
                    int scale = Math.Clamp((iz.TryGetValue(56, out int sk) ? sk : 100) + Get(pz, 56), 0, 1200);
                    // An instrument without generator 38 starts from -12000 timecents; the preset
                    // value is added as an offset.
                    int release = (iz.TryGetValue(38, out int rv) ? rv : -12000) + Get(pz, 38);
                    pre.Zones.Add(new Zone(keyLo, keyHi, velLo, velHi, samp, root, tune, atten, looping, pan, scale,
                                           Get(iz, 57), release));
                }
            }
            // When two presets share (bank, program), the first one with zones is kept.
            if (pre.Zones.Count > 0) _presets.TryAdd((bank, program), pre);
        }
        if (_presets.Count == 0) throw new InvalidDataException("It has no playable presets (a sample-only or empty bank).");
        // Bank 120/127 count as drum kits only when no preset sits at bank 128 or above.
        _hasBank128 = _presets.Keys.Any(k => k.Bank >= 128);
        HasAddressPresets = _presets.Keys.Any(k => k.Bank >= FirstAddressBank);
        progress?.Report(1.0);
    }

    public DlsBank.Wave? Find(bool drum, int program, int key, int velocity,
                              out short[]? right)
    {
        var v = FindVoice(drum, program, key, velocity);
        right = v?.Right; return v?.Wave;
    }

    /// <summary>A resolved preset with its source location, for the editor.</summary>
    public PresetInfo? PresetFor(bool drum, int program)
    {
        var p = FindPreset(drum, program);
        return p == null ? null : new(p.Bank, p.Program, p.Name);
    }

    /// <summary>Is there a drum kit at bank 128 for this program?</summary>
    public bool HasKit(int program) => _presets.ContainsKey((128, program));

    /// <summary>The drum kit lives at bank 128. Banks 120/127 also count as drum
    /// banks, but only in a bank without bank-128 presets.</summary>
    private bool IsDrumBank(int bank) => bank == 128 || ((bank == 120 || bank == 127) && !_hasBank128);
    private bool _hasBank128;

    /// <summary>From this bank number on, a preset bank is an MSB/LSB address
    /// (msb*128+lsb) rather than a plain melodic bank.</summary>
    public const int FirstAddressBank = 129;

    /// <summary>True when any preset sits at or above <see cref="FirstAddressBank"/>.</summary>
    public bool HasAddressPresets { get; private set; }

    // ----- MSB/LSB address resolution -----

    /// <summary>Resolve an MSB/LSB address: with a positive <paramref name="familyOffset"/>
    /// the preset at bank familyOffset+(msb*128+lsb) first, else the exact preset.
    /// No implicit fallback: an address that resolves nowhere yields null.</summary>
    public PresetInfo? PresetAt(int msb, int lsb, int program, int familyOffset = 0)
    {
        var p = FindAddress(msb, lsb, program, familyOffset);
        return p == null ? null : new(p.Bank, p.Program, p.Name);
    }

    private Preset? FindAddress(int msb, int lsb, int program, int familyOffset = 0)
    {
        if (msb is < 1 or > 127 || lsb is < 0 or > 127 || program is < 0 or > 127) return null;
        // msb 1..127 gives banks 128..16383; msb 1, lsb 0 is 128, the drum bank, so it is not an
        // address.
        int bank = msb * 128 + lsb;
        if (bank < FirstAddressBank) return null;   // not an address bank
        // Bank fields are 16-bit, so an offset bank above 65535 cannot exist.
        if (familyOffset > 0 && familyOffset + bank <= 65535
            && _presets.TryGetValue((familyOffset + bank, program), out var ext)) return ext;
        return _presets.TryGetValue((bank, program), out var p) ? p : null;
    }

    /// <summary>The voice for one preset zone at a key/velocity by SF2 address.</summary>
    public Voice? FindVoiceAt(int msb, int lsb, int program, int key, int velocity, int familyOffset = 0)
    {
        var p = FindAddress(msb, lsb, program, familyOffset);
        return p == null ? null : VoiceOf(p, key, velocity);
    }

    private Preset? FindPreset(bool drum, int program)
    {
        // Melodic: bank 0 exact; else first melodic preset with that program.
        // Drum: bank 128 exact; else another drum bank; fall back to bank 128 program 0.
        if (_presets.TryGetValue((drum ? 128 : 0, program), out var p)) return p;
        var any = _presets.Values.Where(x => (drum ? IsDrumBank(x.Bank) : !IsDrumBank(x.Bank)) && x.Program == program)
            .OrderBy(x => drum && x.Bank < 128 ? 1000 + x.Bank : x.Bank).FirstOrDefault();
        if (any != null) return any;
        if (!drum) return null;
        // This drum fallback ignores the requested program.
        if (_presets.TryGetValue((128, 0), out p)) return p;
        return _presets.Values.Where(x => IsDrumBank(x.Bank))
            .OrderBy(x => x.Bank < 128 ? 1000 + x.Bank : x.Bank).ThenBy(x => x.Program).FirstOrDefault();
    }

    public Voice? FindVoice(bool drum, int program, int key, int velocity)
    {
        // The program is clamped to 0..127 before lookup.
        var p = FindPreset(drum, Math.Clamp(program, 0, 127));
        return p == null ? null : VoiceOf(p, key, velocity);
    }

    private Voice? VoiceOf(Preset preset, int key, int velocity)
    {
        var hits = preset.Zones.Where(z => key >= z.KeyLo && key <= z.KeyHi && velocity >= z.VelLo && velocity <= z.VelHi).ToList();
        // A velocity outside every zone still sounds, using any zone covering the key.
        if (hits.Count == 0) hits = preset.Zones.Where(z => key >= z.KeyLo && key <= z.KeyHi).ToList();
        if (hits.Count == 0) return null;
        // prefer the left half of a stereo pair; its right half (same length) rides along
        var zone = hits.FirstOrDefault(z => _samples[z.Sample].Type == 4) ?? hits[0];
        var sm = _samples[zone.Sample];
        var pcm = _pcm[zone.Sample];
        if (pcm.Length < 2) return null;
        short[]? right = null;
        var partner = hits.FirstOrDefault(z => z != zone && _samples[z.Sample].Type == 2 && _pcm[z.Sample].Length == pcm.Length);
        if (partner != null) right = _pcm[partner.Sample];
        // Loop points are file frames; subtracting the sample start makes them offsets into pcm.
        int loopStart = zone.Loop ? sm.LoopStart - sm.Start : -1;
        int loopLen = zone.Loop ? sm.LoopEnd - sm.LoopStart : 0;
        // Loops shorter than 9 frames, or reaching past the sample data, play unlooped.
        if (loopStart < 0 || loopLen <= 8 || loopStart + loopLen > pcm.Length) { loopStart = -1; loopLen = 0; }
        // Zone pan -500..500 maps onto MIDI 0..127 around 64: 250 gives 96, 500 gives 128, clamped
        // to 127. A stereo pair stays centred.
        int pan = right != null ? 64 : Math.Clamp(64 + (int)Math.Round(zone.Pan * 64 / 500.0), 0, 127);
        // Timecents to ms: 0 gives 1000, 1200 gives 2000 (clamped to 1500), and the -12000 default
        // gives about 1 ms (clamped to 80).
        double releaseMs = Math.Clamp(1000.0 * Math.Pow(2.0, zone.ReleaseTimecents / 1200.0), MinReleaseMs, MaxReleaseMs);
        // Rates outside 4000..192000 fall back to 44100.
        int rate = sm.Rate is >= 4000 and <= 192000 ? sm.Rate : 44100;
        var wave = new DlsBank.Wave(pcm, rate, zone.Root, (int)Math.Round(-zone.Tune * 100.0),
                                    (int)(zone.AttenuationCb * 0.4 * 65536.0), loopStart, loopLen);
        return new Voice(wave, right, pan, zone.ScaleTuning, zone.ExclusiveClass, releaseMs);
    }

    private static byte[] Read(Stream s, (long Off, long Len) c)
    {
        var d = new byte[c.Len];
        s.Position = c.Off;
        s.ReadExactly(d);
        return d;
    }

    /// <summary>Map chunk ids to file ranges, descending LIST chunks. A chunk can
    /// never end past its parent: a truncated or lying size ends the walk.</summary>
    private static void Walk(Stream s, long start, long end, Dictionary<string, (long, long)> found, int depth)
    {
        if (depth > 4) return;   // refuse pathological nesting
        long o = start;
        var hdr = new byte[12];
        while (o + 8 <= end)
        {
            s.Position = o;
            if (s.ReadAtLeast(hdr.AsSpan(0, 8), 8, throwOnEndOfStream: false) != 8) break;
            string id = Encoding.ASCII.GetString(hdr, 0, 4);
            long len = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(4));
            // A size overrunning its parent stops the walk, keeping the chunks already found.
            if (o + 8 + len > end) break;   // truncated or lying size: keep what was walked
            // A LIST body starts after its 4-byte list type.
            if (id == "LIST") Walk(s, o + 12, o + 8 + len, found, depth + 1);
            else found.TryAdd(id, (o + 8, len));
            // Odd-sized chunks are followed by one pad byte.
            o += 8 + len + (len & 1);
        }
    }

    /// <summary>Fixed-size hydra records; a trailing partial record is dropped.</summary>
    private static List<byte[]> Records(byte[] b, int size)
    {
        var list = new List<byte[]>(b.Length / size);
        for (int o = 0; o + size <= b.Length; o += size) list.Add(b.AsSpan(o, size).ToArray());
        return list;
    }

    /// <summary>A zone's generator list as op->value: from pbag/pgen, or inst/ibag/igen.</summary>
    private static List<Dictionary<int, int>> Zones(List<byte[]> bags, List<byte[]> gens, int bag0, int bag1, int terminal)
    {
        var zones = new List<Dictionary<int, int>>();
        Dictionary<int, int>? globalZone = null;
        for (int z = bag0; z < bag1 && z + 1 < bags.Count; z++)
        {
            // A bag's first field is its first generator index; the next bag's field ends the run.
            int g0 = U16(bags[z], 0), g1 = U16(bags[z + 1], 0);
            var z2 = new Dictionary<int, int>();
            for (int g = g0; g < g1 && g < gens.Count; g++)
            {
                int op = U16(gens[g], 0);
                // Generators 43/44 (key/velocity range) pack low in the first byte and high in the
                // second, so 0x4024 reads as 36..64. 41 and 53 are unsigned indices; every other
                // generator is a signed 16-bit amount.
                z2[op] = op is 43 or 44 ? gens[g][2] | (gens[g][3] << 8)
                       : op is 41 or 53 ? U16(gens[g], 2) : (int)(short)U16(gens[g], 2);
            }
            // A zone without the terminal generator is the global zone only when it is the first
            // bag; elsewhere it is dropped. Later bags copy the global values with TryAdd, so
            // local values win.
            if (!z2.ContainsKey(terminal)) { if (z == bag0) globalZone = z2; continue; }   // global zone
            if (globalZone != null) foreach (var (k, v) in globalZone) z2.TryAdd(k, v);
            zones.Add(z2);
        }
        return zones;
    }

    private static (int Lo, int Hi) Range(Dictionary<int, int> d, int op)
    {
        // A missing range generator means the full 0..127.
        if (!d.TryGetValue(op, out int r)) return (0, 127);
        return (r & 0xFF, (r >> 8) & 0xFF);
    }

    private static int Get(Dictionary<int, int> d, int op) => d.TryGetValue(op, out int v) ? v : 0;
    private static int U16(byte[] r, int o) => BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(o));
    private static uint U32(ReadOnlySpan<byte> s) => BinaryPrimitives.ReadUInt32LittleEndian(s);

    private sealed record Sample(int Start, int End, int LoopStart, int LoopEnd, int Rate, int Root,
                                 int Correction, int Link, int Type, string Name);

    private sealed record Zone(int KeyLo, int KeyHi, int VelLo, int VelHi, int Sample, int Root, double Tune,
                               int AttenuationCb, bool Loop, int Pan, int ScaleTuning, int ExclusiveClass,
                               int ReleaseTimecents);

    private sealed record Preset(int Bank, int Program, string Name, List<Zone> Zones);

    // A resolved voice for one key/velocity.
    public sealed record Voice(DlsBank.Wave Wave, short[]? Right, int Pan, int ScaleTuning,
                               int ExclusiveClass, double ReleaseMs);
    // Pan: MIDI pan 0..127 (64 centre); a stereo pair plays centred with its own right channel.
    // ScaleTuning: cents per semitone (generator 56, 100 = normal).
    // ExclusiveClass: generator 57.
    // ReleaseMs: volume-envelope release (generator 38, timecents), clamped to
    // MinReleaseMs..MaxReleaseMs.
}
