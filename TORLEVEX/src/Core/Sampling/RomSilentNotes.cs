/*
 * Decides from an audio analysis whether a capture must halt and whether a reference note proves
 * MIDI and both inputs work.
 */
namespace TORLEVEX.Core.Sampling;

public static class RomSilentNotes
{
    public const int ReviewExitCode = 3;
    public static bool MustStop(AudioAnalysis analysis, CaptureSettings settings, bool requireAudible, bool rejectReleaseLimit)
    {
        double peak = Math.Max(analysis.PeakLeft, analysis.PeakRight);
        // Peak limit 10^-0.3 is about -6 dBFS; the baseline limit is the silence threshold as
        // amplitude, e.g. SilenceDb -60 gives 0.001.
        return analysis.HeldCapped || analysis.HeldTailNeedsReview || (rejectReleaseLimit && analysis.ReleaseCapped) || analysis.ClippedSamples > 0 || (!analysis.Silent && analysis.MissingChannel) || peak > Math.Pow(10, -0.3) || Math.Max(analysis.BaselineLeft, analysis.BaselineRight) >= Math.Pow(10, settings.SilenceDb / 20) || (requireAudible && analysis.Silent);
    }
    public static void VerifyReference(AudioAnalysis analysis, CaptureSettings settings)
    {
        double threshold = Math.Pow(10, settings.SilenceDb / 20);
        // Stricter than MustStop: each channel's peak must exceed both the threshold and four
        // times that channel's own baseline, and any release cap fails.
        if (analysis.Silent || analysis.MissingChannel || analysis.ClippedSamples > 0 || analysis.HeldCapped || analysis.ReleaseCapped || analysis.PeakLeft <= Math.Max(threshold, analysis.BaselineLeft * 4) || analysis.PeakRight <= Math.Max(threshold, analysis.BaselineRight * 4) || Math.Max(analysis.PeakLeft, analysis.PeakRight) > Math.Pow(10, -0.3) || Math.Max(analysis.BaselineLeft, analysis.BaselineRight) >= threshold)
            throw new IOException("Silent-note connection check failed. Check MIDI and both audio inputs. Progress preserved.");
    }
}
