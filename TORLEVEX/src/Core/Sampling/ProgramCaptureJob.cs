/*
 * Records a program-zone capture one preset at a time against a shared master session. For each
 * preset without a saved decision, a probe plan is captured into its own store under the checks
 * folder, resolved, checkpointed to analysis.json and saved back to the master as that preset's
 * zone plan. The master then records only that preset's takes. Progress from both passes goes
 * through Relay adapters so Finished and Total describe the overall master job. A preset left with
 * any unverified take ends the run with an IOException before the next preset starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TORLEVEX.Core.Sampling
{
    public static class ProgramCaptureJob
    {
        public static async Task Run(
            CaptureSessionStore master, CaptureScheduler scheduler, IInstrumentSource midi,
            IAudioCaptureBackend audio, IProgress<CaptureProgress>? progress,
            Action<double,double> meter, Action<CapturePlan>? planChanged, CancellationToken cancel)
        {
            if (master.Plan.ZonePlans is null) throw new InvalidDataException("A program-zone plan is required.");
            // Distinct ids of takes that produced a receipt during this call; takes verified in an
            // earlier run are not counted, and repeated receipts for one take count once.
            var completedIds = new HashSet<string>();
            long total = master.EffectivePlan.Estimate().Takes;
            string checkRoot = CaptureSessionStore.ResolveFile(master.Root, "program-checks-v2");
            foreach (var preset in master.Plan.Presets)
            {
                cancel.ThrowIfCancellationRequested();
                // Narrows the master plan to this preset and its zone plans so probe planning and
                // the space estimate cover one sound only.
                var presetMaster = master.Plan with
                {
                    Presets=[preset],
                    ZonePlans=[.. master.Plan.ZonePlans.Where(z=>z.PresetId==preset.Id)]
                };
                var checkPlan = DefinitionCapturePlanner.Probes(presetMaster);
                string folder = DefinitionDiscovery.Folder(checkRoot, preset);
                // Probing runs only for presets with no saved decision, so a resumed job skips
                // straight to recording the ones already decided.
                if(!master.HasDecision(preset.Id))
                {
                    var driveCheck=new DriveInfo(Path.GetPathRoot(master.Root)!);
                    // The free-space check adds the preset's master estimate to the probe
                    // estimate, and both are measured against the drive holding the master root.
                    long required=presetMaster.Estimate().RequiredFreeBytes+checkPlan.Estimate().RequiredFreeBytes;
                    if(driveCheck.IsReady && driveCheck.AvailableFreeSpace<required)
                        throw new IOException($"{preset.Name} needs up to {required/1073741824.0:N2} GiB of working space; {driveCheck.AvailableFreeSpace/1073741824.0:N2} GiB free. Completed sounds are saved.");
                    using (var check = new CaptureSessionStore(folder, checkPlan))
                    {
                        // Probe progress is reported under the master's overall counts; the
                        // probe's own counts appear only inside the State text.
                        var checkProgress = new Relay(p => progress?.Report(p with
                        {
                            Finished=completedIds.Count,Total=total,
                            State=$"Checking this sound {p.Finished}/{p.Total} · {p.State}"
                        }));
                        await scheduler.Run(check, midi, audio, checkProgress, meter, cancel);
                        var resolved=DefinitionCapturePlanner.Resolve(check, cancel);
                        CaptureSessionStore.AtomicJson(Path.Combine(folder,"analysis.json"),
                            new DiscoveryCheckpoint(checkPlan.Hash,resolved));
                        // Single throws unless resolving yields exactly one zone plan for this
                        // preset.
                        master.SaveDecision(resolved.ZonePlans.Single());
                    }
                    // Saving a decision changes the effective plan, so the take total is
                    // recomputed and listeners receive the new plan.
                    total=master.EffectivePlan.Estimate().Takes;planChanged?.Invoke(master.EffectivePlan);
                }
                if(File.Exists(Path.Combine(folder,"session.json")))
                    DefinitionDiscovery.Reuse(checkRoot, checkPlan, master, cancel);
                var presetTakes=master.EffectivePlan.TakesFor(preset).ToArray();
                var drive = new DriveInfo(Path.GetPathRoot(master.Root)!);
                // Bytes for unverified takes at their full window plus 64 MiB slack: 10 takes of
                // 500+4000+3000 ms at 48000 Hz with 4-byte frames give 10*7500*48000*4/1000 =
                // 14,400,000 bytes plus 67,108,864. The cast makes the count long before the
                // multiplications.
                long reserve=(long)presetTakes.Count(t=>master.Verified(t)==null)*
                    (master.Plan.Settings.PreRollMs+master.Plan.Settings.HoldFor(preset)+master.Plan.Settings.MaxReleaseMs)*
                    master.Plan.Settings.Format.SampleRate*master.Plan.Settings.Format.BlockAlign/1000+
                    64L*1024*1024;
                if(drive.IsReady&&drive.AvailableFreeSpace<reserve)
                    throw new IOException("Not enough space to finish " + preset.Name +
                        ". Completed sounds are saved; choose more disk space before resuming.");
                var wrapped = new Relay(p => {
                    if(p.Receipt!=null)completedIds.Add(p.Receipt.Take.Id);
                    progress?.Report(p with{Finished=completedIds.Count,Total=total,State="Recording masters · " + p.State});});
                // onlyPresetId limits the master pass to this preset's takes.
                await scheduler.Run(master, midi, audio, wrapped, meter, cancel, onlyPresetId:preset.Id);
                // Any take still unverified after the pass stops the whole job here, leaving later
                // presets for a resumed run.
                if(presetTakes.Any(t=>master.Verified(t)==null)) throw new IOException("Sound is incomplete; resume to finish it.");
                // Probe files are cleaned up only once every take of the preset has verified.
                if(Directory.Exists(folder)) StreamingDiscovery.Cleanup(folder);
                progress?.Report(new CaptureProgress(completedIds.Count,total,
                    "Sound finished · " + preset.Name,null,null));
            }
        }

        /// <summary>
        /// Adapter that passes each report straight to the given delegate on the calling thread.
        /// </summary>
        private sealed class Relay(Action<CaptureProgress> report) : IProgress<CaptureProgress>
        {
            public void Report(CaptureProgress value)=>report(value);
        }
    }
}
