/*
 * Immutable record holding take count, maximum time, audio bytes and required free bytes.
 */
namespace TORLEVEX.Core.Sampling;

public sealed record CaptureEstimate(long Takes, TimeSpan MaximumTime, long AudioBytes, long RequiredFreeBytes);
