/*
 * Proposes a sustain loop for one recorded ROM take and never installs it. Analyze first filters
 * by capture family, then by verified capture quality, and only then reads the root wave and
 * searches for a stereo loop. Each early exit returns a proposal with a null loop and a reason
 * string.
 */
using System;
using TORLEVEX.Core.Playback;
using TORLEVEX.Core.Sampling;
namespace TORLEVEX.App.Sampling;

public sealed record RomSustainProposal(int RomId, int Note, string WaveSha256,
    RomLoopCandidate? Loop, string Reason);

/// <summary>Measurement-only helpers; callers must audition before installation.</summary>
public static class RomSustainPreparation
{
    public static RomSustainProposal Analyze(RecordedRomSource source, RecordedRomTake take,
        System.Threading.CancellationToken cancel = default)
    {
        if (source.RomId < 0 || take.Note is < 0 or > 127)
            throw new ArgumentException("Invalid original source identity.");
        // The family comes from the source name at Eco size; only these three sustaining families
        // go on to loop search.
        RomCaptureFamily family = RomBatchQueue.Profile(source.Name, RomLibrarySize.Eco).Family;
        if (family is not (RomCaptureFamily.PadOrganSimpleSynth or RomCaptureFamily.StringsFluteBrassChoir
            or RomCaptureFamily.EvolvingPad))
            return new RomSustainProposal(source.RomId, take.Note, take.Sha256, null,
                "Decay/noise/effect source: no automatic sustain loop.");

        // Verification runs only after the family gate, so decay and effect sources skip it.
        // Review flags, silence or any clipped sample stop the analysis.
        TakeReceipt receipt = RecordedRomCatalog.Verify(source, take);
        if (receipt.Analysis.NeedsReview || receipt.Analysis.Silent ||
            receipt.Analysis.ClippedSamples != 0)
            return new RomSustainProposal(source.RomId, take.Note, take.Sha256, null,
                "Capture quality review required.");
        OscillatorWave root = RecordedPa700WaveSource.ReadRoot(source, take);
        // The probe covers the whole take from sample 0 at velocity 127. Its noise floor is the
        // larger channel baseline, for example 0.003 when the left is 0.002 and the right is
        // 0.003.
        RomLoopCandidate loop = RomSourceAnalysis.FindLoop(new RomProbeSignal(take.Note, 127,
            root.Rate, root.Left.ToArray(), root.Right.ToArray(), 0, root.Left.Length,
            Math.Max(receipt.Analysis.BaselineLeft, receipt.Analysis.BaselineRight)), cancel);
        return new RomSustainProposal(source.RomId, take.Note, take.Sha256, loop,
            loop == null ? "No stable stereo seam passed the existing drift/noise/error gates; retain unlooped source."
                         : "Measured candidate only. Requires long-hold/render/listening validation; not installed.");
    }
}
