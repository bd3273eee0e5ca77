/*
 * Turns factory programs into settings that a realtime player can use over recorded ROM sources.
 * Find parses each program once through PrepareParameters and caches the result per bank/program
 * key under a lock. PrepareParameters zeroes selected bytes in oscillator blocks and then reads
 * the data again. Dsp maps one oscillator's stored envelope, filter, velocity, pan and tuning
 * values to an OscillatorDsp. It uses the shared release and velocity tables, interpolating
 * between their anchors.
 */
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Playback;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

public sealed class FactoryOscillatorPlayback(FactoryRomLibrary library)
{
    /// <summary>
    /// Built once from the library catalog, and every player made by CreatePlayer reads this same
    /// source object.
    /// </summary>
    private readonly RecordedPa700WaveSource _sources = new(library.Catalog);
    /// <summary>
    /// Cache of prepared parameters, guarded in Find by locking on the dictionary itself.
    /// </summary>
    private readonly Dictionary<(int Msb, int Lsb, int Program), Pa700SoundParameters> _programs = [];

    /// <summary>
    /// Natural-log step per cutoff unit: each unit multiplies the cutoff by about 1.07, which is
    /// about 0.0976 octave, and both Dsp and FilterEgOctaves use it.
    /// </summary>
    public const double CutoffSlope = 0.06766369484138506;

    /// <summary>
    /// Checked on every access, so the preview is on only while this marker file exists in the
    /// application folder.
    /// </summary>
    public static bool Enabled => File.Exists(Path.Combine(AppContext.BaseDirectory, "factory-oscillator-preview.enabled"));

    public Pa700RealtimePlayer CreatePlayer() => new(_sources, 44100, true)
    {
        MasterVolume = 1,
        UseNativeDamperPolicy = true,
        LimitOutput = false,
    };

    public Pa700SoundParameters? Find(int msb, int lsb, int program)
    {
        lock (_programs)
        {
            if (_programs.TryGetValue((msb, lsb, program), out var prepared)) return prepared;
            // Programs absent from the library, or without parameters, return null and are not
            // cached, so they are looked up again on the next call.
            var native = library.Find(msb, lsb, program)?.Binding.Parameters;
            if (native is null) return null;
            var parameters = PrepareParameters(native);
            if (parameters is null) return null;
            _programs.Add((msb, lsb, program), parameters);
            return parameters;
        }
    }

    internal static Pa700SoundParameters? PrepareParameters(Pa700SoundParameters native)
    {
        var data = native.CopyOriginalData();
        for (var index = 0; index < native.Oscillators.Count; index++)
        {
            // Oscillator blocks are 198 bytes each, laid out back to back from offset 313, and the
            // span writes straight into data.
            var block = data.AsSpan(313 + index * 198, 198);
            int cents = block[0x25], semitones = block[0x26];
            // Blocks that pass this test keep their bytes and all others get the listed bytes
            // zeroed; e.g. cents 1, semitones 1 with byte 0x27 at 5 is kept, while cents 2 is
            // zeroed.
            if (block[0x27] <= 11 && ((cents == 0 && semitones == 0) || (cents == 1 && semitones <= 1))) continue;
            block[11] = block[12] = block[26] = block[27] = 0;
            block[37] = block[38] = block[39] = 0;
        }
        // The edited bytes are parsed again rather than patched into native, so a failed parse
        // returns null and nothing is cached.
        if (!Pa700SoundParameters.TryRead(268763192, data, out var prepared)) return null;
        prepared.CopyImportProvenanceFrom(native);
        return prepared;
    }

    internal RecordedRomCatalog Catalog => library.Catalog;

    /// <summary>
    /// Release value to time-constant anchors, sorted by value, which ReleaseTau interpolates
    /// between.
    /// </summary>
    private static readonly (int Value, double Tau)[] Releases =
    [
        (0, 0.0006), (30, 0.02791516816765096), (49, 0.10714477854056997), (50, 0.11453689050580841), (51, 0.12328858482590549),
        (52, 0.13151884192795868), (54, 0.1516601296798399), (64, 0.3022593256813792), (80, 0.9192189427368868), (99, 20.864657487864637),
    ];

    /// <summary>
    /// Velocity response anchors by intensity; intensity 0 has start 1 and exponent 1, giving a
    /// flat gain of 1.
    /// </summary>
    private static readonly (int Intensity, double Start, double Exponent)[] VelocityCurves =
    [
        (0, 1.0, 1.0), (40, 0.60245, 3.0980509935923535), (70, 0.3075, 3.089214170235957),
        (74, 0.26515, 3.062614934810071), (78, 0.2386, 3.148074633771489), (80, 0.22815, 3.195779132287144),
    ];

    public static double ReleaseTau(int value)
    {
        // Interpolates geometrically between neighbours; e.g. 40 lies between 30 and 49 at
        // fraction 10/19, giving about 0.057, and values above 99 fall through to 20.86.
        for (var index = 1; index < Releases.Length; index++)
        {
            if (value > Releases[index].Value) continue;
            var (lowValue, lowTau) = Releases[index - 1];
            var (highValue, highTau) = Releases[index];
            var fraction = (value - lowValue) / (double)(highValue - lowValue);
            return Math.Exp(Math.Log(lowTau) * (1 - fraction) + Math.Log(highTau) * fraction);
        }
        return Releases[^1].Tau;
    }

