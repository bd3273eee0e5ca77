using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Playback;
using TORLEVEX.Core.Localization;
using TORLEVEX.App.Sampling;

namespace TORLEVEX.App.Audio;

/// <summary>Resolves MSB/LSB/program/key to a concrete pitched sample: the address
/// goes through the SET's bank map to a user SOUND file, whose PROG entry supplies
/// the samples; the key selects the keymap layer and the drum sample. An address
/// the SET does not carry may fall back to a General MIDI stand-in when that is
/// allowed. DLS is only the stand-in when no SoundFont is available.</summary>
public sealed class SoundResolver : IDisposable
{
    /// <summary>
    /// Opened once for the process, on first use. When no factory ROM is installed, the null result
    /// is kept and never retried.
    /// </summary>
    private static readonly Lazy<FactoryOscillatorPlayback?> FactoryPlayer = new(() =>
        FactoryRomLibrary.OpenInstalled() is { } rom ? new FactoryOscillatorPlayback(rom) : null);
    internal static FactoryOscillatorPlayback? InstalledFactoryPlayer => FactoryPlayer.Value;
    public bool UsesFactoryOscillators => false;
    public FactoryOscillatorPlayback? FactoryOscillators => UsesFactoryOscillators ? FactoryPlayer.Value : null;
    internal Pa700SoundParameters? NativeSound(int msb, int lsb, int program)
    {
        // Only MSB 121 is served here. LSB below 64 goes to the factory catalog; the rest goes to
        // the user programs cached below.
        if (!UsesFactoryOscillators || msb != 121) return null;
        if (lsb < 64) return FactoryOscillators?.Find(msb, lsb, program);
        if (FactoryOscillators is null) return null;
        lock (_lock)
        {
            if (_userNative.TryGetValue((msb, lsb, program), out var cached)) return cached;
            var item = UserProgram(msb, lsb, program, false);
            Pa700SoundParameters? prepared = null;
            // A program that one of the pilots can describe is cached as null, so it stays on the
            // pilot path instead of native playback.
            if (item is not null
                && (_romPilot?.Describe(item) is not null || _mixedPilot?.Describe(item) is not null))
                _userNative[(msb, lsb, program)] = null;
            else if (item is not null && Pa700ImportedSound.TryRead(item.BlockType, item.Decode(), out var imported, _preview.Table))
                prepared = FactoryOscillatorPlayback.PrepareParameters(imported);
            // The assignment caches every outcome, including null for unreadable or unsupported
            // items, so each address is decoded at most once.
            return _userNative[(msb, lsb, program)] = prepared;
        }
    }
    /// <summary>
    /// LSB below 64 uses the factory player. User banks share one wave source at 44100 Hz, created
    /// on the first call and reused after that.
    /// </summary>
    internal Pa700RealtimePlayer? CreateNativePlayer(int lsb) => lsb < 64 ? FactoryOscillators?.CreatePlayer() : FactoryOscillators?.Catalog is { } catalog
        ? new(_userWaves ??= new RecordedPa700WaveSource(catalog, _preview), 44100, true)
            { MasterVolume = 1, UseNativeDamperPolicy = true, LimitOutput = false } : null;
    private KorfItem? FactoryDrum(int msb, int lsb, int prog)
    {
        // Only factory drum addresses (MSB 120, LSB below 64) qualify, and only when a drum
        // library is present.
        if (msb != 120 || lsb >= 64 || _drums is null) return null;
        if (_factoryDrums.TryGetValue((msb, lsb, prog), out var cached)) return cached;
        var d = FactoryDefinitions.FindPa700Sound(msb, lsb, prog);
        if (d is null) return _factoryDrums[(msb, lsb, prog)] = null;
        var path = FactoryDefinitions.PathFor(d);
        // The definition file is verified before loading. Single throws unless exactly one item
        // matches kind and slot. Hits and misses are both cached.
        FactoryDefinitions.Verify(d, path);
        return _factoryDrums[(msb, lsb, prog)] = KorfDocument.Load(path).Items.Single(i => i.Kind == d.Kind && i.Slot == d.Slot);
    }

    /// <summary>Imported parameters are cached per address; unsupported layouts
    /// remain silent rather than approximated.</summary>
    private readonly Dictionary<(int Msb, int Lsb, int Program),
        Pa700SoundParameters?> _userNative = [];
    private RecordedPa700WaveSource? _userWaves;
    private readonly Pa700DrumLibrary? _drums;

