/*
 * Turns a capture request into per-preset zone plans, makes a lighter probe plan from them, and
 * folds the probe results back into the full plan. Build splits each preset's key range at
 * oscillator key edges, or into single keys for one-shots, then splits velocity at layer,
 * oscillator and velocity-switch edges, choosing root notes and velocities for each zone. Probes
 * keeps only the first, middle and last roots, uses one repetition, and stores the full plan with
 * the Version marker. After those probe takes are captured, Resolve collapses multi-velocity zones
 * to their top velocity plus a gain curve.
 */
using TORLEVEX.Core.Format.Sound;
namespace TORLEVEX.Core.Sampling;

public static class DefinitionCapturePlanner
{
    public const string Version = "program-zones-v2";
    public static CapturePlan Build(CapturePlan request, IReadOnlyDictionary<string, CaptureProfile> profiles)
    {
        request = request.WithoutPlanning();
        request.Validate(); List<PresetCaptureZones> plans=[];
        foreach (var p in request.Presets)
        {
            profiles.TryGetValue(p.Id, out var capture); var profile=capture?.Program; var settings=request.Settings;
            // Explicit notes override the range; for example, notes 48, 60 and 72 give low 48 and
            // high 72.
            int low = p.OneShot ? 0 : (settings.ExplicitNotes.Length == 0 ? settings.LowNote : settings.ExplicitNotes.Min());
            int high = p.OneShot ? 127 : (settings.ExplicitNotes.Length == 0 ? settings.HighNote : settings.ExplicitNotes.Max());
            // Key edges are exclusive tops clipped to low..high+1; for example, range 36..96 with
            // oscillators 0..59 and 60..127 gives 36, 60, 97, so zones 36..59 and 60..96.
            // One-shots get 0..128, one zone per key.
            int[] keys = p.OneShot
                ? Enumerable.Range(0, 129).ToArray()
                : [..new[] { low, high + 1 }.Concat(profile?.Oscillators.SelectMany(o => new[] { o.KeyBottom, o.KeyTop + 1 }) ?? Array.Empty<int>()).Where(k => k >= low && k <= high + 1).Distinct().Order()];
            List<CaptureZone> zones=[];
            for (int index=0; index<keys.Length-1; index++)
            {
                int bottom=keys[index], top=keys[index+1]-1;
                // Edges are band starts; each band runs to the next edge minus one, so the default
                // single band is 1..127.
                var velocitySplits = new SortedSet<int> { 1, 128 };
                if (p.OneShot && profile != null)
                    foreach (Pa700DrumLayerProfile layer in profile.DrumLayers.Where(l=>l.Key==bottom))
                    {
                        velocitySplits.Add(layer.VelocityBottom);
                        velocitySplits.Add(layer.VelocityTop + 1);
                    }
                else if (profile != null) foreach (Pa700OscillatorProfile oscillator in profile.Oscillators.Where(o=>o.KeyBottom<=bottom && o.KeyTop>=top))
                    {
                        velocitySplits.Add(oscillator.VelocityBottom);
                        velocitySplits.Add(oscillator.VelocityTop + 1);
                        // A switch splits the band only when it falls strictly inside it and the
                        // high and low sides use a different bank, multisample or RAM id.
                        if (oscillator.VelocitySwitch>oscillator.VelocityBottom && oscillator.VelocitySwitch<=oscillator.VelocityTop && (oscillator.HighBank != oscillator.LowBank || oscillator.HighMultisample != oscillator.LowMultisample || oscillator.HighRamId != oscillator.LowRamId)) velocitySplits.Add(oscillator.VelocitySwitch);
                    }
                var bandEdges = velocitySplits.ToArray();
                // Roots are spaced at most three notes apart and always include top; for example,
                // 36..43 with step 5 gives 36, 39, 42, 43.
                int[] roots=[..Enumerable.Range(bottom, top-bottom+1).Where(n=>(n-bottom)%Math.Min(settings.Step,3)==0).Append(top).Distinct().Order()];
                for (int band=0; band<bandEdges.Length-1; band++)
                {
                    int bandLow=bandEdges[band], bandHigh=bandEdges[band+1]-1;
                    // Bands narrower than 16 get one velocity at their top. Wider bands get three
                    // velocities; for example, 1..63 gives 16, 39, 63.
                    var velocities = bandHigh - bandLow < 16 ? new[] { bandHigh } : new[] { bandLow + (bandHigh - bandLow) / 4, bandLow + (bandHigh - bandLow) * 5 / 8, bandHigh };
                    zones.Add(new(bottom,top,bandLow,bandHigh,roots,[..velocities.Distinct().Order()]));
                }
            }
            plans.Add(new(p.Id,capture?.Evidence??"No matching exported definition; bounded audible comparison, original splits unknown",[..zones]));
        }
        var result = request with { ZonePlans = [..plans] }; result.Validate(); return result;
    }
    /// <summary>
    /// For roots 36, 39, 42, 43, Length/2 is 2, so the probe keeps 36, 42, 43.
    /// </summary>
    public static CapturePlan Probes(CapturePlan candidate) =>
        candidate.ZonePlans==null ? throw new InvalidDataException("Program zones required.") :
        candidate with { DiscoveryRequest = candidate, DiscoveryVersion = Version, Settings = candidate.Settings with { Repetitions=1 }, ZonePlans=[..candidate.ZonePlans.Select(p=>p with { Zones=[..p.Zones.Select(z=>z with { Roots=[..new[]{z.Roots[0],z.Roots[z.Roots.Length/2],z.Roots[^1]}.Distinct().Order()] })] })] };
    public static CapturePlan Resolve(CaptureSessionStore probes, CancellationToken cancel)
    {
        // Only a plan made by Probes with this Version carries the full request needed here.
        if (probes.Plan.DiscoveryVersion!=Version || probes.Plan.DiscoveryRequest?.ZonePlans==null) throw new InvalidDataException("Not a program-zone scan.");
        var original=probes.Plan.DiscoveryRequest; List<PresetCaptureZones> plans=[];
        foreach (var p in original.Presets)
        {
            var source=original.ZonePlans.Single(z=>z.PresetId==p.Id); var actual=probes.Plan.ZonePlans!.Single(z=>z.PresetId==p.Id); List<CaptureZone> result=[];
            for (int zoneIndex=0; zoneIndex<source.Zones.Length; zoneIndex++)
            {
                // Source and probe zones are matched by position, which holds because Probes keeps
                // the zone order.
                cancel.ThrowIfCancellationRequested(); var zone=source.Zones[zoneIndex]; var probe=actual.Zones[zoneIndex];
                // Every probe root and velocity must have a verified first-repetition take, or the
                // scan is treated as unfinished.
                var receipts = probe.Roots.SelectMany(n => probe.Velocities.Select(v => probes.Verified(new CaptureTake(p, n, v, 0)) ?? throw new InvalidDataException("Program scan incomplete; resume the job."))).ToArray();
                var gains = probe.Velocities.Length>1 ? AdaptiveDiscovery.LevelOnlyCurve(probes.Root, receipts) : null;
                // The curve is kept only if some gain is below 0.9999; otherwise the top velocity
                // alone stands with no curve.
                result.Add(zone with { Velocities = gains==null ? zone.Velocities : [zone.Velocities[^1]], GainCurve = gains!=null && gains.Any(g=>g.Gain<.9999) ? gains : null });
            }
            plans.Add(source with { Zones=[..result] });
        }
        var located = original with { ZonePlans=[..plans] }; located.Validate(); return located;
    }
}
