/*
 * Records a sampling session: for each planned take it selects the preset over MIDI, plays one
 * note, records and analyses the audio, commits it to the session store and reports progress. Run
 * builds the take queue from the plan, reuses verified takes, retries silent or clipped
 * recordings, and after a run of silent takes replays a stored healthy reference to decide whether
 * to pause. Pause state is guarded by a lock, so Pause and Resume can be called while Run checks
 * the flag between takes. Record performs one take's MIDI and recorder sequence, and every timed
 * wait goes through Delay, so recorder faults and cancellation show up within about 100 ms.
 */
using System.IO;
namespace TORLEVEX.Core.Sampling;

public sealed class CaptureScheduler{
 /// <summary>
 /// _pause and _waiting are volatile so the properties can read them without the lock;
 /// _clippingPause and _pauseTake are only touched inside _pauseGate.
 /// </summary>
 private volatile bool _pause,_waiting;private bool _clippingPause;private CaptureTake? _pauseTake;private readonly object _pauseGate=new();private volatile bool _pauseOnClipping=true;
 public bool PauseRequested=>_pause;public bool IsPaused=>_waiting;public bool IsClippingPause{get{lock(_pauseGate)return _pause&&_clippingPause;}}public bool PauseOnClipping{get=>_pauseOnClipping;set=>_pauseOnClipping=value;}public bool RequireQuietPreRoll{get;set;}
 public void Pause()=>RequestPause("Paused by user — completed takes are saved",null,false,true);
 /// <summary>
 /// A user pause always wins. Any other request is dropped while a non-clipping pause is pending,
 /// and a clipping request is dropped when PauseOnClipping is off, so a clipping pause never
 /// replaces a silence pause.
 /// </summary>
 private void RequestPause(string reason,CaptureTake? take,bool clipping,bool user=false){lock(_pauseGate){
  if(!user&&((_pause&&!_clippingPause)||(clipping&&!PauseOnClipping)))return;PauseReason=reason;_pauseTake=take;_clippingPause=clipping;_pause=true;}}
 /// <summary>
 /// Clears every pause field at once, including _waiting, so IsPaused turns false before Run's loop
 /// notices.
 /// </summary>
 public void Resume(){lock(_pauseGate){_pause=false;_waiting=false;_clippingPause=false;PauseReason="";_pauseTake=null;}}
 public string PauseReason{get;private set;}="";
 public async Task Run(CaptureSessionStore store,IInstrumentSource midi,IAudioCaptureBackend audio,IProgress<CaptureProgress>? progress,Action<double,double>? meter,CancellationToken cancel,bool retryWarnings=false,IReadOnlySet<string>? onlyTakeIds=null,bool connectionTest=false,bool preservePause=false,string? onlyPresetId=null){
  // Single throws if onlyPresetId matches no preset or more than one. Total is counted before the
  // queue is reordered, so the progress denominator counts every take in the filtered queue.
  var settings=store.EffectivePlan.Settings;var plan=store.EffectivePlan;IEnumerable<CaptureTake> queue=(onlyPresetId is null?plan.Takes():plan.TakesFor(plan.Presets.Single(p=>p.Id==onlyPresetId))).Where(t=>onlyTakeIds is null||onlyTakeIds.Contains(t.Id));var total=queue.LongCount();long done=0;int silent=0;string? selected=null,lastPreset=null;
  // Keeps, for each preset, one healthy receipt to replay when takes go silent.
  var references=new Dictionary<string,TakeReceipt>();void Remember(TakeReceipt receipt)
  {
   if(!HealthyReference(receipt.Analysis,settings))return;
   // The weaker channel decides: a receipt with peaks 0.5/0.2 (minimum 0.2) replaces one with
   // 0.3/0.3 (minimum 0.3) only if its minimum is higher, so here it does not.
   if((!references.TryGetValue(receipt.Take.Preset.Id,out var old)||Math.Min(receipt.Analysis.PeakLeft,receipt.Analysis.PeakRight)>Math.Min(old.Analysis.PeakLeft,old.Analysis.PeakRight)))references[receipt.Take.Preset.Id]=receipt;
  }
  await using var recorder=new CaptureRecorder(settings);
  // Polls every 250 ms until the pause is cleared, reporting the stored reason and the take that
  // caused it, if any.
  async Task WaitWhilePaused(CaptureTake take){
   while(true){
    string reason;CaptureTake? failedTake;
    lock(_pauseGate){if(!_pause){_waiting=false;return;}_waiting=true;reason=PauseReason;failedTake=_pauseTake;}
    // Clearing selected forces the next take to resend the preset after this panic.
    midi.Panic();selected=null;progress?.Report(new(done,total,reason,failedTake??take,null));
    await Delay(250,recorder,cancel);
   }
  }
  if(meter is not null)recorder.Meter+=meter;
  try{
   // The backend pushes audio into the recorder and reports failures to it; the 300 ms wait lets
   // the stream run before the first take.
   audio.Start(recorder.Push,recorder.Fail);await Delay(300,recorder,cancel);
   // Test connection: loudest takes first, so a level or cabling fault fails fast.
   if(connectionTest)queue=queue.OrderByDescending(t=>t.Velocity).ThenBy(t=>t.Note);
   // Otherwise each preset's takes are captured in their own capture order.
   else queue=queue.GroupBy(t=>t.Preset.Id).SelectMany(g=>CaptureOrder(g,plan.ZonePlans is not null));
   foreach(var take in queue){
    cancel.ThrowIfCancellationRequested();
    if(lastPreset!=take.Preset.Id){silent=0;lastPreset=take.Preset.Id;}
    if(onlyTakeIds is not null&&!onlyTakeIds.Contains(take.Id))continue;
    var existing=store.Verified(take);
    // A verified take is reused unless retryWarnings is set. With retryWarnings it is still reused
    // when it needs no review, no take ids were named, and (if a quiet pre-roll is required) its
    // louder baseline is below the silence level, e.g. SilenceDb -60 gives 10^(-3) = 0.001.
    if(existing is not null&&(!retryWarnings||(!existing.Analysis.NeedsReview&&onlyTakeIds is null&&(!RequireQuietPreRoll||!(Math.Max(existing.Analysis.BaselineLeft,existing.Analysis.BaselineRight)>=Math.Pow(10,settings.SilenceDb/20)))))){
     Remember(existing);progress?.Report(new(++done,total,"Verified existing take",take,existing));continue;}
    await WaitWhilePaused(take);
    // Panic first so no note from the previous preset rings into the program change, then wait
    // ProgramDelayMs for the change to take effect.
    if(selected!=take.Preset.Id){midi.Panic();midi.Select(take.Preset);selected=take.Preset.Id;await Delay(settings.ProgramDelayMs,recorder,cancel);}
    TakeReceipt receipt=null!;
    // Runs Retries+1 attempts and commits each one, so the receipt kept is the last attempt, clean
    // or not.
    for(int attempt=0;attempt<=settings.Retries;attempt++)
    {
     progress?.Report(new(done,total,$"Recording · selection sent (unconfirmed) · attempt {attempt+1}",take,null));
     var tmp=store.NewWorkPath();
     var analysis=await Record(take,tmp,settings,recorder,midi,cancel,RequireQuietPreRoll);receipt=store.Commit(take,tmp,analysis,attempt+1);
     if(!analysis.Silent&&analysis.ClippedSamples==0)break;
    }
    progress?.Report(new(++done,total,receipt.Analysis.NeedsReview?"Saved · review needed":"Saved",take,receipt));
    // The checks run in a fixed order, clipping before silence before a missing channel, so only
    // the first fault found is reported.
    if(connectionTest)
    {
     if(receipt.Analysis.ClippedSamples>0)throw new IOException("Clipping detected. Lower the Scarlett gain or keyboard volume, then run Test connection again.");
     if(receipt.Analysis.Silent)throw new IOException("No usable audio received. Check the MIDI output/channel, Sound-mode routing, keyboard volume and audio cables, then test again.");
     if(receipt.Analysis.MissingChannel)throw new IOException("A stereo channel is missing. Check both L/R cables, inputs 1/2 and the selected input pair, then test again.");
    }
    // Counts consecutive silent takes within one preset; the counter is also reset when the preset
    // changes.
    silent=receipt.Analysis.Silent?silent+1:0;Remember(receipt);
    // The pause is only requested here; the wait happens at the end of this take, after the
    // silence check.
    if(receipt.Analysis.ClippedSamples>0&&PauseOnClipping)
    {
     RequestPause($"Clipping at note {take.Note}, velocity {take.Velocity}. Stop to correct levels, or explicitly continue with warnings.",take,true);
     progress?.Report(new(done,total,PauseReason,take,null));
    }
    // After several silent takes in a row, replay the best healthy take of this
    // preset. If there is none or it fails, pause; otherwise carry on.
    if(silent>=settings.MaxConsecutiveSilent){
     await WaitWhilePaused(take);
     var healthy=false;
     if(references.TryGetValue(take.Preset.Id,out var reference)){
      progress?.Report(new(done,total,$"Checking audio connection · reference note {reference.Take.Note}, velocity {reference.Take.Velocity}",take,null));
      // selected may have been cleared by the pause wait, so the preset is resent before the
      // reference plays.
      if(selected!=take.Preset.Id){midi.Select(take.Preset);selected=take.Preset.Id;await Delay(settings.ProgramDelayMs,recorder,cancel);}
      var imagePath=store.NewWorkPath();
      // The reference is replayed without a quiet pre-roll check; its audio and result go to the
      // health-checks folder and are never committed as a take.
      var image=await Record(reference.Take,imagePath,settings,recorder,midi,cancel);
      healthy=HealthyReference(image,settings);
      var root=CaptureSessionStore.ResolveFile(store.Root,"health-checks");Directory.CreateDirectory(root);var name=Path.Combine(root,Guid.NewGuid().ToString("N"));
      File.Move(imagePath,name+".wav");CaptureSessionStore.AtomicJson(name+".json",new{reference.Take,lastTake=take,image,healthy,at=DateTimeOffset.UtcNow});
     }
     if(!healthy)
     {
      RequestPause("Paused: repeated silence; the same-sound reference is unavailable or failed. Check MIDI, volume and both audio inputs, then Resume.",take,false);
     }
     // Resetting silent means the next reference check needs another MaxConsecutiveSilent silent
     // takes.
     silent=0;progress?.Report(new(done,total,healthy?"Audio connection confirmed · silent takes kept for review":PauseReason,take,null));
    }
    // Blocks on any pause requested during this take, whether by the user, clipping or silence.
    await WaitWhilePaused(take);
   }
    progress?.Report(new(done,total,"Queue complete — review warnings before publishing",null,null));
  }finally{if(!preservePause)Resume();try{midi.Panic();}finally{audio.Stop();}}
 }

