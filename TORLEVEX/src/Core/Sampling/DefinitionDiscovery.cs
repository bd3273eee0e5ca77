/*
 * Runs a probe plan one preset at a time, each in its own store folder, resolves that preset's
 * zones, checkpoints them to analysis.json, and merges all presets into the original request.
 * Reuse instead copies usable probe recordings into a master session. Progress from each preset's
 * run is offset so it counts across the whole plan.
 */
using System.IO;
namespace TORLEVEX.Core.Sampling;

public static class DefinitionDiscovery
{
    /// <summary>
    /// Narrows both the probe plan and its stored request to one preset so the per-preset store
    /// sees a plan of its own.
    /// </summary>
    public static CapturePlan Single(CapturePlan plan, FactoryPreset p) => plan with { Presets=[p], ZonePlans=[..plan.ZonePlans.Where(z=>z.PresetId==p.Id)], DiscoveryRequest=plan.DiscoveryRequest with { Presets=[p], ZonePlans=[..plan.DiscoveryRequest.ZonePlans.Where(z=>z.PresetId==p.Id)] } };
    /// <summary>
    /// The folder name uses the first 16 characters of the preset's hash.
    /// </summary>
    public static string Folder(string root,FactoryPreset p)=>CaptureSessionStore.ResolveFile(root,"preset-"+SamplerJson.Hash(p)[..16]);
    public static async Task<CapturePlan> Run(string root,CapturePlan probes,CaptureScheduler scheduler,IInstrumentSource midi,IAudioCaptureBackend audio,IProgress<CaptureProgress>? progress,Action<double,double>? meter,CancellationToken cancel)
    {
        // The store on root with the whole probe plan stays open until Run returns.
        using var lease=new CaptureSessionStore(root,probes); List<PresetCaptureZones> zones=[]; long offset=0,total=probes.Estimate().Takes;
        foreach (var p in probes.Presets)
        {
            cancel.ThrowIfCancellationRequested(); var single=Single(probes,p); var folder=Folder(root,p);
            using (var store=new CaptureSessionStore(folder,single))
            {
                // Shifts each preset's progress by the takes already done; for example, with 30
                // done before and 5 reported, it shows 35 of the total.
                var relay=new Relay(r=>{progress?.Report(r with{Finished=offset+r.Finished,Total=total,State="Checking programmed zones · "+r.State});});
                await scheduler.Run(store,midi,audio,relay,meter,cancel);
                var located=DefinitionCapturePlanner.Resolve(store,cancel);
                CaptureSessionStore.AtomicJson(Path.Combine(folder,"analysis.json"),new DiscoveryCheckpoint(single.Hash,located));
                // The offset moves on by this preset's estimated takes once its zones are
                // resolved.
                zones.Add(located.ZonePlans!.Single()); offset+=single.Estimate().Takes;
            }
        }
        var result=probes.DiscoveryRequest with { ZonePlans=[..zones] }; result.Validate(); return result;
    }
    public static long Reuse(string root,CapturePlan probes,CaptureSessionStore master,CancellationToken cancel)
    {
        // The master's preset list is replaced by the probe's so only source and settings are
        // compared.
        if ((master.Plan.WithoutPlanning() with { Presets=probes.Presets }).Hash != probes.DiscoveryRequest.WithoutPlanning().Hash) throw new InvalidDataException("Probe source/settings differ from the master session.");
        long imported=0;
        foreach (var p in probes.Presets)
        {
            cancel.ThrowIfCancellationRequested();
            var folder=Folder(root,p);
            var single=Single(probes,p);
            using (var store=new CaptureSessionStore(folder,single))
            {
                var identified=single.Takes().ToDictionary(t=>t.Id);
                foreach (var take in master.EffectivePlan.TakesFor(p))
                {
                    // Takes that the probe plan lacks, or that master already has verified, are
                    // skipped.
                    cancel.ThrowIfCancellationRequested(); if (!identified.ContainsKey(take.Id) || master.Verified(take)!=null) continue;
                    // Silent, clipped or channel-missing probe recordings are not imported.
                    var receipt=store.Verified(take); if (receipt==null || receipt.Analysis.Silent || receipt.Analysis.ClippedSamples > 0 || receipt.Analysis.MissingChannel) continue;
                    // The file is copied into a fresh master work path before commit, so the probe
                    // folder keeps its own copy.
                    var work=master.NewWorkPath(); File.Copy(CaptureSessionStore.ResolveFile(folder,receipt.File),work);
                    master.Commit(take,work,receipt.Analysis,receipt.Attempt); imported++;
                }
            }
        }
        return imported;
    }
    /// <summary>
    /// Adapts a lambda to IProgress for the scheduler.
    /// </summary>
    sealed class Relay(Action<CaptureProgress> report):IProgress<CaptureProgress>{ public void Report(CaptureProgress value)=>report(value); }
}
