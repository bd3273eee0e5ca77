using System.IO;

namespace TORLEVEX.Core.Sampling;

/// <summary>
/// Converts a captured navigator velocity curve into the current audition gain. The table only
/// changes the scale: ordering, pitch, layer split and the PROG file remain unchanged.
/// </summary>
public static class VelocityGain
{
    /// <summary>
    /// Rejects a table the navigator cannot have learnt from the module: too few or too many points,
    /// a velocity out of range, duplicated or out of order, or an unusable gain.
    /// </summary>
    public static void Validate(VelocityGainPoint[] curve)
    {
        if (curve.Length is < 2 or > 127 ||
            curve.Any(p => p.Velocity is < 1 or > 127 || !double.IsFinite(p.Gain) || p.Gain is < 0 or > 1) ||
            !curve.Select(p => p.Velocity).SequenceEqual(curve.Select(p => p.Velocity).Distinct().Order()))
        {
            throw new InvalidDataException("Invalid captured velocity gain curve.");
        }
    }

    /// <summary>The gain at a piano key velocity, or <c>1</c> when the layer was not captured.</summary>
    public static double At(VelocityGainPoint[]? curve, int velocity)
    {
        // A gain of 1 leaves the level unchanged.
        if (curve is null) return 1;
        // Below the first point and above the last, the end gains hold flat.
        if (velocity <= curve[0].Velocity) return curve[0].Gain;
        for (var i = 1; i < curve.Length; i++)
        {
            if (velocity <= curve[i].Velocity)
            {
                var low = curve[i - 1];
                var high = curve[i];
                // Linear between the neighbouring points: (1, 0.2) and (127, 1.0) give 0.6 at
                // velocity 64. Strictly rising velocities keep the divisor above zero.
                return low.Gain + (high.Gain - low.Gain) * (velocity - low.Velocity) /
                       (high.Velocity - low.Velocity);
            }
        }
        return curve[^1].Gain;
    }
}