    private readonly Dictionary<(int Msb, int Lsb, int Program), KorfItem?>
        _factoryDrums = [];
    private readonly string _setRoot;
    private readonly SamplePreview _preview;
    private readonly DlsBank? _dls;
    private readonly UserBankMap _map;
    private readonly Pa5xSampler? _pa5x;
    private readonly Pa700Captures? _captures;
    private readonly string _captureModel;
    private readonly RomSourcePilotLibrary? _romPilot;
    private readonly Pa700MixedSourcePilot? _mixedPilot;
    private readonly bool _allowGmFallback;
    private volatile Sf2Bank? _soundFont;
    private readonly Dictionary<string, KorfDocument?> _pcg = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    public SoundResolver(string setRoot, DlsBank? dls = null, Pa700Captures? captures = null,
        string captureModel = "", bool allowGmFallback = false, Sf2Bank? soundFont = null)
    {
        _setRoot = setRoot;
        _soundFont = soundFont;
        // The preview runs in Pa700 mode only when the capture model is "Pa700", ignoring case.
        _preview = new SamplePreview(setRoot, captureModel.Equals("Pa700", StringComparison.OrdinalIgnoreCase), true);
        _dls = dls;
        _captures = captures;
        _captureModel = captureModel;
        _allowGmFallback = allowGmFallback;
        _map = UserBankMap.For(setRoot);
        // The installed drum library and the configured pilots; each is null when absent.
        _drums = Pa700DrumLibrary.OpenInstalled();
        _romPilot = RomSourcePilotLibrary.OpenConfigured();
        _mixedPilot = Pa700MixedSourcePilot.OpenConfigured(setRoot, _romPilot);
        // An unreadable PA5x set leaves the sampler null, so the set is resolved through its SOUND
        // files instead. Other exceptions propagate.
        if (Pa5xSoundTransfer.IsPa5x(setRoot) && Pa5xSampler.CanOpen(setRoot))
        {
            try { _pa5x = new Pa5xSampler(setRoot); }
            catch (InvalidDataException) { _pa5x = null; }
        }
    }
    public bool IsPa5x => _pa5x is not null;

    public IReadOnlyList<VoiceSource> ResolveAll(bool drum, int msb, int lsb, int prog,
        int key, Func<int> gmProgram, int velocity = 100)
    {
        // PA5x WAV/ASF: the SET names samples directly — no SND/PCG at all.
        if (_pa5x is not null)
        {
            var sources = _pa5x.Resolve(msb, lsb, prog, key, velocity);
            // An empty result falls through to the SND/PCG path below. Drum voices play at 0
            // semitones. LoopEnd is inclusive, so start 100 and end 199 give a 100-frame loop.
            // Drum samples without a loop play one-shot.
            if (sources.Count > 0)
                return sources.Select(s => new VoiceSource(
                    s.Pcm.Left, s.Pcm.Rate, drum || s.Drum ? 0 : s.Semitones,
                    s.Pcm.Loops ? s.Pcm.LoopStart : -1,
                    s.Pcm.Loops ? s.Pcm.LoopEnd - s.Pcm.LoopStart + 1 : 0,
                    s.Gain, (drum || s.Drum) && !s.Pcm.Loops,
                    FromSet: true, Right: s.Pcm.Right)).ToList();
        }
        // The factory-drum, PCG and native caches are plain dictionaries, so resolution is
        // serialized here. UserProgram takes this same lock again, which Monitor allows.
        lock (_lock)
        {
            // FactoryDrum returns non-null only when _drums is set, which is why the
            // null-forgiving operator holds.
            if (drum && FactoryDrum(msb, lsb, prog) is { } factoryDrum)
                return _drums!.Resolve(factoryDrum, key, velocity);
            var notInSet = _pa5x is not null;
            var gmKey = key;
            if (_pa5x is null &&
                FromSet(drum, msb, lsb, prog, key, velocity, out notInSet, out gmKey) is { } found)
                return found;
            if (gmKey < 0) return [];
            if (!notInSet || !_allowGmFallback)
                // The SET answered but key has no pitched sample (a bare drum
                // address, or a keymap hole): the synth is silent, so say so
                // rather than guess from a bank we cannot tell.
                return [];
            return Gm(drum, msb, lsb, prog, gmKey, gmProgram, velocity) is { } gm
                ? [gm] : [];
        }
    }

