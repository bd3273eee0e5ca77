/*
 * Runs a hardware recorder executable for ROM level checks, ROM revision refinements and drum
 * captures, then checks and stages what it produced. Each run gets its own folder holding
 * per-phase logs, a STOP.request file the recorder is told to watch, and JSON run markers. A
 * process-wide lock file in the temp folder plus `.capture.lock` files inside archives keep two
 * captures from sharing the input. Callers are told through the `ownership` callback when the
 * input is taken and released. Drum runs end by writing `candidate-index.json`, and
 * `RomCaptureWorkspace` copies the bundled kit into a per-batch folder under Documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

/// <summary>Runs ROM and drum captures through the external recorder and stages their results.</summary>
public sealed class RomCaptureController
{
    /// <summary>
    /// Starts as a completed task, so `IsBusy` is false until a run begins; a new run is refused
    /// only while this task is still incomplete.
    /// </summary>
    public Task ActiveTask { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Set for the length of a run and cleared in each run's finally block; `Stop` writes this file
    /// so the recorder can see the request.
    /// </summary>
    public string? StopFile { get; private set; }
    public string? CurrentArchive { get; private set; }
    public bool IsBusy => !ActiveTask.IsCompleted;
    /// <summary>
    /// Set by `Stop`; it stays set until `ResetStopRequest` or the next `RunDrumsAsync` clears it.
    /// The ROM runs read it but never reset it.
    /// </summary>
    public bool StopRequested { get; private set; }
    public void ResetStopRequest() => StopRequested = false;
    public Task RunAsync(string executable, string kit, string batch, bool check, string? levelCheck, Action<bool> ownership, Action<string?> completed)
    {
        // Only the level-check mode is accepted here, and that mode always passes 0.1 hours to the
        // recorder, whatever `maximumHours` is given.
        if (!check) throw new InvalidOperationException("The old full-bank capture plan is retired. Prepare a single-ROM revision.");
        if(IsBusy) throw new InvalidOperationException("This recording control is already busy.");
        ActiveTask=RunCoreAsync(executable,kit,batch,check,levelCheck,ownership,completed, maximumHours:7.5);
        return ActiveTask;
    }
    public Task RunRefinementAsync(string executable, string kit, string batch, string revision, string? levelCheck, Action<bool> ownership, Action<string?> completed, double maximumHours = 7.5)
    {
        if(IsBusy) throw new InvalidOperationException("This recording control is already busy.");
        // The result is discarded. The call runs before any task is created, so anything it throws
        // reaches the caller directly.
        RomRevisionStore.Read(revision);
        using var batchDocument=JsonDocument.Parse(File.ReadAllText(Path.Combine(kit,batch,"batch.json")));
        bool highLow=batchDocument.RootElement.TryGetProperty("SelectorMode",out var mode)&&mode.GetString()=="high-low-v1";
        // The hour limit depends on the batch's selector mode. For example, 10 hours is allowed
        // only for a "high-low-v1" batch (up to 168); other batches stop at 7.5. NaN, infinity,
        // zero and negative values are rejected.
        if(!double.IsFinite(maximumHours)||maximumHours<=0||maximumHours>(highLow?168:7.5)) throw new ArgumentOutOfRangeException(nameof(maximumHours));
        ActiveTask=RunCoreAsync(executable,kit,batch,false,levelCheck,ownership,completed,revision,maximumHours);
        return ActiveTask;
    }

    /// <summary>
    /// Validates the kit and revision, re-checks that no archive is active, then records. Progress
    /// leaves evidence in the run folder: run.json before recording and finished.json afterwards.
    /// Any failure ends in an exception on the returned task, and `completed` is then not called.
    /// </summary>
    private async Task RunCoreAsync(string executable, string kit, string batch, bool check, string? levelCheck, Action<bool> ownership, Action<string?> completed, string? revision = null, double maximumHours = 7.5)
    {
        // Opened with FileShare.None and held until the method returns. A second capture in any
        // process, including the drum path, fails here while this one holds the input.
        using var inputLock=new FileStream(Path.Combine(Path.GetTempPath(),"TORLEVEX-ROM-input.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        if(AnyArchiveActive(kit)) throw new IOException("A recording already owns a capture archive. Use its Stop control first.");
        var run=Path.Combine(kit,"app-run-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(run);
        // A check writes into the run folder's "level-check"; a refinement writes into the
        // "captures" folder next to the revision file. `CurrentArchive` is not cleared when the
        // run ends.
        StopFile=Path.Combine(run,"STOP.request");var archive=check?Path.Combine(run,"level-check"):Path.Combine(Path.GetDirectoryName(revision!)!,"captures");CurrentArchive=archive;var request=Path.Combine(kit,"requests",batch);var source=Path.Combine(kit,batch);bool owns=false;
        try
        {
            if(await ExecuteAsync(executable,["validate",source,request,archive],run,"validation")!=0) throw new IOException("ROM kit validation failed. See "+run);
            if(revision!=null&&await ExecuteAsync(executable,["refine-plan",source,request,archive,"--revision-file="+revision],run,"revision-validation")!=0) throw new IOException("Revision validation failed; inspect saved evidence before recording.");
            // Lets a Stop pressed during validation cancel the run before the recorder opens any
            // devices.
            if(File.Exists(StopFile)) throw new OperationCanceledException("Stopped before opening devices.");
            // Checked again because validation can take long enough for another recording to
            // start.
            if(AnyArchiveActive(kit)) throw new IOException("A capture archive became active during validation.");
            // Hours are formatted with the invariant culture, so 7.5 becomes "7.5" and never
            // "7,5".
            var arguments=new List<string>{check?"check":"refine",source,request,archive,"--loaded-bank-confirmed","--input-idle-confirmed","--max-hours="+(check?"0.1":maximumHours.ToString(System.Globalization.CultureInfo.InvariantCulture)),"--stop-file="+StopFile};
            if(!check)
            {
                if(levelCheck==null) throw new InvalidOperationException("Run the level check with this loaded bank and setup first.");
                arguments.AddRange(["--resume","--level-check="+levelCheck,"--revision-file="+revision!]);
            }
            // `owns` ensures the finally block releases only what was announced. The batch number
            // is parsed from the name after its first five characters, so "Batch01" gives 1.
            ownership(true);owns=true;File.WriteAllText(Path.Combine(run,"run.json"),JsonSerializer.Serialize(new{Version=1,Batch=int.Parse(batch[5..],System.Globalization.CultureInfo.InvariantCulture),Stop=StopFile,Archive=archive,Started=DateTimeOffset.UtcNow,MaximumHours=check?0.1:maximumHours,Mode=check?"check":"refine",Revision=revision}));
            // Used to judge silence only from takes completed during this recording.
            var recordingStarted=DateTimeOffset.UtcNow;
            var code=await ExecuteAsync(executable,arguments,run,"recording");
            File.WriteAllText(Path.Combine(run,"finished.json"),JsonSerializer.Serialize(new{ExitCode=code,Ended=DateTimeOffset.UtcNow}));
            // Both silence checks apply only to refinements the user did not stop. Other non-zero
            // codes fall through to the generic error below.
            if(code==3&&revision!=null&&!StopRequested) throw new SilentRomCaptureException(revision);
            if(code!=0&&revision!=null&&!StopRequested&&SilentRomCaptureException.IsSilentSource(revision,recordingStarted)) throw new SilentRomCaptureException(revision);
            if(code!=0)
            {
                var errorLog=Path.Combine(run,"recording-errors.log");
                // Uses the first line of the recording error log as the reason, or an empty string
                // when there is no log.
                var reason=File.Exists(errorLog)?File.ReadLines(errorLog).FirstOrDefault()??"":"";
                throw new IOException("Capture stopped: "+reason+" Logs: "+errorLog);
            }
            // Only an unstopped level check hands back its archive; refinements and stopped checks
            // report null.
            completed(check&&!File.Exists(StopFile)?archive:null);
        }
        finally{if(owns) ownership(false);StopFile=null;}
    }
    /// <summary>
    /// With no run active, this only sets the flag. If the stop file already exists, it is left as
    /// it is.
    /// </summary>
    public void Stop()
    {
        StopRequested=true;
        var stop=StopFile;
        if(stop!=null&&!File.Exists(stop))using(new FileStream(stop,FileMode.CreateNew,FileAccess.Write,FileShare.Read)){}
    }
    /// <summary>
    /// Scans only the direct subfolders of "recordings", but every folder named "captures" at any
    /// depth under "revisions".
    /// </summary>
    public static bool AnyArchiveActive(string kit)
    {
        var recordings=Path.Combine(kit,"recordings");
        if(Directory.Exists(recordings)&&Directory.GetDirectories(recordings).Any(IsArchiveActive)) return true;
        var revisions=Path.Combine(kit,"revisions");
        return Directory.Exists(revisions)&&Directory.GetDirectories(revisions,"captures",SearchOption.AllDirectories).Any(IsArchiveActive);
    }
    /// <summary>
    /// An archive counts as active when its lock file exists but cannot be opened exclusively. Any
    /// IOException during that attempt counts as active, and a missing lock file counts as idle.
    /// </summary>
    public static bool IsArchiveActive(string archive)
    {
        var lockPath=Path.Combine(archive,".capture.lock");
        if(!File.Exists(lockPath)) return false;
        try{using(new FileStream(lockPath,FileMode.Open,FileAccess.Read,FileShare.None)){return false;}}catch(IOException){return true;}
    }
    /// <summary>
    /// Arguments go through ArgumentList, so each one reaches the recorder as a single argument.
    /// Stdout and stderr are copied into `&lt;name&gt;.log` and `&lt;name&gt;-errors.log` at the
    /// same time as the exit is awaited, so neither pipe can fill up and stall the process.
    /// </summary>
    private static async Task<int> ExecuteAsync(string executable,IEnumerable<string> arguments,string run,string name)
    {
        var start=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        foreach(var argument in arguments)start.ArgumentList.Add(argument);
        using var process=Process.Start(start)??throw new IOException("Could not start ROM recorder.");
        await using var output=File.Create(Path.Combine(run,name+".log"));await using var errors=File.Create(Path.Combine(run,name+"-errors.log"));
        await Task.WhenAll(process.StandardOutput.BaseStream.CopyToAsync(output),process.StandardError.BaseStream.CopyToAsync(errors),process.WaitForExitAsync());
        return process.ExitCode;
    }

    public Task RunDrumsAsync(string executable,DrumCaptureKit kit,DrumCaptureRequest request,Action<bool> ownership)
    {
        if(IsBusy) throw new InvalidOperationException("A capture is already running.");
        // The request must match the kit, and its missing and reused ids must together equal the
        // kit's selector ids. For example, selectors {0,1,2} with missing [2] and reused [0,1]
        // both sort to 0,1,2 and pass.
        if(request.Version!=1||request.Model!=kit.Model||request.Component!=kit.Component||request.SelectorHash!=kit.ManifestHash||!request.Missing.Concat(request.Reused.Select(s=>s.Id)).Order().SequenceEqual(kit.Selectors.Select(s=>s.RomId).Order())) throw new InvalidDataException("Drum capture request differs from the selected component.");
        DrumCaptureKit.Open(kit.Folder,kit.Model,kit.Component);
        // With nothing missing, no recorder runs and nothing is staged.
        if(request.Missing.Length==0) return ActiveTask=Task.CompletedTask;
        StopRequested=false;ActiveTask=RunDrumsCoreAsync(executable,kit,request,ownership);return ActiveTask;
    }
    private async Task RunDrumsCoreAsync(string executable,DrumCaptureKit kit,DrumCaptureRequest request,Action<bool> ownership)
    {
        // When every missing id has already been captured, only staging remains. It runs without
        // the input lock and without calling `ownership`.
        if(kit.CapturedNew(request)==request.Missing.Length){StageDrumCandidate(kit.SessionFolder(request),request);return;}
        // Held for the whole run with FileShare.None, so another capture in any process fails while this one owns the input.
        using var inputLock=new FileStream(Path.Combine(Path.GetTempPath(),"TORLEVEX-ROM-input.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        var archive=kit.SessionFolder(request);Directory.CreateDirectory(archive);
        if(IsArchiveActive(Path.Combine(archive,"masters"))) throw new IOException("This drum archive is already recording.");
        var requestPath=Path.Combine(archive,"capture-request.json");
        // A saved request must hash the same as the new one, so a resumed session cannot change
        // its target; the saved file is never overwritten.
        if(File.Exists(requestPath))
        {var savedRequest=JsonSerializer.Deserialize<DrumCaptureRequest>(CaptureSessionStore.ReadSharedText(requestPath),SamplerJson.Options);if(savedRequest==null||SamplerJson.Hash(savedRequest)!=SamplerJson.Hash(request))throw new InvalidDataException("Saved drum request changed. It was preserved.");}
        else CaptureSessionStore.AtomicJson(requestPath,request);
        var missingIdsFile=Path.Combine(archive,"missing-ids.json");
        // Written once per session. Later resumes must pass exactly the same ids in the same
        // order.
        if(!File.Exists(missingIdsFile))CaptureSessionStore.AtomicJson(missingIdsFile,request.Missing);
        var saved=JsonSerializer.Deserialize<int[]>(CaptureSessionStore.ReadSharedText(missingIdsFile),SamplerJson.Options);
        if(saved==null||!saved.AsSpan().SequenceEqual(request.Missing)) throw new InvalidDataException("Saved drum selection changed.");
        var run=Path.Combine(archive,"runs",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(run);
        StopFile=Path.Combine(run,"STOP.request");CurrentArchive=archive;bool owns=false;
        // The channel is sent as MidiChannel + 1, so a stored 9 becomes "--channel=10".
        string[] RecorderArguments(string mode)=>[mode,kit.Folder,archive,request.MidiName,"--audio-device="+request.AudioIdentity,"--channel="+(request.MidiChannel+1),"--loaded-bank-confirmed","--stop-file="+StopFile];
        try
        {
            // The prepare phase runs before `ownership(true)`, so a failed setup never announces
            // that it holds the input.
            if(await ExecuteAsync(executable,RecorderArguments("prepare"),run,"prepare")!=0) throw new IOException("Drum setup validation failed. See "+run);
            // A stop after any phase returns quietly: no exception is thrown and nothing is
            // staged.
            if(StopRequested) return;
            ownership(true);owns=true;
            if(await ExecuteAsync(executable,RecorderArguments("check"),run,"levels")!=0) throw new IOException("Drum level check failed. Recordings retained; see "+run);
            if(StopRequested) return;
            // The checksum lets the recorder confirm that the id file it reads is the one written
            // for this session.
            var recordArgs=RecorderArguments("record").Concat(["--only-roms-file="+missingIdsFile,"--only-roms-sha256="+CaptureSessionStore.Checksum(missingIdsFile)]);
            var code=await ExecuteAsync(executable,recordArgs,run,"recording");
            CaptureSessionStore.AtomicJson(Path.Combine(run,"finished.json"),new{ExitCode=code,Stopped=StopRequested,Ended=DateTimeOffset.UtcNow});
            if(StopRequested) return;
            if(code!=0) throw new IOException("Drum recording stopped with an error. Saved takes retained; see "+run);
            // A zero exit code is not enough. The recorder's result file must also report the
            // capture as complete before staging.
            using var result=JsonDocument.Parse(CaptureSessionStore.ReadSharedText(Path.Combine(archive,"record-result.json")));
            if(!result.RootElement.GetProperty("complete").GetBoolean()) throw new IOException("Drum capture is incomplete. Resume retains saved takes.");
            StageDrumCandidate(archive,request);
        }finally{if(owns)ownership(false);StopFile=null;}
    }
    /// <summary>
    /// Re-verifies every reused source, then adds the new master takes for the missing ids. It
    /// requires all ids from 0 to 1657 before writing a candidate index with GainApproved false,
    /// and returns the path of that index.
    /// </summary>
    public static string StageDrumCandidate(string archive,DrumCaptureRequest request)
    {
        // ToDictionary throws on duplicate reused ids.
        var reused=request.Reused.ToDictionary(s=>s.Id);
        foreach(var source in request.Reused)
        {
            // The receipt's grandparent is taken as the session folder, so
            // ".../session/takes/x.json" resolves to ".../session".
            var folder=Directory.GetParent(Path.GetDirectoryName(source.Receipt)!)!.FullName;
            var receipt=CaptureReceiptReader.ReadVerified(folder,Path.GetFileName(source.Receipt));
            var sourcePlan=CaptureSessionStore.ReadPlan(folder).Source;
            var prefix=request.Component==DrumCaptureComponent.Dry?"drum-rom-dry-":"drum-rom-ambience-";
            // A reused id must equal program*128+note; for example, program 3 and note 36 give
            // 420. Its hash, file path and quality flags must also still match.
            if(source.Id is<0 or>1657||sourcePlan.Model!=request.Model||!sourcePlan.CatalogVersion.StartsWith(prefix,StringComparison.Ordinal)||receipt.Take.Preset.Program*128+receipt.Take.Note!=source.Id||receipt.Sha256!=source.Sha256||CaptureSessionStore.ResolveFile(folder,receipt.File)!=Path.GetFullPath(source.Wav)||receipt.Analysis.ClippedSamples>0||receipt.Analysis.ReleaseCapped||receipt.Analysis.MissingChannel)
                throw new InvalidDataException("A reused drum source changed; existing playback index retained.");
        }
        var masters=Path.Combine(archive,"masters");
        var plan=CaptureSessionStore.ReadPlan(masters);
        var prefixCheck=request.Component==DrumCaptureComponent.Dry?"drum-rom-dry-":"drum-rom-ambience-";
        if(plan.Source.Model!=request.Model||!plan.Source.CatalogVersion.StartsWith(prefixCheck,StringComparison.Ordinal)||plan.MidiDevice!=request.MidiName||plan.AudioDevice!=request.AudioIdentity+";inputs=1/2"||plan.Settings.MidiChannel!=request.MidiChannel)
            throw new InvalidDataException("Drum capture component or setup differs.");
        foreach(var id in request.Missing)
        {
            // An id is split back into program and note: 420 gives program 3 and note 36. Single
            // throws unless exactly one preset, and exactly one take at velocity 127 and
            // repetition 0, matches.
            var preset=plan.Presets.Single(p=>p.Program==id/128);
            var takeId=plan.TakesFor(preset).Single(t=>t.Note==id%128&&t.Velocity==127&&t.Repetition==0).Id+".json";
            var receipt=CaptureReceiptReader.ReadVerified(masters,takeId);
            if(receipt.Analysis.ClippedSamples!=0||receipt.Analysis.ReleaseCapped||receipt.Analysis.MissingChannel) throw new InvalidDataException("Drum take failed quality checks.");
            var wav=CaptureSessionStore.ResolveFile(masters,receipt.File);
            // Add throws if a missing id is also listed as reused.
            reused.Add(id,new(id,Path.Combine(masters,"takes",takeId),wav,receipt.Sha256,!receipt.Analysis.Silent,new FileInfo(wav).Length,0));
        }
        // The component must cover exactly the 1658 ids from 0 to 1657, with no gaps.
        if(!reused.Keys.Order().SequenceEqual(Enumerable.Range(0,1658))) throw new InvalidDataException("Drum component is incomplete.");
        var candidate=Path.Combine(archive,"candidate-index.json");
        CaptureSessionStore.AtomicJson(candidate,new
        {
            request.Model,
            Kind=request.Component==DrumCaptureComponent.Dry?"drum-rom-dry":"drum-rom-ambience",GainApproved=false,
            Warning="Captured; review source identity and recording-level calibration before publishing. Existing playback index unchanged.",
            Sources=reused.Values.OrderBy(s=>s.Id).Select(s=>new{s.Id,s.Receipt,s.Wav,s.Sha256,s.HasDetectedSignal,s.Bytes,s.SessionGainDb})
        });
        return candidate;
    }
}

/// <summary>
/// Derives from IOException, so handlers that catch IOException also catch a silent source.
/// </summary>
internal sealed class SilentRomCaptureException:IOException{public SilentRomCaptureException(string revision):base("ROM source was silent."){}
    /// <summary>
    /// Applies only to the NoiseEffect family. It returns true only when at least one verified take
    /// finished during this recording and every such take is silent, unclipped and not capped; with
    /// no such takes it returns false.
    /// </summary>
    public static bool IsSilentSource(string revision,DateTimeOffset started)
    {if(RomRevisionStore.Read(revision).Family!=RomCaptureFamily.NoiseEffect)return false;var archive=Path.Combine(Path.GetDirectoryName(revision)!,"captures");var plan=CaptureSessionStore.ReadPlan(archive);using var store=new CaptureSessionStore(archive,plan);
        var receipts=plan.Takes().Select(store.Verified).Where(r=>r!=null&&r.CompletedUtc>=started).ToArray();
        return receipts.Length!=0&&receipts.All(r=>r!.Analysis.Silent&&r.Analysis.ClippedSamples==0&&!r.Analysis.HeldCapped&&!r.Analysis.ReleaseCapped);}
}

/// <summary>Creates a local workspace from the bundled capture kit, keyed by the batch checksum.</summary>
public static class RomCaptureWorkspace
{
    /// <summary>
    /// The workspace folder is named after the first 16 characters of the checksum of
    /// Batch01/batch.json, so a changed batch gets a new folder. The setup lock stops two setups
    /// from copying into the folder at once. Existing files are never overwritten: a file whose
    /// checksum differs from the bundled one stops setup with an error, and a matching file is
    /// skipped.
    /// </summary>
    public static string Open(string bundled)
    {
        var batchHash=CaptureSessionStore.Checksum(Path.Combine(bundled,"Batch01","batch.json"));
        var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"Korg Set Manager","ROM Sessions","Pa700-"+batchHash[..16]);
        Directory.CreateDirectory(root);
        using var setup=new FileStream(Path.Combine(root,"setup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        foreach(var relative in new[]{"kit.json","READ ME.txt"}.Concat(Directory.GetFiles(Path.Combine(bundled,"Batch01"),"*",SearchOption.AllDirectories).Concat(Directory.GetFiles(Path.Combine(bundled,"requests"),"*",SearchOption.AllDirectories)).Select(p=>Path.GetRelativePath(bundled,p))))
        {
            var source=Path.Combine(bundled,relative);
            var visible=Path.Combine(root,relative);
            if(File.Exists(visible))
            {if(CaptureSessionStore.Checksum(visible)!=CaptureSessionStore.Checksum(source)) throw new InvalidDataException("Existing selector workspace differs. It was preserved.");continue;}
            Directory.CreateDirectory(Path.GetDirectoryName(visible)!);File.Copy(source,visible,false);
        }
        return root;
    }
}
