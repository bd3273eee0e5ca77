using System.Runtime.InteropServices;
using TORLEVEX.Core.Format.Engine;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.App.Audio;

/// <summary>
/// A SET's own samples: a program of a user PCG names its multisamples (melodic) or drum samples
/// (kit) by id, <c>MULTISMP/RAM.KMP</c> maps a key to a zone and the zone to a primary sample, and
/// the primary sample's PCM sits in <c>PCM/RAMxx.PCM</c>. Decoded samples are kept per primary
/// sample for the life of the preview.
/// </summary>
public sealed class SamplePreview : IDisposable
{
    /// <summary>How much of a program the SET's own samples can play.</summary>
    public enum SampleSupport
    {
        /// <summary>Every layer plays from the SET's samples.</summary>
        Full,
        /// <summary>Some layers play from the SET's samples; the rest are factory ROM.</summary>
        Partial,
        /// <summary>Every layer is a factory ROM sample.</summary>
        FactoryOnly,
        /// <summary>The program names samples the SET's RAM.KMP does not hold.</summary>
        Missing,
        /// <summary>The program cannot be read (protected or an unknown layout).</summary>
        Unreadable,
    }

    /// <summary>What a kit key plays.</summary>
    public enum KitKey
    {
        /// <summary>A sample of the SET.</summary>
        Sample,
        /// <summary>A factory ROM sample.</summary>
        Factory,
        /// <summary>Nothing the SET can play (no layer, or its sample is missing).</summary>
        None,
    }

    /// <summary>The result of a program check.</summary>
    public sealed record Check(SampleSupport Support, bool CanPlay, string Reason);

    /// <summary>One sample a key plays: its PCM (right channel when stereo), rate, root key and loop
    /// (-1 start when it does not loop), and its layer (1-based).</summary>
    public sealed record KeySampleInfo(short[] Pcm, short[]? Right, int Rate, int RootKey, int LoopStart, int LoopLength, int Layer);

    private readonly string _root;
    private readonly bool _pa700Mode, _keepRaw;
    private readonly VerifiedRamRecovery? _recovery;
    private readonly Dictionary<string, KorfDocument?> _pcm = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, Pa5xPcm?> _decoded = [];
    private readonly object _lock = new();

