/*
 * Holds the control-side state of a sixteen-part sampled synthesizer and turns note requests into
 * voices. Setters write part settings, mix entries and layer gains under _partLock; the mix and
 * layer-gain tables are copied, changed and republished with Volatile.Write, so readers get a
 * whole snapshot without locking. Changes to the voice list are never made directly from these
 * methods: they are queued as actions on _events, and _voices is touched only inside those
 * actions. Any change of bank, program or resolver drops the part's native sound and its voices.
 * When the voice cap is hit, the quietest voice is stolen, with released voices taken first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using TORLEVEX.Core.Playback;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.App.Sampling;

namespace TORLEVEX.App.Audio;

/// <summary>Resident performance sound: sixteen parts of sampled voices.</summary>
public sealed partial class SampleSynth
{
    /// <summary>
    /// Rate converts source sample rates into Step and voice ages into milliseconds; Parts sizes
    /// every per-part array below.
    /// </summary>
    public const int Rate = 44100, Parts = 16;
    /// <summary>
    /// When this many voices are active, one is removed through VoiceToSteal before each new voice
    /// is added.
    /// </summary>
    private const int MaxVoices = 96;
    /// <summary>
    /// Volume defaults to 100/127 (about 0.787). Gm is a deferred lookup that SetPart assigns.
    /// </summary>
    private sealed class Part { public bool Drum; public int Msb, Lsb, Program; public bool HasSound; public double Volume = 100.0 / 127.0; public Func<int> Gm = null!; }
    /// <summary>
    /// Pos is a fractional frame index into Pcm that advances by Step. Right is an optional second
    /// channel. Age counts frames and drives Envelope and drum retriggering.
    /// </summary>
    private sealed class Voice
    {
        public int Part;
        public int Key;
        public short[] Pcm = Array.Empty<short>(), Right;
        public double Pos;
        public double Step;
        public double Gain;
        public int LoopStart = -1;
        public int LoopLength;
        public bool OneShot;
        public bool Released;
        public bool Captured;
        public int CapturedReleaseStart = -1;
        public double? ReleaseMs;
        public bool WrapLoopBoundary;
        public double ReleaseFromLeft;
        public double ReleaseFromRight;
        public int Age;
        public int ReleaseAt;
        public double ReleaseEnvelope = 1.0;
        public double LeftGain = 1.0;
        public double RightGain = 1.0;
        public int EffectSend = -1;
        public int ExclusiveGroup;
        public int DrumDecay;
        public int DrumAttack;
        public bool Choke;
        public bool WetOnly;
    }
    /// <summary>
    /// Part objects are mutated in place under _partLock, unlike _mix, which is replaced as a
    /// whole.
    /// </summary>
    private readonly Part[] _parts = Enumerable.Range(0, Parts).Select(_ => new Part()).ToArray();
    private readonly List<Voice> _voices = new();
    private readonly ConcurrentQueue<Action> _events = new();
    private volatile SoundResolver? _resolver;
    /// <summary>
    /// _mix is never edited in place. Writers clone it, change the clone and publish it, so a
    /// reader holding an old array keeps a consistent view.
    /// </summary>
    private double _master = 0.35;    private PartMix[] _mix = Enumerable.Range(0, Parts).Select(_ => new PartMix()).ToArray();
    private readonly PreviewLowPass[] _filters = Enumerable.Range(0, Parts).Select(_ => new PreviewLowPass()).ToArray();
    private float[] _partBuffer = new float[65536];
    private readonly float[] _peaks = new float[Parts];
    private readonly double[] _sourceVolumes = new double[Parts];
    private readonly bool[] _sustain = new bool[Parts];
    /// <summary>
    /// Cleared under _partLock in ResetControllers.
    /// </summary>
    private readonly Dictionary<int, int>[] _pedalHeld = Enumerable.Range(0, Parts)
        .Select(_ => new Dictionary<int, int>()).ToArray();
    /// <summary>
    /// _pitch holds a ratio, so its reset value is 1, not 0.
    /// </summary>
    private readonly double[] _bendSemitones = new double[Parts], _mod = new double[Parts], _lfo = new double[Parts], _pitch = new double[Parts];
    private readonly MasterHall _hall = new(), _chorusHallReturn = new();
    private readonly SoundFxB _soundFx = new();
    private float[] _send = Array.Empty<float>(), _chorus = Array.Empty<float>();
    private float[] _chorusHall = Array.Empty<float>();
    private float[] _scratch = Array.Empty<float>();
    private float[] _delaySend = Array.Empty<float>();
    internal volatile ResidentPlaybackTask? PerformanceTask;
    private readonly bool[] _ownSend = new bool[Parts];
    /// <summary>Per-channel effect sends, -1 when not programmed (falls back
    /// to the global levels).</summary>
    private readonly int[] _reverbSend = Enumerable.Repeat(-1, Parts).ToArray();
    private readonly int[] _chorusSend = Enumerable.Repeat(-1, Parts).ToArray();

    /// <summary>Per channel, the bank identity its sound was resolved and built
    /// under. A bank or program change drops all of a channel's voices.</summary>
    private sealed record NativePart(
        object Owner,
        int Msb,
        int Lsb,
        int Program,
        Pa700SoundParameters Sound,
        Pa700RealtimePlayer Player,
        int Reverb,
        int Chorus,
        int ChorusToReverb)
    {
        public readonly ConcurrentDictionary<int, int> Keys = new();
    }

    /// <summary>
    /// A null entry means no native sound is built for the part. It is set back to null on a
    /// selection change, a resolver change and the all-channel AllOff.
    /// </summary>
    private readonly NativePart?[] _nativeParts = new NativePart?[Parts];
    /// <summary>
    /// A flat table with LayerSlots+1 slots per part, indexed part*25+layer. Slot 0 of each part is
    /// never read, because LayerGainOf answers 1 for layer 0. Example: part 2, layer 3 maps to
    /// index 53.
    /// </summary>
    private double[] _layerGain = Enumerable.Repeat(1.0, Parts * (LayerSlots + 1)).ToArray();

    public const int LayerSlots = 24;
    /// <summary>
    /// This gain replaces the velocity gain for factory layers and drum-ROM sources.
    /// </summary>
    internal const double FactoryDrumGain = 4.0;
    /// <summary>
    /// AppliedMaster divides by this value, so the default master of 0.35 gives about 0.933.
    /// </summary>
    public const double UnityMaster = 0.375;
    private bool _resolveFailed;
    /// <summary>Soft limiter knee in float-sample magnitude (~ -1.9 dBFS): transparent
    /// below, bounded above.</summary>
    private const float LimitKnee = 0.8f;

    /// <summary>
    /// An explicit 0 is kept and only -1 falls back. With a global reverb of 40: own -1 gives 40,
    /// own 0 gives 0.
    /// </summary>
    internal (int Reverb, int Chorus) EffectSends(int part, int reverb, int chorus)
    {
        int ownReverb = System.Threading.Volatile.Read(ref _reverbSend[part]);
        int ownChorus = System.Threading.Volatile.Read(ref _chorusSend[part]);
        return (ownReverb < 0 ? reverb : ownReverb, ownChorus < 0 ? chorus : ownChorus);
    }

    public string? FactoryPlaybackError { get; private set; }
    public float OutputPeak { get; private set; }
    public bool Clipped { get; private set; }

    public float Peak(int part) => Volatile.Read(ref _peaks[part]);
    public PartMix GetMix(int part) => Volatile.Read(ref _mix)[part];
    /// <summary>
    /// Gain of source layer <paramref name="layer"/> (1-24) of a part,
    /// live-readable from the voice thread.
    /// </summary>
    public void SetLayerGain(int part, int layer, double gain)
    {
        // The unsigned cast rejects negatives in the same compare: -1 becomes 4294967295, which is
        // at least 16. Out-of-range calls return silently, unlike SetMix.
        if (unchecked((uint)part) >= Parts || layer < 1 || layer > LayerSlots) return;
        lock (_partLock)
        {
            // Holding the lock while cloning stops two writers from losing each other's update.
            // Publishing the clone means a reader never sees a half-written table.
            var next = (double[])_layerGain.Clone();
            next[part * (LayerSlots + 1) + layer] = Math.Clamp(gain, 0, 2);
            Volatile.Write(ref _layerGain, next);
        }
    }
    public void ResetLayerGains()
    {
        lock (_partLock) Volatile.Write(ref _layerGain, Enumerable.Repeat(1.0, Parts * (LayerSlots + 1)).ToArray());
    }

    /// <summary>
    /// A layer outside 1-24 returns unity without indexing. The part is not range-checked here.
    /// </summary>
    public static double LayerGainOf(double[] table, int part, int layer)
    {
        return layer < 1 || layer > LayerSlots ? 1 : table[part * (LayerSlots + 1) + layer];
    }

    public double LayerGain(int part, int layer) => LayerGainOf(Volatile.Read(ref _layerGain), part, layer);
    public void SetMix(int part, PartMix mix)
    {
        // Out-of-range parts throw here, while SetLayerGain ignores them.
        if (unchecked((uint)part) >= Parts) throw new ArgumentOutOfRangeException(nameof(part));
        mix.Validate();
        lock (_partLock)
        {
            var next = (PartMix[])_mix.Clone();
            next[part] = mix;
            Volatile.Write(ref _mix, next);
        }
        // The queued purge reads the snapshot current when it runs, not necessarily the one just
        // written. It removes voices on muted parts and, if any part is soloed, voices on every
        // non-solo part.
        _events.Enqueue(() =>
        {
            var m = Volatile.Read(ref _mix);
            bool solo = m.Any(x => x.Solo);
            _voices.RemoveAll(v => m[v.Part].Mute || (solo && !m[v.Part].Solo));
        });
    }

    public void ResetMix()
    {
        ResetLayerGains();
        // Resetting the mix also silences everything through AllOff.
        lock (_partLock) Volatile.Write(ref _mix, Enumerable.Range(0, Parts).Select(_ => new PartMix()).ToArray());
        AllOff();
    }

    private readonly object _partLock = new();

    public SoundResolver? Resolver
    {
        get => _resolver;
        set
        {
            // Voices and native parts built by the old resolver are dropped before the new
            // resolver is installed.
            AllOff();
            for (int part = 0; part < Parts; part++) Volatile.Write(ref _nativeParts[part], null);
            _resolver = value;
        }
    }

    /// <summary>
    /// Clamping setter. Non-finite values fall to silence.
    /// </summary>
    public double MasterVolume
    {
        get => _master;
        // NaN or infinity gives 0, and 1.5 clamps to 1.
        set => _master = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
    }

    private double AppliedMaster { get => _master / UnityMaster; }
    public int ActiveVoices { get; private set; }
    public void SetPart(int part, bool drum, int msb, int lsb, int program, int volume, Func<int>? gmProgram = null)
    {
        lock (_partLock)
        {
            var current = _parts[part];
            // Only a real change of drum flag, bank or program drops the native sound and
            // hard-cuts voices. A volume-only call leaves sounding notes alone.
            if (current.Msb != msb || current.Lsb != lsb || current.Program != program || current.Drum != drum)
            {
                ClearNative(part);
                Volatile.Write(ref _nativeParts[part], null);
                // Hard cut of the prior sound's voices once the selection has moved.
                _events.Enqueue(() => _voices.RemoveAll(v => v.Part == part));
            }
            current.Drum = drum;
            current.Msb = msb;
            current.Lsb = lsb;
            current.Program = program;
            // Without a caller's guess the GM stand-in is the sound's own mapping.
            current.Gm = gmProgram ?? (() => GmGuess.ForSound(part, msb, lsb, program, ""));
            current.HasSound = true;
            // Values are clamped to 0-127 and stored as a 0-1 fraction.
            current.Volume = Math.Clamp(volume, 0, 127) / 127.0;
        }
    }
    public void SetChannelVolume(int part, int value)
    {
        if (unchecked((uint)part) >= Parts) return;
        lock (_partLock) _parts[part].Volume = Math.Clamp(value, 0, 127) / 127.0;
    }

    /// <summary>
    /// If Validate throws, the lock is released without publishing anything, so _mix keeps its
    /// previous snapshot.
    /// </summary>
    private void UpdateMix(int part, Func<PartMix, PartMix> change)
    {
        lock (_partLock)
        {
            var next = (PartMix[])_mix.Clone();
            var updated = change(next[part]);
            updated.Validate();
            next[part] = updated;
            Volatile.Write(ref _mix, next);
        }
    }

    /// <summary>
    /// Two latch flags per part, and four controller values per part for CC68-71, stored at index
    /// ctrl-68.
    /// </summary>
    private readonly bool[,] _soundSwitchLatch = new bool[Parts, 2];
    /// <summary>Latest values of the four sound controllers per part.</summary>
    private readonly int[,] _soundControllerValues = new int[Parts, 4];

    private void EnqueueVoices(int part, int key, int velocity, PartMix mix, IReadOnlyList<VoiceSource> sources, bool drum, bool factoryLayer = false)
    {
        // Computed on the caller's thread. A velocity of 0 is treated as 1.
        double vel = Math.Clamp(velocity, 1, 127) / 127.0;
        _events.Enqueue(() =>
        {
            // A drum retrigger removes earlier voices on the same key when any source is
            // single-trigger, or when they are older than 882 frames (20 ms). Faster repeats
            // otherwise stack.
            if (drum) _voices.RemoveAll(v => v.Part == part && v.Key == key
                && (AnySingleTrigger(sources) || v.Age > (int)(Rate * 0.020)));
            foreach (var src in sources)
            {
                // Other voices of the part in the same exclusive group start their release from
                // full level at their current age. The Choke flag keeps them from being re-marked
                // by later notes.
                if (src.ExclusiveGroup > 0)
                    foreach (var old in _voices)
                        if (old.Part == part && old.ExclusiveGroup == src.ExclusiveGroup && !old.Choke)
                        { old.Choke = true; old.Released = true; old.ReleaseAt = old.Age; old.ReleaseEnvelope = 1; }
                // Stealing before adding keeps the count at or below MaxVoices.
                if (_voices.Count >= MaxVoices) _voices.RemoveAt(VoiceToSteal());
                // Captured dynamics ignore velocity, set sources use vel^1.5 and others use vel².
                // At velocity 64, vel is about 0.504, giving about 0.358 and 0.254.
                double velocityGain = src.CapturedDynamics ? 1 : src.FromSet ? Math.Sqrt(vel) * vel : vel * vel;
                // Pan 64 keeps both sides at 1, pan 0 gives left 1 and right 0, and pan 96 gives
                // left 31/63 (about 0.49) and right 1.
                double left = src.Pan <= 64 ? 1 : (127 - src.Pan) / 63.0;
                double right = src.Pan >= 64 ? 1 : src.Pan / 64.0;
                // Step = 2^(semitones/12) × source rate / Rate, with fine cents ignored for drums;
                // +12 semitones at 22050 Hz gives a Step of 1. ReleaseMs is kept only if it is
                // finite and between 0 and 60000 ms. The layer gain is read when the action runs.
                _voices.Add(new Voice
                {
                    Part = part,
                    Key = key,
                    Pcm = src.Pcm,
                    Right = src.Right,
                    Step = Math.Pow(2, (src.Semitones + (drum ? 0 : mix.FineCents / 100.0)) / 12.0) * src.Rate / Rate,
                    Gain = src.Gain * ((factoryLayer || src.DrumRom) ? FactoryDrumGain : velocityGain)
                        * LayerGainOf(Volatile.Read(ref _layerGain), part, src.Layer),
                    LeftGain = left * src.LeftGain,
                    RightGain = right * src.RightGain,
                    ExclusiveGroup = src.ExclusiveGroup,
                    EffectSend = src.EffectSend,
                    DrumDecay = src.DrumDecay,
                    DrumAttack = src.DrumAttack,
                    WetOnly = src.WetOnly,
                    LoopStart = src.LoopStart,
                    LoopLength = src.LoopLength,
                    OneShot = src.OneShot,
                    Captured = src.CapturedDynamics,
                    CapturedReleaseStart = src.CapturedReleaseStart,
                    ReleaseMs = src.ReleaseMs is { } m && double.IsFinite(m) && m >= 0 && m <= 60000 ? m : null,
                    WrapLoopBoundary = src.WrapLoopBoundary,
                });
            }
        });
    }

    private static bool AnySingleTrigger(IReadOnlyList<VoiceSource> sources) => sources.Any(s => s.SingleTrigger);

    /// <summary>
    /// Call this only with a non-empty list; the only caller is at the voice cap. Released voices
    /// beat held ones. Within the same release state the lowest StealLevel wins, and ties go to the
    /// greater Age.
    /// </summary>
    private int VoiceToSteal()
    {
        int target = 0;
        bool releasedTarget = _voices[0].Released;
        double targetLevel = StealLevel(_voices[0]);
        for (int i = 1; i < _voices.Count; i++)
        {
            var voice = _voices[i];
            double level = StealLevel(voice);
            if ((voice.Released && !releasedTarget)
                || (voice.Released == releasedTarget
                    && (level < targetLevel || (level == targetLevel && voice.Age > _voices[target].Age))))
            {
                target = i;
                releasedTarget = voice.Released;
                targetLevel = level;
            }
        }
        return target;
    }

    private static double StealLevel(Voice voice)
    {
        // The index is clamped so a voice past its end still reads its last frame. The level is
        // the sample magnitude at the current position (the larger of the two channels), times
        // |Gain| and, once released, the release envelope.
        int index = Math.Clamp((int)voice.Pos, 0, Math.Max(0, voice.Pcm.Length - 1));
        double level = voice.Pcm.Length == 0 ? 0 : Math.Abs((double)voice.Pcm[index]);
        if (voice.Right is not null && index < voice.Right.Length)
            level = Math.Max(level, Math.Abs((double)voice.Right[index]));
        return level * Math.Abs(voice.Gain) * (voice.Released ? voice.ReleaseEnvelope : 1);
    }

    /// <summary>
    /// Controller mirrors and native parts are reset at once on the calling thread. Voices, hall,
    /// FX and filter state are cleared in a queued action.
    /// </summary>
    public void AllOff()
    {
        // Hard all-channel all-sound-off flushes native controller mirrors and
        // resets the delay and reverb context even when some channels are already
        // silent.
        for (int part = 0; part < Parts; part++)
        {
            ClearNative(part);
            Volatile.Write(ref _nativeParts[part], null);
            ResetControllers(part);
        }
        _events.Enqueue(() =>
        {
            _voices.Clear();
            _hall.Reset();
            // Hard all-sound-off also clears the shared SOUND FX B
            // context, so the post-hall output shows no decay.
            _chorusHallReturn.Reset();
            _soundFx.Reset();
            foreach (var f in _filters) f.Reset();
        });
    }

    /// <summary>CC123 all notes off on one channel.</summary>
    public void AllOff(int part)
    {
        // All notes off is channel-specific rather than an all-sound-off flush:
        // the send chains stay intact and only the channel's own filter is reset.
        ClearNative(part);
        // Unlike the all-channel overload, this leaves _nativeParts[part] set and resets only this
        // part's filter.
        ResetControllers(part);
        _events.Enqueue(() =>
        {
            _voices.RemoveAll(v => v.Part == part);
            _filters[part].Reset();
        });
    }

    /// <summary>
    /// With the envelope disabled, captured voices play at 1 and others ramp up over 176 frames
    /// (about 4 ms). Otherwise there is a linear attack, then a linear decay to Sustain. Example:
    /// attack 10, decay 100, sustain 0.5, at 60 ms gives 1 - 0.5×50/100 = 0.75. A zero attack or
    /// decay skips that stage without dividing.
    /// </summary>
    private static double Envelope(Voice v, PartMix m)
    {
        if (!m.EnvelopeEnabled) return v.Captured ? 1 : Math.Min(1, v.Age / 176.0);
        double ms = v.Age * 1000.0 / Rate;
        if (ms < m.AttackMs) return ms / m.AttackMs;
        ms -= m.AttackMs;
        return ms < m.DecayMs ? 1 - (1 - m.Sustain) * ms / m.DecayMs : m.Sustain;
    }

    /// <summary>
    /// Returns the controller mirrors (effect sends, sustain, pitch bend,
    /// modulation, sound controllers and switches) to their power-on state.
    /// Volumes, program and bank are untouched.
    /// </summary>
    private void ResetControllers(int part)
    {
        // Restores the -1 sentinel, so EffectSends falls back to the global sends.
        Volatile.Write(ref _reverbSend[part], -1);
        Volatile.Write(ref _chorusSend[part], -1);
        _sustain[part] = false;
        _bendSemitones[part] = 0;
        _mod[part] = 0;
        // CC68 through CC71 map to indexes 0-3.
        for (int ctrl = 68; ctrl <= 71; ctrl++) _soundControllerValues[part, ctrl - 68] = 0;
        for (int ch = 0; ch < 2; ch++) _soundSwitchLatch[part, ch] = false;
        _pitch[part] = 1;
        // Locked because _pedalHeld is guarded by _partLock.
        lock (_partLock) _pedalHeld[part].Clear();
    }

    /// <summary>
    /// Advances the part's vibrato LFO and returns the pitch ratio from bend
    /// and modulation; ratios outside 0.25-4.0 fall back to 1.
    /// </summary>
    private double AdvancePitch(int part, int frames)
    {
        // The LFO runs at 5 Hz. For example, 441 frames advance the phase by 2π×5×0.01, about
        // 0.314 rad.
        _lfo[part] += 2.0 * Math.PI * 5.0 * frames / Rate;
        // Wraps a very large phase back into 0-2π so Math.Sin keeps its precision.
        if (_lfo[part] > 1e6) _lfo[part] %= 2.0 * Math.PI;
        // Full modulation (127) adds ±0.5 semitone of vibrato on top of the bend.
        double s = _bendSemitones[part] + Math.Sin(_lfo[part]) * (_mod[part] / 127.0) * 0.5;
        double r = Math.Pow(2.0, s / 12.0);
        return double.IsFinite(r) && r >= 0.25 && r <= 4.0 ? r : 1.0;
    }

    /// <summary>Soft float limiter (tanh above the knee, identity below);
    /// non-finite input gives silence.</summary>
    internal static float SoftLimit(float x)
    {
        // NaN or infinite samples become silence rather than spreading through the mix.
        if (!float.IsFinite(x)) return 0;
        float ax = Math.Abs(x);
        if (ax <= LimitKnee) return x;
        const float range = 1f - LimitKnee; // output stays below unity
        // Example: x = 1.0 gives tanh(0.2/0.2) ≈ 0.7616, so y ≈ 0.8 + 0.2×0.7616 ≈ 0.952. Because
        // tanh stays below 1, the output magnitude stays below 1.0.
        float y = LimitKnee + range * MathF.Tanh((ax - LimitKnee) / range);
        return x < 0 ? -y : y;
    }
}