    /// <summary>
    /// An explicitly set font wins. Otherwise the built-in default is used, which may itself be
    /// null.
    /// </summary>
    private Sf2Bank? _sf2 => _soundFont ?? Sf2Bank.Default;
    /// <summary>The General MIDI stand-in the synth falls back to for a sound the
    /// set does not name. The player loads it; the engine describes it.</summary>
    public Sf2Bank? SoundFont { get => _soundFont; set => _soundFont = value; }
    /// <summary>The synth model the set was authored on (null: unknown).</summary>
    public string? SoundModel { get; set; }
    /// <summary>Whether the set carries its own sample for this address — the same
    /// decision ResolveAll makes, without allocating the voices.</summary>
    public bool SetCarries(bool drum, int msb, int lsb, int prog)
        => _pa5x is not null
            ? _pa5x.HasSound(msb, lsb, prog)
            : UserProgram(msb, lsb, prog, drum) is not null;

    internal bool HasTaskSource(bool drum, int msb, int lsb, int program)
        => (drum && FactoryDrum(msb, lsb, program) is not null) ||
           UserProgram(msb, lsb, program, drum) is not null;

    /// <summary>True when some General MIDI stand-in is present — a SoundFont, or
    /// the Windows DLS.</summary>
    public bool HasGm => _sf2 is not null || _dls is not null;
    public bool AllowGmFallback => _allowGmFallback;
    /// <summary>The name of what is heard when the set names a sound it does not
    /// carry. The playback font is TORLEVEX's own when present; the Windows DLS is the
    /// last resort and sounds nothing like the set's own SAMPLE bank.</summary>
    public string GmName => _soundFont is { } sf ? sf.Name.Length > 0 ? sf.Name : "SoundFont"
        : _sf2 is not null ? "TORLEVEX sounds" : _dls is not null ? "Windows GM" : "";
    public string SetRoot => _setRoot;
    /// <summary>The capture model name, or empty.</summary>
    public string CaptureModel => _captureModel;
    public KorfItem? UserProgram(int msb, int lsb, int prog, bool drumKit)
    {
        // LSB below 64 is never a user bank.
        if (lsb < 64) return null;
        var file = _map.FileFor((byte)msb, (byte)lsb);
        // A melodic request never reads a kit file, and a kit request never reads a melodic one.
        if (file is null || UserBankMap.IsDrumFile(file) != drumKit) return null;
        lock (_lock)
        {
            // Each SOUND file is parsed at most once per resolver, keyed case-insensitively. A
            // missing or unreadable file is cached as null and not retried.
            if (!_pcg.TryGetValue(file, out var doc))
            {
                var path = Path.Combine(_setRoot, "SOUND", file);
                try { doc = File.Exists(path) ? KorfDocument.Load(path) : null; }
                catch (InvalidDataException) { doc = null; }
                _pcg[file] = doc;
            }
            // The first Program item with this slot wins. Other item kinds are ignored.
            return doc?.Items.FirstOrDefault(i => i.Kind == KorfKind.Sound && i.Slot == prog);
        }
    }

    private bool IsUserAddress(bool drum, int msb, int lsb)
    {
        // This is the same bank and drum test as UserProgram, without loading the file.
        var file = lsb < 64 ? null : _map.FileFor((byte)msb, (byte)lsb);
        return file is not null && UserBankMap.IsDrumFile(file) == drum;
    }

    public VoiceSource? Resolve(bool drum, int msb, int lsb, int prog,
        int key, Func<int> gmProgram, int velocity = 100)
        => ResolveAll(drum, msb, lsb, prog, key, gmProgram, velocity).FirstOrDefault();

