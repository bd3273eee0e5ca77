/*
 * Immutable record of nullable clip track settings, compared by value.
 */
namespace TORLEVEX.Core.Format.Conversion;

public sealed record ClipTrackParams(
    int? KeyLow,
    int? KeyHigh,
    bool? KeyRange,
    int? Wrap,
    int? Ntt,
    int? Ntr,
    int? ReTrigger,
    bool? Tension
);
