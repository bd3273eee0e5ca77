/*
 * Describes one progress snapshot, deriving a percentage and time remaining from its counts.
 */
namespace TORLEVEX.Core.Libraries;

public sealed record LibraryProgress(
    string Phase,
    long Completed,
    long Total,
    double BytesPerSecond,
    string? File)
{
    public double Percent => Total == 0 ? 0 : Math.Min(100, Completed * 100.0 / Total);
    /// <summary>
    /// This is null when the rate is zero, negative or NaN. For example, Total 1000, Completed 500
    /// and 100 bytes per second give 5 seconds.
    /// </summary>
    public TimeSpan? Remaining => !(BytesPerSecond > 0) ? null : TimeSpan.FromSeconds(Math.Max(0, Total - Completed) / BytesPerSecond);
}