    /// <param name="useGm">The set does not carry a sample for this sound
    /// (missing PCG block or program), so the General MIDI bank is the stand-in.</param>
    /// <param name="gmKey">The key to play on the GM stand-in; a factory kit row
    /// may map it to another key.</param>
    private IReadOnlyList<VoiceSource>? FromSet(bool drum, int msb, int lsb, int prog,
        int key, int velocity, out bool useGm, out int gmKey)
    {
        useGm = false;
        gmKey = key;
        // Only user SOUND/KIT banks (lsb >= 64) that the SET maps own the
        // address; anything else goes to the stand-in.
        if (!IsUserAddress(drum, msb, lsb)) { useGm = true; return null; }
        if (drum)
        {
            // PA-family drum kits key voices by NOTE NUMBER, not by keymap row.
            var item = UserProgram(msb, lsb, prog, true);
            if (item is null)
            {
                useGm = true;
                return null;
            }
            // Kit rows that the drum library resolves from ROM take precedence over user PCM.
            if (_drums?.ResolveRomKey(item, key, velocity, _preview) is { } romDrum) return romDrum;
            switch (_preview.ResolveDrumKey(item, key, velocity, out var sample))
            {
                // A user PCM kit row plays its own sample with the kit's pan.
                case SamplePreview.KitKey.Sample:
                    return [new VoiceSource(sample.Left, sample.Rate, 0, -1, 0, 1, true,
                        FromSet: true, Right: sample.Right, Pan: _preview.DrumPan(item, key, velocity))];
                // A factory ROM row has no user PCM: the GM stand-in is used, on
                // the mapped key when the model's drum map covers it.
                case SamplePreview.KitKey.Factory:
                    useGm = true;
                    if (FactoryDrumMap.Covers(SoundModel))
                    {
                        // A negative ordinal leaves gmKey on the played key.
                        var ordinal = _preview.RomOrdinalOf(item, key, velocity);
                        if (ordinal >= 0 && FactoryDrumMap.GmKey(ordinal, key)
                            is { } mapped)
                            gmKey = mapped;
                    }
                    return null;
                default:
                    return null;
            }
        }
        var program = UserProgram(msb, lsb, prog, false);
        if (program is null)
        {
            useGm = true;
            return null;
        }
        if (_romPilot?.TryResolve(program, key, velocity,
            out var romSources) == true) return romSources;
        if (_mixedPilot?.TryResolve(program, key, velocity,
            out var mixedSources) == true) return mixedSources;
        var check = _preview.CheckMelodic(program);
        // ROM-only programs carry no PCM of their own.
        if (check.Support == SamplePreview.SampleSupport.FactoryOnly)
        {
            useGm = true;
            return null;
        }
        if (!check.CanPlay) { useGm = true; return null; }
        var layers = _preview.KeySamples(program, key, velocity);
        if (layers.Count == 0) { useGm = check.Support == SamplePreview.SampleSupport.Partial; return null; }
        // Layers sum at equal power.
        var gain = layers.Count > 1 ? 1 / Math.Sqrt(layers.Count) : 1;
        return layers.Select(s => new VoiceSource(s.Pcm, s.Rate, key - s.RootKey,
            s.LoopStart, s.LoopLength, gain, false, FromSet: true, Right: s.Right, Layer: s.Layer)).ToList();
    }

    /// <summary>Names of the user layers that would sound on this melodic program
    /// between them, in playback order. Empty when the address is not user PCM, the
    /// program cannot be read, or its only content is factory ROM.</summary>
    public IReadOnlyList<string> LayerNames(int msb, int lsb, int prog)
    {
        if (_pa5x is not null || !IsUserAddress(false, msb, lsb)) return [];
        var program = UserProgram(msb, lsb, prog, false);
        // The probe uses key 60 and velocity 100. A program that either pilot resolves has no user
        // layers to list.
        if (program is null || (_romPilot is not null && _romPilot.TryResolve(program, 60, 100, out _)) ||
            _mixedPilot?.TryResolve(program, 60, 100, out _) == true) return [];
        if (!_preview.CheckMelodic(program).CanPlay) return [];
        return _preview.LayerNames(program);
    }

    /// <summary>The General MIDI stand-in the synth uses for a sound the set does
    /// not name. A SoundFont with address presets answers for the named address
    /// itself; otherwise the GM program or kit is looked up in the SoundFont, then
    /// in the DLS.</summary>
    private VoiceSource? Gm(bool drum, int msb, int lsb, int prog, int key,
        Func<int> gmProgram, int velocity)
    {
        // Address presets answer the exact MSB/LSB/program first, shifted by the model's family
        // offset.
        if (_sf2 is { } sf0 && sf0.HasAddressPresets)
        {
            var addressed = sf0.FindVoiceAt(msb, lsb, prog, key, velocity,
                FactorySoundTables.AddressFamilyOffset(SoundModel));
            if (addressed is not null) return FromSoundFont(addressed, drum, key);
        }
        // Drum kits are note-addressed, not program-addressed; GmGuess names the
        // synth's factory stand-in kit.
        int gmPatch = drum ? GmGuess.DrumKit(msb, lsb, prog, SoundModel,
            StyleSoundMap.OrientalKitPreset(_sf2)) : gmProgram();
        // The SoundFont is tried before the DLS. gmProgram has been called only for melodic sounds
        // that the address presets did not answer.
        if (_sf2 is { } sf && sf.FindVoice(drum, gmPatch, key, velocity) is { } sv)
            return FromSoundFont(sv, drum, key);
        if (_dls is null) return null;
        var hit = _dls.Find(drum, gmPatch, key);
        if (hit is null) return null;
        // Pitch offset for melodic waves: key 64 on unity 60 with fine tune 50 plays 64 − 60 − 0.5
        // = 3.5 semitones. Drums stay at 0.
        var (w, r) = hit.Value;
        // AttenuationCb is in 1/65536 centibels, and amplitude is 10^(−cB/200). For example, 60 cB
        // (3932160 raw) gives about 0.501.
        double gain = Math.Pow(10, -(w.AttenuationCb / 65536.0) / 200.0);
        // A negative start, or a loop of 8 frames or fewer, counts as no loop.
        bool loop = w.LoopStart >= 0 && w.LoopLength > 8;
        // UnityNote is the real pitch: melodic waves carry a non-standard root.
        return new VoiceSource(w.Pcm, w.Rate, drum ? 0 : key - w.UnityNote - w.FineTune / 100.0,
            w.LoopStart, w.LoopLength, gain, drum && !loop);
    }

