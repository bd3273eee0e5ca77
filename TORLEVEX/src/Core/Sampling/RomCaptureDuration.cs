/*
 * Picks hold and release settings per ROM sound family and judges whether a captured take held
 * long enough. ForSource derives the settings, HoldMilliseconds supplies the per-family hold that
 * Accepts and Requirement also use, and SameCaptureWindow compares two settings and preset pairs
 * on every field that shapes the recorded window. The two records hold per-note data, and their
 * optional manifest fields are left out of JSON when null.
 */
using System;
using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Sampling
{
    public sealed record RomReusedTake(int Note,string Archive,string ReceiptFile,string Sha256)
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LibraryManifest { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LibraryManifestSha256 { get; init; }
    }
    public sealed record RomDurationGap(int Note,string Archive,string Reason);

    public static class RomCaptureDuration
    {
        public static CaptureSettings ForSource(CaptureSettings settings,RomCaptureFamily family,string name)
        {
            // Only plucked-family sources whose names lack piano or clav end their hold on
            // silence; they also get a 300 ms silence window and keep the full hold if silence
            // times out.
            bool plucked=EndsWhenSilent(family,name);
            // LongEffect sources get a 20000 ms release ceiling; every other family keeps the
            // ceiling passed in.
            return settings with
            {
                HoldMs=HoldMilliseconds(family), PadHoldMs=HoldMilliseconds(family),
                EndHeldNoteWhenSilent=plucked,
                KeepFullHoldOnSilenceTimeout=plucked,
                SilenceWindowMs=plucked?300:settings.SilenceWindowMs,
                EndHeldNoteOnStableTail=false,
                RetainHeldTailForReview=false,
                MaxReleaseMs=family==RomCaptureFamily.LongEffect?20000:settings.MaxReleaseMs
            };
        }
        /// <summary>
        /// Hold is compared through HoldFor with each side's own preset, so equal settings can
        /// still differ when the presets yield different holds.
        /// </summary>
        public static bool SameCaptureWindow(CaptureSettings prior,FactoryPreset priorPreset,
            CaptureSettings target,FactoryPreset targetPreset)
            =>prior.HoldFor(priorPreset)==target.HoldFor(targetPreset)&&
              prior.EndHeldNoteWhenSilent==target.EndHeldNoteWhenSilent&&
              prior.KeepFullHoldOnSilenceTimeout==target.KeepFullHoldOnSilenceTimeout&&
              prior.EndHeldNoteOnStableTail==target.EndHeldNoteOnStableTail&&
              prior.RetainHeldTailForReview==target.RetainHeldTailForReview&&
              prior.MinReleaseMs==target.MinReleaseMs&&prior.MaxReleaseMs==target.MaxReleaseMs&&
              prior.SilenceWindowMs==target.SilenceWindowMs&&prior.SilenceDb==target.SilenceDb;

        public static bool Accepts(RomCaptureFamily family,AudioAnalysis analysis,CaptureFormat format)
        {
            int rate=format.SampleRate;
            // A non-positive rate, an empty or reversed held span, or any capped or review-flagged
            // phase rejects the take.
            if(rate<=0||analysis.NoteOffFrame<=analysis.NoteOnFrame||
               analysis.HeldCapped||analysis.HeldTailNeedsReview||analysis.ReleaseCapped)return false;
            long frames=analysis.NoteOffFrame-analysis.NoteOnFrame;
            // A plucked take that ended on silence needs only 0.4 s held: 19200 frames at 48000
            // Hz.
            if(family==RomCaptureFamily.PianoGuitarPlucked&&analysis.HeldEndedWhenSilent)
                return frames>=rate*0.4;
            // Otherwise the held span may fall at most 0.1 s short of the family hold:
            // ElectricPiano at 48000 Hz needs 48000*1.9 = 91200 frames.
            return frames>=(long)(rate*(HoldMilliseconds(family)/1000.0-0.1));
        }

        /// <summary>
        /// Any family outside these seven throws ArgumentOutOfRangeException.
        /// </summary>
        public static int HoldMilliseconds(RomCaptureFamily family)=>family switch
        {
            RomCaptureFamily.PianoGuitarPlucked=>4000,RomCaptureFamily.ElectricPiano=>2000,
            RomCaptureFamily.StringsFluteBrassChoir=>2500,RomCaptureFamily.PadOrganSimpleSynth=>2000,
            RomCaptureFamily.NoiseEffect=>500,RomCaptureFamily.EvolvingPad=>4000,
            RomCaptureFamily.LongEffect=>1000,_=>throw new ArgumentOutOfRangeException(nameof(family))
        };

        public static bool EndsWhenSilent(RomCaptureFamily family,string name)
            =>family==RomCaptureFamily.PianoGuitarPlucked&&
              !name.Contains("piano",StringComparison.OrdinalIgnoreCase)&&
              !name.Contains("clav",StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Formats the hold with at most one decimal, so 2500 ms reads 2.5 and 4000 ms reads 4.
        /// </summary>
        public static string Requirement(RomCaptureFamily family)
            =>$"{HoldMilliseconds(family)/1000.0:0.#} seconds held, or verified early silence for plucked sources; no capped takes";
    }
}
