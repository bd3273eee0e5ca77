/*
 * Defines an oscillator's calibration: an envelope with four levels and timed segments, and a DSP
 * record that adds filter, gain, pitch and key-tracking settings. Held computes the envelope level
 * during a held note by moving through the attack, decay and slope segments in turn. The DSP
 * record's Validate checks both envelopes first, then its own ranges against the sample rate, and
 * throws ArgumentException on any bad value.
 */
namespace TORLEVEX.Core.Playback;

/// <summary>
/// Physical oscillator envelope.
/// </summary>
public sealed record OscillatorEnvelope(double Start, double Attack, double Break, double Sustain,
    double AttackSeconds, double DecaySeconds, double SlopeSeconds, double ReleaseSeconds,
    double ReleaseLevel = 0, double ReleaseDelaySeconds = 0, double? ReleaseTimeConstantSeconds = null) {
    public void Validate() {
        // Levels must lie in [-1, 1] and times in [0, 120] seconds, and a given time constant must
        // be positive; NaN and infinity fail every check.
        if (new[] { Start, Attack, Break, Sustain, ReleaseLevel }.Any(v => !double.IsFinite(v) || v < -1 || v > 1) ||
            new[] { AttackSeconds, DecaySeconds, SlopeSeconds, ReleaseSeconds, ReleaseDelaySeconds }
                .Any(v => !double.IsFinite(v) || v < 0 || v > 120) ||
            ReleaseTimeConstantSeconds is { } c && (!double.IsFinite(c) || c <= 0 || c > 120))
            throw new ArgumentException("Invalid physical envelope calibration.");
    }

    public double Held(double seconds) {
        // A zero-length segment is skipped for any non-negative time, so its division by zero is
        // never reached.
        if (seconds < AttackSeconds) return Lerp(Start, Attack, seconds / AttackSeconds);
        seconds -= AttackSeconds;
        if (seconds < DecaySeconds) return Lerp(Attack, Break, seconds / DecaySeconds);
        seconds -= DecaySeconds;
        // Example: attack 0.1, decay 0.2, slope 0.5, time 0.4 leaves 0.1 into the slope, so t is
        // 0.2 of the way from Break to Sustain; from 0.8 onward it returns Sustain.
        return seconds < SlopeSeconds ? Lerp(Break, Sustain, seconds / SlopeSeconds) : Sustain;
    }

    /// <summary>
    /// The clamp keeps the result between a and b even when t is outside [0, 1].
    /// </summary>
    internal static double Lerp(double a, double b, double t) => a + (b - a) * Math.Clamp(t, 0.0, 1.0);
}

/// <summary>
/// Shared oscillator DSP calibration. Filter envelopes are independent and may
/// differ from the amplitude envelope.
/// </summary>
public sealed record OscillatorDsp(OscillatorEnvelope Amp, bool FilterEnabled = false,
    double CutoffHz = 20000, double Q = 0.707, OscillatorEnvelope? FilterEnvelope = null,
    double FilterOctaves = 0, double VelocityGain = 1, double LeftGain = 1, double RightGain = 1,
    int FilterStages = 1, double PitchCents = 0, double KeyTrackOctaves = 0, double AmpKeyGain = 1) {
    public void Validate(int rate) {
        Amp.Validate(); FilterEnvelope?.Validate();
        // The cutoff must be below half the rate only when filtering is on; dividing by 2d keeps
        // odd rates exact.
        if (!double.IsFinite(CutoffHz) || CutoffHz < 10 || FilterEnabled && CutoffHz >= rate / 2d ||
            !double.IsFinite(Q) || Q is < .5 or > 20 || !double.IsFinite(FilterOctaves) ||
            FilterOctaves is < -12 or > 12 || !double.IsFinite(KeyTrackOctaves) ||
            KeyTrackOctaves is < -8 or > 8 || !double.IsFinite(AmpKeyGain) ||
            AmpKeyGain is < .05 or > 4 || !double.IsFinite(PitchCents) ||
            PitchCents is < -1200 or > 1200 || FilterStages is < 1 or > 3 ||
            new[] { VelocityGain, LeftGain, RightGain }.Any(v => !double.IsFinite(v) || v < 0 || v > 4))
            throw new ArgumentException("Invalid physical oscillator DSP calibration.");
    }
}