    /// <summary>One SoundFont voice in playback form. Level, tuning (scale tuning
    /// and fine tune), release, pan and the drum exclusive class follow the
    /// SoundFont's own generators.</summary>
    internal static VoiceSource FromSoundFont(Sf2Bank.Voice v, bool drum, int key)
    {
        var w = v.Wave;
        double gain = Math.Pow(10, -(w.AttenuationCb / 65536.0) / 200.0);
        bool loop = w.LoopStart >= 0 && w.LoopLength > 8;
        // ScaleTuning is in cents per key. At 100, key 64 over unity 60 gives 4 semitones; at 50
        // it gives 2. A fine tune of 50 then subtracts 0.5.
        double semitones = (key - w.UnityNote) * v.ScaleTuning / 100.0 - w.FineTune / 100.0;
        return new VoiceSource(w.Pcm, w.Rate, semitones,
            w.LoopStart, w.LoopLength, gain, drum && !loop, Right: v.Right,
            ReleaseMs: v.ReleaseMs, WrapLoopBoundary: loop,
            Pan: v.Pan, ExclusiveGroup: drum ? v.ExclusiveClass : 0);
    }

    /// <summary>What this address would actually sound like, and why. Uses the
    /// same decisions as playback: a SET sample, a General MIDI stand-in, or
    /// silence. Cheap — reads the PCGs and SNDs, not the PCM.</summary>
    public SoundReport Describe(bool drum, int msb, int lsb, int prog)
    {
        // This takes the same lock as ResolveAll, so the report and playback read the same cached
        // state.
        lock (_lock)
        {
            // A factory drum kit plays its recorded components; an unmapped
            // address needs the explicit stand-in opt-in.
            if (drum && FactoryDrum(msb, lsb, prog) is not null)
                return new(SoundOrigin.SetSamplesPartial,
                    "Recorded dry + native ambience drum components; kit velocity layers, "
                    + "levels and pan. Pitch, envelopes, filters, chokes and effects remain incomplete.");
            if (_pa5x is not null && _pa5x.HasSound(msb, lsb, prog))
                return new(SoundOrigin.SetSamples, Loc.T("SET'in kendi sample'ları"));
            // Non-user addresses are reported as GmApproximation, not GmStandIn.
            if (!IsUserAddress(drum, msb, lsb))
                return _allowGmFallback && HasGm
                    ? new(SoundOrigin.GmApproximation, Loc.T("Yedek GM sesi ({0})", GmName))
                    : new(SoundOrigin.Silent,
                        "Factory sound: plays on the keyboard over MIDI (no General MIDI "
                        + "stand-in is switched on).");
            // Without the opt-in stand-in, a PA5x address with no tone is silent.
            if (_pa5x is not null)
                return _allowGmFallback && HasGm
                    ? new(SoundOrigin.GmStandIn, Loc.T("Yedek GM sesi ({0})", GmName))
                    : new(SoundOrigin.Silent, "Not ready: no playable samples for this sound.");
            var item = UserProgram(msb, lsb, prog, drum);
            if (item is null)
                return _allowGmFallback && HasGm
                    ? new(SoundOrigin.GmStandIn, Loc.T("bu ses SET'te yok — yedek GM ({0})", GmName))
                    : new(SoundOrigin.Silent, Loc.T("bu ses SET'te yok (boş yuva ya da bank SET'e alınmamış)"));
            // NativeSound is non-null only for MSB 121 user programs when a factory oscillator
            // player exists.
            if (!drum && NativeSound(msb, lsb, prog) is { } nativeSound)
            {
                var dependency = nativeSound.IsImportedLayout
                    ? "Imported oscillator layout · identity-bound SET RAM / verified ROM translations"
                    : "Native oscillator layout · SET RAM / original ROM IDs";
                var unresolved = nativeSound.UntranslatedRomReferences > 0
                    ? $" · {nativeSound.UntranslatedRomReferences} unresolved ROM references remain silent" : "";
                if (nativeSound.CatalogMappedRomReferences > 0)
                    unresolved += $" · {nativeSound.CatalogMappedRomReferences} exact catalog-name source matches (cross-model PCM identity unverified)";
                // Distinct bank 1 RAM identities that the SET's table lacks are split into those
                // recovered locally and those absent.
                var absentRam = Pa700SourceDependencies.Read(nativeSound, true)
                    .Where(source => source.Bank == 1).Select(source => source.RamId)
                    .Distinct(StringComparer.Ordinal).Count(id =>
                        _preview.Table?.FindById(Convert.FromHexString(id)) is null &&
                        !_preview.HasRecoveredIdentity(id));
                var recoveredRam = Pa700SourceDependencies.Read(nativeSound, true)
                    .Where(source => source.Bank == 1).Select(source => source.RamId)
                    .Distinct(StringComparer.Ordinal).Count(id =>
                        _preview.Table?.FindById(Convert.FromHexString(id)) is null &&
                        _preview.HasRecoveredIdentity(id));
                if (absentRam > 0) unresolved += $" · {absentRam} RAM identities absent from this SET";
                if (recoveredRam > 0) unresolved += $" · {recoveredRam} identity-verified local RAM recoveries (unverified keys remain silent)";
                // Only absent RAM and untranslated ROM references downgrade the result to partial.
                // Catalog matches and recovered identities still count as full.
                return new(absentRam > 0 || nativeSound.UntranslatedRomReferences > 0
                    ? SoundOrigin.SetSamplesPartial
                    : SoundOrigin.SetSamples,
                    "User Sound · " + dependency + unresolved + " · unsupported DSP remains off");
            }
            if (drum && _drums is not null && Pa700ImportedDrum.TryRead(item.BlockType, item.Decode(),
                out var kitData, out var drumProfile, _preview.Table))
            {
                // A layer whose record byte is 0xFE counts as an unresolved legacy source
                // reference.
                var unresolved = drumProfile.DrumLayers.Count(l => kitData[l.RecordOffset] == 0xFE);
                return new(unresolved == 0 ? SoundOrigin.SetSamples : SoundOrigin.SetSamplesPartial,
                    "User kit · native key/velocity layers, saved level, pan and tune"
                    + $" · {unresolved} unresolved legacy source references"
                    + (item.BlockType == 0x10050038u ? "" : " · legacy ROMs use unique exact catalog-name matches; cross-model PCM identity unverified")
                    + " · unsupported controls remain off");
            }
            // Pilot descriptions take precedence over the generic PCM check, matching the order
            // FromSet uses.
            if (!drum && _romPilot?.Describe(item) is { } romSound) return romSound;
            if (!drum && _mixedPilot?.Describe(item) is { } mixedSound) return mixedSound;
            var check = drum ? _preview.CheckKit(item) : _preview.CheckMelodic(item);
            return check.Support switch
            {
                SamplePreview.SampleSupport.Full => new(SoundOrigin.SetSamples, Loc.T("SET'in kendi sample'ları")),
                // Some layers exist and the rest are factory ROM — or, for a kit,
                // rows this SET left factory. The user provides the PCM; the other
                // rows stay with the synth. Describe them rather than falling back.
                SamplePreview.SampleSupport.Partial => new(SoundOrigin.SetSamplesPartial, check.Reason),
                // Every layer is a ROM reference (kick, strings, organ). The synth
                // holds the wave; say that.
                SamplePreview.SampleSupport.FactoryOnly => _allowGmFallback && HasGm
                    ? new(SoundOrigin.GmStandIn, Loc.T("Yedek GM sesi ({0})", GmName))
                    : new(SoundOrigin.Silent, "Not ready: ROM references contain no playable audio."),
                _ when _allowGmFallback && HasGm => new(SoundOrigin.GmStandIn, check.Reason + " · " + Loc.T("Yedek GM sesi ({0})", GmName)),
                _ => new(SoundOrigin.Silent, check.Reason),
            };
        }
    }

    /// <summary>
    /// Only the preview holds resources here.
    /// </summary>
    public void Dispose() { _preview.Dispose(); }
}