    /// <summary>Opens the samples of a SET.</summary>
    /// <param name="setRoot">The SET folder.</param>
    /// <param name="pa700Mode">Root keys come from the Pa700 zone record.</param>
    /// <param name="recover">Multisamples the RAM.KMP lacks are looked up in the verified RAM recovery.</param>
    /// <param name="keepRawMultisample">Samples keep the loop points stored with them, even those that do not loop.</param>
    public SamplePreview(string setRoot, bool pa700Mode = false, bool recover = false, bool keepRawMultisample = false)
    {
        _root = setRoot;
        _pa700Mode = pa700Mode;
        _keepRaw = keepRawMultisample;
        try { Table = KmpMultisampleTable.LoadFromKmpFile(Path.Combine(setRoot, "MULTISMP", "RAM.KMP")); }
        catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException) { Table = null; }
        if (recover) _recovery = VerifiedRamRecovery.Open(setRoot);
    }

    /// <summary>The SET's multisample table, or null when it has no readable RAM.KMP.</summary>
    public KmpMultisampleTable? Table { get; }

    /// <summary>How much of a melodic program the SET's samples play.</summary>
    public Check CheckMelodic(KorfItem program)
    {
        if (KorgPcmDecoder.IsEncrypted(program)) return new(SampleSupport.Unreadable, false, "Protected sound: its samples cannot be read.");
        if (!TryLayers(program, out var layers)) return new(SampleSupport.Unreadable, false, $"Sound format {program.BlockTypeHex} is not readable here.");
        var ram = layers.Where(l => l.IsRam).ToList();
        if (ram.Count == 0) return new(SampleSupport.FactoryOnly, false, "Every layer is a factory ROM sample.");
        int found = ram.Count(l => Table?.FindById(l.MultisampleId) is not null || HasRecoveredIdentity(l.IdHex));
        if (found == 0) return new(SampleSupport.Missing, false, "Its samples are missing from this SET's RAM.KMP.");
        // A ROM layer is one without a RAM id that still names a multisample number.
        return found < ram.Count || layers.Any(l => !l.IsRam && l.Number != 0)
            ? new(SampleSupport.Partial, true, $"{found} of its layers play from this SET; the others are factory ROM or missing.")
            : new(SampleSupport.Full, true, "");
    }

    /// <summary>How much of a drum kit the SET's samples play.</summary>
    public Check CheckKit(KorfItem kit)
    {
        if (KorgPcmDecoder.IsEncrypted(kit)) return new(SampleSupport.Unreadable, false, "Protected kit: its samples cannot be read.");
        if (!PcgProgramFormats.TryReadDrumKeys(kit.BlockType, kit.Decode(), out var keys, out _))
            return new(SampleSupport.Unreadable, false, $"Kit format {kit.BlockTypeHex} is not readable here.");
        var layers = keys.Values.SelectMany(k => k).ToList();
        var ram = layers.Where(l => l.IsRam).ToList();
        if (ram.Count == 0) return new(SampleSupport.FactoryOnly, false, "Every key is a factory ROM sample.");
        int found = ram.Count(l => Table?.FindDrumSampleById(l.DrumSampleId) is not null);
        if (found == 0) return new(SampleSupport.Missing, false, "Its drum samples are missing from this SET's RAM.KMP.");
        return found < layers.Count
            ? new(SampleSupport.Partial, true, $"{found} of its {layers.Count} key layers play from this SET; the others stay with the keyboard.")
            : new(SampleSupport.Full, true, "");
    }

    /// <summary>The SET samples one key of a melodic program plays, one per RAM layer that maps the key.</summary>
    public IReadOnlyList<KeySampleInfo> KeySamples(KorfItem program, int key, int velocity)
    {
        if (KorgPcmDecoder.IsEncrypted(program) || !TryLayers(program, out var layers)) return [];
        var result = new List<KeySampleInfo>();
        foreach (var l in layers.Where(l => l.IsRam))
            if (ExactMultisample(l.IdHex, key) is { } s) result.Add(s with { Layer = 2 * l.Oscillator + l.Layer + 1 });
        return result;
    }

    /// <summary>The names of the SET multisamples a melodic program plays, in layer order.</summary>
    public IReadOnlyList<string> LayerNames(KorfItem program)
        => !KorgPcmDecoder.IsEncrypted(program) && TryLayers(program, out var layers)
            ? layers.Where(l => l.IsRam).Select(l => Table?.FindById(l.MultisampleId)?.Name).OfType<string>().ToList()
            : [];

    /// <summary>What one key of a kit plays; a SET sample is handed out in <paramref name="sample"/>.</summary>
    public KitKey ResolveDrumKey(KorfItem kit, int key, int velocity, out (short[] Left, short[]? Right, int Rate) sample)
    {
        sample = default;
        if (KeyLayer(kit, key, velocity) is not { } layer) return KitKey.None;
        if (!layer.IsRam) return KitKey.Factory;
        lock (_lock)
        {
            var drum = Table?.FindDrumSampleById(layer.DrumSampleId);
            if (drum is null || DrumPcm(drum) is not { } pcm) return KitKey.None;
            sample = (pcm.Left, pcm.Right, pcm.SampleRate);
            return KitKey.Sample;
        }
    }

    /// <summary>The pan (0..127, 64 centre) of a kit key's layer.</summary>
    public int DrumPan(KorfItem kit, int key, int velocity) => KeyLayer(kit, key, velocity)?.Pan ?? 64;

    /// <summary>The factory ROM sample ordinal of a kit key's layer, or -1 when it has none.</summary>
    public int RomOrdinalOf(KorfItem kit, int key, int velocity)
        => KeyLayer(kit, key, velocity) is { IsRam: false } l ? l.RomOrdinal : -1;

    /// <summary>True when the verified RAM recovery holds a multisample the RAM.KMP lacks.</summary>
    public bool HasRecoveredIdentity(string ramIdHex) => _recovery?.Contains(ramIdHex) == true;

    /// <summary>The sample a multisample (by its 16-hex-digit id) plays on one key: from the SET's
    /// RAM.KMP, else from the verified recovery; null when neither has it.</summary>
    public KeySampleInfo? ExactMultisample(string ramId, int key)
    {
        if (key is < 0 or > 127) return null;
        byte[] id;
        try { id = Convert.FromHexString(ramId); } catch (FormatException) { return null; }
        if (Table?.FindById(id) is not { } ms) return _recovery?.Resolve(ramId, key);
        lock (_lock)
        {
            if (ZoneFor(ms, key) is not { HasSample: true } zone) return null;
            var primary = Table.FindPrimarySample(zone.SampleIndex);
            if (primary is null || Pcm(primary) is not { } pcm) return null;
            int root = _pa700Mode && Pa700ZonePitch.TryRead(zone.Raw, out var p) ? p
                : zone.RootKey is > 0 and < 128 ? zone.RootKey : pcm.RootKey;
            bool loops = pcm.Loops || (_keepRaw && pcm.LoopEnd > pcm.LoopStart);
            return new(pcm.Left, pcm.Right, pcm.Rate, root, loops ? pcm.LoopStart : -1,
                loops ? pcm.LoopEnd - pcm.LoopStart + 1 : 0, 0);
        }
    }

    /// <summary>A RAM drum sample by its index in the table.</summary>
    public (short[] Left, short[]? Right, int SampleRate)? RamDrumSample(int index)
    {
        lock (_lock)
            return Table?.FindDrumSample(index) is { } drum ? DrumPcm(drum) : null;
    }

    /// <summary>A mono 16-bit PCM WAV file image.</summary>
    public static byte[] Wav(short[] mono, int rate)
        => ConversionEngine.BuildWav(MemoryMarshal.AsBytes(mono.AsSpan()), (uint)rate);

    /// <summary>True when decoded PCM has a usable rate and some sound in it.</summary>
    public static bool LooksPlayable(Pa5xPcm pcm)
        => pcm.Rate is >= 4000 and <= 192000 && pcm.Left.Length > 0 && pcm.Left.Any(s => s != 0);

    /// <summary>Drops the decoded samples and the PCM banks read.</summary>
    public void Dispose()
    {
        lock (_lock) { _pcm.Clear(); _decoded.Clear(); }
    }

    private static bool TryLayers(KorfItem program, out IReadOnlyList<OscillatorLayer> layers)
    {
        var data = program.Decode();
        return PcgProgramFormats.TryReadMelodic(program.BlockType, data, out layers)
            || PcgProgramLayout.TryRead(data, out _, out layers);
    }

    private DrumKeyLayer? KeyLayer(KorfItem kit, int key, int velocity)
    {
        if (KorgPcmDecoder.IsEncrypted(kit) || !PcgProgramFormats.TryReadDrumKeys(kit.BlockType, kit.Decode(), out var keys, out _)
            || !keys.TryGetValue(key, out var layers) || layers.Count == 0) return null;
        // Layers are ordered by their top velocity; the first one that reaches the velocity plays.
        return layers.FirstOrDefault(l => velocity <= l.TopVelocity) ?? layers[^1];
    }

    private KmpZone? ZoneFor(KmpMultisample ms, int key)
    {
        var zones = Table!.Zones;
        if (ms.KeyMap.Length == 128)
        {
            int z = ms.KeyMap[key];
            return z == 0xFF || ms.FirstZone + z >= zones.Count ? null : zones[ms.FirstZone + z];
        }
        return zones.Skip(ms.FirstZone).Take(ms.ZoneCount).FirstOrDefault(z => key >= z.LowKey && key <= z.HighKey);
    }

    private (short[] Left, short[]? Right, int SampleRate)? DrumPcm(KmpDrumSample drum)
    {
        if (Table!.FindPrimarySample(drum.PrimaryIndex) is not { } left || Pcm(left) is not { } l) return null;
        var right = drum.RightPrimaryIndex != drum.PrimaryIndex && Table.FindPrimarySample(drum.RightPrimaryIndex) is { } r
            ? Pcm(r)?.Left : l.Right;
        return (l.Left, right, l.Rate);
    }

    /// <summary>The decoded PCM of a primary sample (cached, null when it cannot be read).</summary>
    private Pa5xPcm? Pcm(KmpPrimarySample primary)
    {
        if (_decoded.TryGetValue(primary.Index, out var known)) return known;
        Pa5xPcm? pcm = null;
        if (primary.HasPcm)
        {
            if (!_pcm.TryGetValue(primary.PcmFileName, out var bank))
            {
                var file = Path.Combine(_root, "PCM", primary.PcmFileName);
                try { bank = File.Exists(file) ? KorfDocument.Load(file) : null; }
                catch (InvalidDataException) { bank = null; }
                _pcm[primary.PcmFileName] = bank;
            }
            var item = bank?.Items.FirstOrDefault(i => i.Slot == primary.PcmSlot);
            if (item is not null && !KorgPcmDecoder.IsEncrypted(item))
            {
                try
                {
                    var raw = item.Decode();
                    // Compressed PCM needs the predictor coefficients of the sample's KMP row.
                    var (c1, c2) = KorgPcmDecoder.IsCompressed(raw) ? KorgPcmDecoder.Coefficients(primary.Raw) : (0, 0);
                    pcm = KorgPcmDecoder.Decode(raw, c1, c2, primary.RootKey);
                }
                catch (InvalidDataException) { pcm = null; }
            }
        }
        return _decoded[primary.Index] = pcm;
    }
}
