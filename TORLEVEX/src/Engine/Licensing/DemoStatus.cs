using System;

namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// The state of the free demo.
/// </summary>
public sealed record DemoStatus(
    DateTimeOffset Start,
    DateTimeOffset Ends,
    DateTimeOffset Now,
    bool Expired,
    string? Reason)
{
    /// <summary>How much time of the trial is left, as a <see cref="TimeSpan"/>.</summary>
    public TimeSpan Remaining => Expired || Ends <= Now ? TimeSpan.Zero : Ends - Now;

    /// <summary>How much of the trial is left, between 0 and 1 (for the progress bar).</summary>
    public double Fraction => Expired ? 0 : Math.Clamp(Remaining / DemoTrial.Duration, 0, 1);
}
