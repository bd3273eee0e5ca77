/*
 * Turns a capture session's verified takes into a serializable sample map of key and velocity
 * ranges, trimmed frame bounds and optional loop points. Build walks the effective plan's takes
 * and applies the optional preset filter. A take that fails verification becomes a warning with no
 * region, while analysis flags such as clipping or silence add warnings but keep the region. Key
 * and velocity ranges come from Zone, which splits the span between neighbouring roots at their
 * midpoints. A measured zone from the plan replaces the generated bounds when one exists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Sampling;

/// <summary>One recorded take mapped to its key and velocity range, with trim and loop points.</summary>
public sealed record SampleRegion(
    string TakeId, FactoryPreset Preset, string File, string Sha256, CaptureFormat Format, int Root, int LowKey, int HighKey,
    int LowVelocity, int HighVelocity, int Repetition, long StartFrame, long EndFrame, long LoopStart, long LoopEnd, bool Silent,
    long ReleaseFrame = -1) {
    /// <summary>
    /// The curve is left out of the JSON when null, which happens when the take has no measured
    /// zone.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public VelocityGainPoint[]? GainCurve { get; init; }
}

public sealed record SampleLibrary(int SchemaVersion, SourceIdentity Source, string PlanHash, string MappingOrigin, SampleRegion[] Regions, string[] Warnings);

/// <summary>Loop edit bound to the hash of the exact recorded take it expects.</summary>
public sealed record LoopEdit(string Sha256, long Start, long End);

public static class MappingBuilder {
    /// <summary>
    /// Example with roots 36, 48, 60, bounds 21 and 108: root 48 gets 43..54 and root 60 gets
    /// 55..108, so neighbouring ranges never overlap or leave gaps.
    /// </summary>
    public static (int LowKey, int HighKey) Zone(int root, IReadOnlyList<int> roots, int minimum, int maximum) {
        // Duplicate roots, such as repetitions of one note, collapse so that they share a single
        // range.
        var ordered = roots.Distinct().Order().ToArray();
        var index = Array.IndexOf(ordered, root);
        if (index < 0) throw new ArgumentException("Root is not in the planned mapping.");
        var lower = index == 0 ? minimum : (ordered[index - 1] + root) / 2 + 1;
        // Integer division sends an odd midpoint to the lower root: roots 36 and 49 split into
        // 36..42 and 43..49.
        var upper = index == ordered.Length - 1 ? maximum : (root + ordered[index + 1]) / 2;
        return (lower, upper);
    }

    public static SampleLibrary Build(CaptureSessionStore store, IReadOnlySet<string>? presetIds = null, IReadOnlyDictionary<string, LoopEdit>? loops = null) {
        var regions = new List<SampleRegion>(); var warnings = new List<string>();
        var plan = store.EffectivePlan; var settings = plan.Settings;
        foreach (var take in plan.Takes()) {
            if (presetIds != null && !presetIds.Contains(take.Preset.Id)) continue;
            var receipt = store.Verified(take);
            if (receipt == null) { warnings.Add($"Missing/invalid take: {take.Preset.Name} {take.Note}/{take.Velocity}/{take.Repetition}"); continue; }
            var a = receipt.Analysis;
            var notes = plan.NotesFor(take.Preset);
            // One-shot presets cover only their own key. With explicit notes, the outer bounds are
            // the lowest and highest planned notes instead of the configured range.
            var noteZone = take.Preset.OneShot ? (take.Note, take.Note) :
                Zone(take.Note, notes,
                    settings.ExplicitNotes.Length > 0 ? notes.Min() : settings.LowNote,
                    settings.ExplicitNotes.Length > 0 ? notes.Max() : settings.HighNote);
            var velocityZone = Zone(take.Velocity, plan.VelocitiesFor(take.Preset), 1, 127);
            var measuredZone = plan.ZoneFor(take);
            if (measuredZone != null) {
                noteZone = Zone(take.Note, measuredZone.Roots, measuredZone.LowKey, measuredZone.HighKey);
                velocityZone = Zone(take.Velocity, measuredZone.Velocities, measuredZone.LowVelocity, measuredZone.HighVelocity);
            }
            // The trimmed start keeps SampleRate/200 frames of lead-in (240 at 48 kHz), clamped at
            // frame 0.
            var start = a.Silent ? 0 : Math.Max(0, a.FirstSignal - settings.Format.SampleRate / 200);
            // The end keeps SampleRate/20 + 1 frames past the last signal (2401 at 48 kHz), capped
            // at the take length.
            var end = a.Silent ? a.Frames : Math.Min(a.Frames, a.LastSignal + settings.Format.SampleRate / 20 + 1);
            var loopStart = -1L; var loopEnd = -1L;
            if (loops != null && loops.TryGetValue(take.Id, out var edit)) {
                // A loop edit is rejected if the take's hash changed, it falls outside the trimmed
                // bounds, it spans 16 frames or fewer, or the preset is one-shot.
                if (edit.Sha256 != receipt.Sha256 || edit.Start < start || edit.End > end || edit.End <= edit.Start + 16 || take.Preset.OneShot)
                    throw new InvalidDataException($"Invalid/stale loop for {take.Id}. Review the take after rerecording.");
                loopStart = edit.Start; loopEnd = edit.End;
            }
            if (a.ClippedSamples > 0) warnings.Add($"Clipped input: {take.Id}");
            if (a.MissingChannel) warnings.Add($"Missing stereo channel: {take.Id}");
            if (a.ReleaseCapped) warnings.Add($"Release reached time limit: {take.Id}");
            if (a.Silent) warnings.Add($"Silent observation (key/layer not proven empty): {take.Id}");
            regions.Add(new(take.Id, take.Preset, receipt.File, receipt.Sha256, receipt.Format, take.Note,
                noteZone.Item1, noteZone.Item2, velocityZone.Item1, velocityZone.Item2, take.Repetition,
                start, end, loopStart, loopEnd, a.Silent, a.NoteOffFrame) { GainCurve = plan.ZoneFor(take)?.GainCurve });
        }
        // The schema version is fixed at 1, and the origin text depends on whether the plan
        // carries zone plans.
        return new(1, store.Plan.Source, store.PlanHash,
            store.Plan.ZonePlans == null ? "Generated key/velocity zones; not recovered ROM boundaries" :
                "Programmed key/velocity boundaries where available; measured playing strengths and spaced roots, not recovered ROM samples",
            regions.ToArray(), warnings.ToArray());
    }
}
