/*
 * Holds one oscillator's sound parameters as raw values, with a basic profile for its number and
 * velocity range. Derived members convert these values: pan is centred on 64, velocity is mapped
 * linearly into a scaled range, and level words become decibels.
 */
namespace TORLEVEX.Core.Format.Sound;

public sealed record Pa700OscillatorParameters(Pa700OscillatorProfile Basic,
    int HighLevelWord, int LowLevelWord, int AmpLevelWord, int PanRaw,
    int ScaledVelocityBottom, int ScaledVelocityTop, int FilterACutoff,
    int AmpVelocityIntensity, Pa700FilterEnvelope FilterEnvelope,
    Pa700AmpEnvelope AmpEnvelope, int AmpTrackLowKey, int AmpTrackHighKey,
    int AmpTrackLowRamp, int AmpTrackHighRamp, int TransposeSemitones)
{
    public int Number => Basic.Number;
    public int FineTuneCents { get; init; }
    public int DamperMode { get; init; }
    public int NoNoteOffFrom { get; init; } = 128;
    public int FilterTrim { get; init; } = 99;
    public int FilterResonance { get; init; }
    public int FilterTrackIntensity { get; init; }
    public int FilterEgIntensity { get; init; }
    public int FilterEgVelocity { get; init; }
    public int FilterTrackLowKey { get; init; } = 60;
    public int FilterTrackHighKey { get; init; } = 60;
    public int FilterTrackLowRamp { get; init; }
    public int FilterTrackHighRamp { get; init; }

    // RAW panpot 1-127 centers on 64; any other value gives no pan
    public int? Pan => PanRaw >= 1 && PanRaw <= 127 ? PanRaw - 64 : null;

    public double ScaleVelocity(int velocity)
    {
        var bottom = Basic.VelocityBottom;
        var top = Basic.VelocityTop;
        // Equal profile bounds would divide by zero below, so the scaled top value is returned for
        // every velocity.
        if (bottom == top)
        {
            return ScaledVelocityTop;
        }
        // With bounds 0 and 127, scaled values 0 and 100, and velocity 64, v is about 0.504,
        // giving about 50.4. Velocities outside the bounds clamp to an end value.
        var v = Math.Clamp((double)(velocity - bottom) / (top - bottom), 0.0, 1.0);
        return ScaledVelocityBottom + (v * (ScaledVelocityTop - ScaledVelocityBottom));
    }

    // Level word -> dB relative to 32768; a 0 word is silence
    public static double LevelDb(int word) =>
        word == 0 ? double.NegativeInfinity : 20.0 * Math.Log10(word / 32768.0);

    /// <summary>
    /// A word of 32768 gives 0 dB, and 16384 gives about -6.02 dB.
    /// </summary>
    public double HighLevelDb => LevelDb(HighLevelWord);
    public double LowLevelDb => LevelDb(LowLevelWord);
    public double AmpLevelDb => LevelDb(AmpLevelWord);
}