    public static double VelocityGain(int intensity, double velocity)
    {
        // The curve always reaches 1 at velocity 127; at intensity 80 and velocity 0 it gives
        // 0.22815^3.196, about 0.009.
        var input = Math.Clamp(velocity, 0, 127) / 127.0;
        // Intensities above 80 stop at the last pair with position clamped to 1, reusing the 80
        // curve; e.g. 60 picks 40..70 at position 2/3, start about 0.406.
        var index = 1; while (index < VelocityCurves.Length - 1 && intensity > VelocityCurves[index].Intensity) index++;
        var low = VelocityCurves[index - 1]; var high = VelocityCurves[index];
        var position = Math.Clamp((intensity - low.Intensity) / (double)(high.Intensity - low.Intensity), 0, 1);
        var start = low.Start + (high.Start - low.Start) * position;
        var exponent = low.Exponent + (high.Exponent - low.Exponent) * position;
        return Math.Pow(start + (1 - start) * input, exponent);
    }

    public static OscillatorDsp Dsp(Pa700SelectedSource selected, int key, int velocity)
    {
        static double Level(int x) => Math.Clamp(x / 99.0, 0, 1);
        // Stage times are four release time constants capped at 30, and a value of zero stays an
        // instant stage.
        static double Time(int x) => x == 0 ? 0 : Math.Min(30, ReleaseTau(x) * 4);
        var parameters = selected.Parameters;
        var amplitude = parameters.AmpEnvelope;
        var releaseTau = ReleaseTau(amplitude.ReleaseTime);
        // Only release value 54 gets a short hold before the release.
        var releaseHoldSeconds = amplitude.ReleaseTime == 54 ? 0.0249 : 0;
        var amplitudeEnvelope = new OscillatorEnvelope(
            Level(amplitude.Start), Level(amplitude.AttackLevel), Level(amplitude.Break), Level(amplitude.Sustain),
            Time(amplitude.AttackTime), Time(amplitude.DecayTime), Time(amplitude.SlopeTime),
            Math.Min(120, releaseTau * 12), 0, releaseHoldSeconds, releaseTau);

        // Value 66 uses a fixed frequency instead of the exponential law, and value 0 gives about
        // 35.3.
        var cutoff = parameters.FilterACutoff == 66
            ? 3126.932678942234
            : Math.Exp(3.5626430894920342 + CutoffSlope * parameters.FilterACutoff);
        // Pan values outside 1..127 fall back to the centre value 64.
        var pan = parameters.PanRaw is >= 1 and <= 127 ? parameters.PanRaw : 64;

        var filter = parameters.FilterEnvelope;
        // True when all five filter envelope levels are zero.
        var flatLevel = filter.Start == 0 && filter.AttackLevel == 0 && filter.Break == 0 && filter.Sustain == 0 && filter.ReleaseLevel == 0;
        var staticCutoff = parameters.FilterACutoff == 0 &&
                           parameters.FilterEgIntensity == 0 &&
                           parameters.FilterEgVelocity == 0 &&
                           !TrackingCanRaiseCutoff(parameters, key);

        // The filter envelope and its octave depth are built only when EG intensity or velocity is
        // set and cutoff is below 99.
        var dynamicCutoff = (parameters.FilterEgIntensity != 0 || parameters.FilterEgVelocity != 0) &&
                            parameters.FilterACutoff < 99;
        var velocityFraction = Math.Clamp(parameters.ScaleVelocity(velocity), 0, 127) / 127.0;
        var egOctaves = dynamicCutoff
            ? FilterEgOctaves(parameters.FilterEgIntensity, parameters.FilterEgVelocity, velocityFraction)
            : 0;
        var envelope = dynamicCutoff
            ? new OscillatorEnvelope(Level(filter.Start), Level(filter.AttackLevel), Level(filter.Break), Level(filter.Sustain),
                Time(filter.AttackTime), Time(filter.DecayTime), Time(filter.SlopeTime),
                Math.Min(120, ReleaseTau(filter.ReleaseTime) * 12), Level(filter.ReleaseLevel), 0, ReleaseTau(filter.ReleaseTime))
            : null;

        // Every path into the filter still needs cutoff below 99, so at 99 the filter is off.
        var enabled = (flatLevel || staticCutoff || dynamicCutoff) && parameters.FilterACutoff < 99;
        // Bank 0 sources get four times the velocity gain. The first pan gain falls above 64 and
        // the second below it: pan 32 gives 1 and 0.5, pan 127 gives 0 and 1. Fine tune beyond
        // ±1200 drops to 0.
        return new(
            amplitudeEnvelope, enabled, Math.Clamp(cutoff, 10, 21_000), 0.5, envelope, egOctaves,
            (selected.Bank == 0 ? 4 : 1) * VelocityGain(parameters.AmpVelocityIntensity, parameters.ScaleVelocity(velocity)),
            pan <= 64 ? 1 : (127 - pan) / 63.0, pan >= 64 ? 1 : pan / 64.0,
            2, parameters.FineTuneCents is >= -1_200 and <= 1_200 ? parameters.FineTuneCents : 0, 0, 1);
    }

    /// <summary>
    /// Dividing CutoffSlope by ln 2 turns cutoff units into octaves, and velocity adds half its EG
    /// amount; e.g. intensity 50 with no velocity term is about 4.9 octaves, clamped to ±12.
    /// </summary>
    public static double FilterEgOctaves(int intensity, int velocityToEg, double velocityFraction) =>
        Math.Clamp((intensity + velocityToEg * Math.Clamp(velocityFraction, 0, 1) * 0.5) * (CutoffSlope / Math.Log(2)), -12, 12);

    private static bool TrackingCanRaiseCutoff(Pa700OscillatorParameters parameters, int key)
    {
        // Tracking can raise the cutoff only for keys outside the low/high key range when the ramp
        // on that side is positive.
        if (parameters.FilterTrackIntensity == 0) return false;
        if (key > parameters.FilterTrackHighKey) return parameters.FilterTrackHighRamp > 0;
        return key < parameters.FilterTrackLowKey && parameters.FilterTrackLowRamp > 0;
    }
}
