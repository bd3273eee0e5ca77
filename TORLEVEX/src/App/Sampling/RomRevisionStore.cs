/*
 * Builds and reads ROM refinement revisions. Prepare narrows a batch plan to one ROM preset at
 * velocity 127, collects takes that compatible earlier archives or the installed library already
 * hold, and writes the resulting request as revision.json in a new folder. FindArchives supplies
 * the default archives, RefineRoots re-spaces roots around reused notes, and SettingsIdentity and
 * CompatibleSource decide which prior captures may be reused.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using TORLEVEX.Core.Sampling;
namespace TORLEVEX.App.Sampling;
public static class RomRevisionStore {
 /// <summary>
 /// Returns the path of the written revision.json; with upgrade set, any note from low to high may
 /// be reused and the roots are rebuilt around the notes found.
 /// </summary>
 public static string Prepare(string kit,string batch,int romId,RomCaptureFamily family,int low,int high,int spacing,bool upgrade,RomLibraryReuse.CatalogSnapshot? library=null,string[]? capturedArchives=null){
  var plan=CaptureSessionStore.ReadPlan(Path.Combine(kit,"requests",batch));
  var preset=plan.Presets.Single(p=>p.Id==$"pa700-rom-multisample-{romId:D3}");
  var roots=RomRefinementRequest.BuildRoots(low,high,spacing);
  var tunedSettings=RomCaptureDuration.ForSource(plan.Settings,family,preset.Name) with {LowNote=low,HighNote=high,ExplicitNotes=roots,Velocities=[127],Repetitions=1};
  var tunedPlan=plan.WithoutPlanning() with {Presets=[preset],Settings=tunedSettings};
  var request=new RomRefinementRequest(1,family,upgrade,roots,tunedPlan,[]);request.Validate();
  // A passed-in library is used as is; otherwise the installed catalog is opened, and a null
  // result means no library takes.
  library??=RomLibraryReuse.Open(RomLibraryReuse.SnapshotInstalled(kit));
  var libraryReused=Array.Empty<RomReusedTake>();
  if(library is not null){
   // An upgrade asks the library for every note in the range, because the roots will be re-spaced
   // around what exists.
   int[] libraryRoots=upgrade?Enumerable.Range(low,high-low+1).ToArray():roots;
   libraryReused=RomLibraryReuse.Find(library,request with {Roots=libraryRoots,Plan=tunedPlan with {Settings=tunedPlan.Settings with {ExplicitNotes=libraryRoots}}}).Reused;
  }
  var found=new Dictionary<int,RomReusedTake>();
  var durationGaps=new Dictionary<int,RomDurationGap>();
  foreach(var archive in (capturedArchives??FindArchives(kit)).Distinct(StringComparer.OrdinalIgnoreCase)){
   // Archives without a session file, or still being recorded into, are skipped.
   if(!File.Exists(Path.Combine(archive,"session.json"))||RomCaptureController.IsArchiveActive(archive))continue;
   CapturePlan priorPlan;
   try{priorPlan=CaptureSessionStore.ReadPlan(archive);}
   catch(Exception e) when(e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException){continue;}
   if(!CompatibleSource(priorPlan,tunedPlan,Path.Combine(kit,batch)))continue;
   // The identity covers format, MIDI channel, controllers and note-off velocity, so any
   // difference bars the archive.
   if(SettingsIdentity(priorPlan.Settings)!=SettingsIdentity(tunedPlan.Settings))continue;
   var priorPreset=priorPlan.Presets.SingleOrDefault(p=>p.Id==preset.Id);
   if(priorPreset is null||!RomCaptureDuration.SameCaptureWindow(priorPlan.Settings,priorPreset,tunedPlan.Settings,preset))continue;
   string folder=Path.Combine(archive,"takes");
   if(!Directory.Exists(folder))continue;
   foreach(var file in Directory.GetFiles(folder,"*.json")){
    try{
     var receipt=CaptureReceiptReader.ReadVerified(archive,Path.GetFileName(file));
     int note=receipt.Take.Note;
     bool currentRoot=upgrade?note>=low&&note<=high:roots.Contains(note);
     // Because found is checked, the first accepted take of a note wins; takes flagged for review
     // never count.
     if(receipt.Take.Preset.Id!=preset.Id||receipt.Take.Velocity!=127||receipt.Take.Repetition!=0||!currentRoot||found.ContainsKey(note)||receipt.Analysis.NeedsReview)continue;
     if(!RomCaptureDuration.Accepts(family,receipt.Analysis,receipt.Format)){
      // TryAdd keeps the first too-short take per note, and an accepted take seen later removes
      // that gap.
      durationGaps.TryAdd(note,new RomDurationGap(note,Path.GetFullPath(archive),RomCaptureDuration.Requirement(family)));
      continue;
     }
     durationGaps.Remove(note);
     found.Add(note,new RomReusedTake(note,Path.GetFullPath(archive),Path.GetFileName(file),receipt.Sha256));
    }catch(Exception e) when(e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException){}
   }
  }
  // Archive takes win over library takes for the same note, and a library take clears any duration
  // gap.
  foreach(var take in libraryReused){found.TryAdd(take.Note,take);durationGaps.Remove(take.Note);}
  // With low 36, high 60, spacing 12 and reused note 40, the roots become 36, 40, 50, 60.
  if(upgrade&&found.Count>0){roots=RefineRoots(low,high,spacing,found.Keys);tunedPlan=tunedPlan with {Settings=tunedPlan.Settings with {ExplicitNotes=roots}};}
  // Gaps are kept only for notes that are still roots.
  request=request with {Roots=roots,Plan=tunedPlan,Reused=[.. found.Values.OrderBy(r=>r.Note)],Insufficient=[.. durationGaps.Values.Where(t=>roots.Contains(t.Note)).OrderBy(r=>r.Note)]};request.Validate();
  // A timestamp plus a GUID keeps folders distinct within the same second.
  string folderPath=Path.Combine(kit,"revisions",$"rom-{romId:D3}",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(folderPath);
  string revisionFile=Path.Combine(folderPath,"revision.json");
  CaptureSessionStore.AtomicJson(revisionFile,request);
  return revisionFile;
 }
 /// <summary>
 /// Scans the folders directly under recordings, every nested captures folder under revisions, and
 /// two fixed-name folders beside the kit when present.
 /// </summary>
 public static string[] FindArchives(string kit){
  var roots=new List<string>();
  string recordings=Path.Combine(kit,"recordings");
  if(Directory.Exists(recordings))roots.AddRange(Directory.GetDirectories(recordings));
  string revisions=Path.Combine(kit,"revisions");
  if(Directory.Exists(revisions))roots.AddRange(Directory.GetDirectories(revisions,"captures",SearchOption.AllDirectories));
  string missing=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(kit))!,"piano11-missing-roots-01");
  if(Directory.Exists(missing))roots.Add(missing);
  string strings=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(kit))!,"strings-four-roots-recordings-01");
  if(Directory.Exists(strings))roots.Add(strings);
  return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
 }
 public static int[] RefineRoots(int low,int high,int maximumStep,IEnumerable<int> existing){
  RomRefinementRequest.BuildRoots(low,high,maximumStep);
  // Out-of-range notes are dropped, and both ends are always kept.
  var retained=existing.Where(n=>n>=low&&n<=high).Append(low).Append(high).Distinct().Order().ToArray();
  var roots=new SortedSet<int>(retained);
  foreach(var (left,right) in retained.Zip(retained.Skip(1))){
   // Ceiling division: a gap of 20 with step 12 needs 2 intervals, adding the midpoint 50 between
   // 40 and 60.
   int intervals=(right-left+maximumStep-1)/maximumStep;
   for(int i=1;i<intervals;i++)roots.Add(left+(int)Math.Round((right-left)*(double)i/intervals,MidpointRounding.AwayFromZero));
  }
  return [.. roots];
 }
 public static string SettingsIdentity(CaptureSettings settings)=>SamplerJson.Hash(new {settings.Format,settings.MidiChannel,settings.Controllers,settings.NoteOffVelocity});
 /// <summary>
 /// Otherwise the model and edition must match, the prior plan must come from one specific catalog
 /// version, its resource revision must equal a bank hash listed in batch.json, and each intended
 /// preset must exist in the prior plan with the same MSB, LSB, program and kind.
 /// </summary>
 public static bool CompatibleSource(CapturePlan prior,CapturePlan intended,string batch){
  if(prior.Source==intended.Source)return true;
  if(prior.Source.Model!=intended.Source.Model||prior.Source.Edition!=intended.Source.Edition||prior.Source.CatalogVersion!="rom-batch-probe-02")return false;
  using var batchDocument=JsonDocument.Parse(File.ReadAllText(Path.Combine(batch,"batch.json")));
  return batchDocument.RootElement.GetProperty("Banks").EnumerateArray().Any(b=>b.GetProperty("BankSha256").GetString()==prior.Source.ResourceRevision)&&
   intended.Presets.All(p=>prior.Presets.Any(x=>x.Id==p.Id&&x.Msb==p.Msb&&x.Lsb==p.Lsb&&x.Program==p.Program&&x.Kind==p.Kind));
 }
 public static string Estimate(RomRefinementRequest request){
  int fresh=request.Roots.Length-request.Reused.Length;
  var settings=request.Plan.Settings;
  // This is an upper bound: 10 fresh notes at 14000 ms each take 140 s, which is about 40 MB at
  // 48000 Hz with 6-byte frames.
  double seconds=fresh*(settings.PreRollMs+settings.HoldMs+settings.MaxReleaseMs+settings.GapMs)/1000d;
  long bytes=(long)(seconds*settings.Format.SampleRate*settings.Format.BlockAlign);
  return $"{fresh} new recordings · ceiling {TimeSpan.FromSeconds(seconds):h\\h\\ mm\\m} · about {bytes/1_000_000.0:0} MB if every note uses the full hold. Piano and plucked notes stop earlier when they fall silent.";
 }
 public static RomRefinementRequest Read(string file){var request=JsonSerializer.Deserialize<RomRefinementRequest>(File.ReadAllText(file),SamplerJson.Options)??throw new InvalidDataException("Missing revision.");request.Validate();return request;}
}