 /// Capture rank of a drum pad; unlisted notes come last.
 private static int DrumPriority(int note)=>note switch
 {
  36=>0, // kick
  38=>1, // snare
  42=>2, // closed hi-hat
  49=>3, // crash
  60=>4,
  _=>5
 };
 /// <summary>
 /// Orders the takes of one preset; every take in the group shares that preset, so checking the
 /// first take is enough.
 /// </summary>
 private static IEnumerable<CaptureTake> CaptureOrder(IGrouping<string,CaptureTake> group,bool programmed)
 {
  // Drum one-shots: pad rank, then note, loudest velocity first.
  if(group.First().Preset.OneShot)return group.OrderBy(t=>DrumPriority(t.Note)).ThenBy(t=>t.Note).ThenByDescending(t=>t.Velocity);
  // Without zone plans, takes keep the order the plan produced.
  if(!programmed)return group;
  // Open with the loudest take nearest middle C; the rest keep their planned order.
  var anchor=group.OrderByDescending(t=>t.Velocity).ThenBy(t=>Math.Abs(t.Note-60)).ThenBy(t=>t.Note).First();
  // OrderBy is a stable sort, so only the anchor moves to the front.
  return group.OrderBy(t=>t.Id==anchor.Id?0:1);
 }
 /// <summary>
 /// Each channel's peak must clear both the silence level and four times its own baseline: with
 /// SilenceDb -60 and a baseline of 0.002, the peak must exceed 0.008.
 /// </summary>
 private static bool HealthyReference(AudioAnalysis a,CaptureSettings settings)=>
  !a.Silent&&a.ClippedSamples==0&&!a.MissingChannel&&
  a.PeakLeft>Math.Max(Math.Pow(10,settings.SilenceDb/20),a.BaselineLeft*4)&&
  a.PeakRight>Math.Max(Math.Pow(10,settings.SilenceDb/20),a.BaselineRight*4);
 /// <summary>
 /// Resets MIDI, records a pre-roll, plays the note, holds, releases and waits for silence, then
 /// returns the analysis with hold flags set.
 /// </summary>
 private static async Task<AudioAnalysis> Record(CaptureTake take,string path,CaptureSettings settings,CaptureRecorder recorder,IInstrumentSource midi,CancellationToken cancel,bool requireQuietPreRoll=false)
 {
  midi.Panic();midi.ResetControllers(settings.Controllers);await Delay(settings.GapMs,recorder,cancel);
  // recovery counts pre-roll attempts; audio found before note-on on attempts 0, 1 and 2 ends in
  // the exception below.
  for(int recovery=0;;recovery++)
  {
   await recorder.Begin(path);await Delay(settings.PreRollMs,recorder,cancel);await recorder.MarkNoteOn();
   // With a quiet pre-roll required, audio before note-on is set aside and the start retried.
   if(!requireQuietPreRoll||recorder.PreRollPeak<Math.Pow(10,settings.SilenceDb/20))break;
   // The noisy recording is moved aside with a JSON record before any exception, so the
   // diagnostics survive a failed take.
   var peak=recorder.PreRollPeak;var spill=await recorder.End(false);var quarantine=path+".pre-roll-"+recovery;File.Move(path,quarantine+".wav");
   CaptureSessionStore.AtomicJson(quarantine+".json",new{take.Note,analysis=spill,cause="Audio before MIDI NoteOn",capped=false});
   midi.Panic();midi.ResetControllers(settings.Controllers);midi.Select(take.Preset);
   if(recovery>=2)throw new IOException($"Unexpected audio before note {take.Note} ({20*Math.Log10(Math.Max(peak,1e-10)):F1} dBFS) persists after three quiet checks. No new note was played or master accepted; diagnostics preserved.");
   await Delay(settings.ProgramDelayMs+settings.GapMs,recorder,cancel);
  }
  // heldStartFrame marks the note-on frame so the early-end check can count frames actually
  // recorded while held.
  long heldStartFrame=recorder.Frames;midi.NoteOn(take.Note,take.Velocity);int holdWaited=settings.HoldFor(take.Preset);
  bool heldCapped=false,endedWhenSilent=false;
  try{
   if(!settings.EndHeldNoteWhenSilent)await Delay(holdWaited,recorder,cancel);
   else
   {
    // Hold for the full budget, but end early once the note has gone silent.
    var held=System.Diagnostics.Stopwatch.StartNew();
    while(held.ElapsedMilliseconds<holdWaited)
    {
     await Delay(25,recorder,cancel);
     // If no signal has been seen yet (LastSignal below 0), every recorded frame counts as idle.
     long idle=recorder.LastSignal<0?recorder.Frames:recorder.Frames-recorder.LastSignal;
     // at least half a second held, both in wall time and in recorded frames
     if(held.ElapsedMilliseconds>=500&&recorder.Frames-heldStartFrame>=settings.Format.SampleRate/2&&idle>=settings.Format.SampleRate*(long)settings.SilenceWindowMs/1000){
      endedWhenSilent=true;break;
     }
    }
    // The hold is replaced by the time actually waited, which feeds the frame-count check below.
    holdWaited=(int)Math.Min(int.MaxValue,held.ElapsedMilliseconds);
    // A hold is marked capped only when the full budget ran out without silence and the full hold
    // is not set to be kept.
    heldCapped=!endedWhenSilent&&!settings.KeepFullHoldOnSilenceTimeout;
   }
  }finally{midi.NoteOff(take.Note,settings.NoteOffVelocity);}
  await recorder.MarkNoteOff();
  // Release until one full silence window has passed without signal, or report a capped take.
  System.Diagnostics.Stopwatch release=System.Diagnostics.Stopwatch.StartNew();bool capped=true;
  // Release lasts at least the larger of MinReleaseMs and the silence window; if MaxReleaseMs
  // passes first, capped stays true.
  while(release.ElapsedMilliseconds<settings.MaxReleaseMs){await Delay(25,recorder,cancel);long idle=recorder.LastSignal<0?recorder.Frames:recorder.Frames-recorder.LastSignal;if(release.ElapsedMilliseconds>=Math.Max(settings.MinReleaseMs,settings.SilenceWindowMs)&&idle>=settings.Format.SampleRate*(long)settings.SilenceWindowMs/1000){capped=false;break;}}
  var analysis=await recorder.End(capped) with {HeldCapped=heldCapped,HeldEndedWhenSilent=endedWhenSilent};
  // Example: 48000 Hz with 500 ms pre-roll and 2000 ms held gives 120000 frames; fewer than 102000
  // fails. Release time is not counted.
  long minimumFrames=settings.Format.SampleRate*(long)(settings.PreRollMs+holdWaited)/1000;
  // Far fewer frames than the elapsed pre-roll and hold imply means audio stopped arriving.
  if(analysis.Frames<minimumFrames*.85)throw new IOException("Too few frames arrived. The take remains incomplete.");
  return analysis;
 }
 /// <summary>
 /// Waits in steps of at most 100 ms, checking the recorder and cancellation before each step and
 /// once after: 250 ms runs as 100, 100 and 50. A zero wait still runs both checks.
 /// </summary>
 private static async Task Delay(int ms,CaptureRecorder recorder,CancellationToken cancel){int remaining=ms;do{recorder.Check();cancel.ThrowIfCancellationRequested();int step=Math.Min(100,remaining);if(step>0)await Task.Delay(step,cancel);remaining-=step;}while(remaining>0);recorder.Check();}
}
/// <summary>
/// Result of committing a take, also returned for verified takes; Run reads only Take and Analysis
/// from it.
/// </summary>
public sealed record TakeReceipt(int SchemaVersion,string PlanHash,CaptureTake Take,string File,string Sha256,CaptureFormat Format,AudioAnalysis Analysis,DateTimeOffset CompletedUtc,int Attempt);
