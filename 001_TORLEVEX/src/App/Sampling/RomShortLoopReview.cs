using TORLEVEX.Core.Sampling;
namespace TORLEVEX.App.Sampling;
public sealed record RomShortLoopProposal(string SourceSha256,long Start,long End,double SeamError,double LevelDriftDb,bool PassedNumericalGate);
public static class RomShortLoopReview {
 public static RomShortLoopProposal? Propose(string archive,TakeReceipt receipt){
  string file=CaptureSessionStore.ResolveFile(archive,receipt.File);
  if(CaptureSessionStore.Checksum(file)!=receipt.Sha256||receipt.Analysis.Silent||receipt.Analysis.ClippedSamples>0||receipt.Analysis.MissingChannel)throw new InvalidDataException("Only verified clean takes can be reviewed.");
  int sampleRate=receipt.Format.SampleRate;
  int heardStart=checked((int)Math.Max(receipt.Analysis.FirstSignal,receipt.Analysis.NoteOnFrame));
  // The loop ends 100 ms before note-off so no release sound enters it.
  int keyupEnd=checked((int)receipt.Analysis.NoteOffFrame)-sampleRate/10;
  if(keyupEnd-heardStart<sampleRate*2)return null;
  if(PcmWave.Inspect(file).Frames>sampleRate*120L)throw new InvalidDataException("Unexpected recording length.");
  float[] pcm=PcmWave.ReadBlocks(file).SelectMany(b=>b).ToArray();
  int context=sampleRate/50,minimum=heardStart+sampleRate/2,maximum=keyupEnd-sampleRate/2;
  double best=double.PositiveInfinity;int bestStart=-1;
  void Evaluate(int start){
   double difference=0,scale=0;
   for(int delta=-context;delta<context;delta++)for(int channel=0;channel<2;channel++){
    double a=pcm[(start+delta)*2+channel],b=pcm[(keyupEnd+delta)*2+channel];
    difference+=(a-b)*(a-b);scale+=a*a+b*b;
   }
   double value=Math.Sqrt(difference/Math.Max(scale,1e-20));
   if(value<best){best=value;bestStart=start;}
  }
  // Coarse 32-frame steps first, then every frame within 32 of the best start.
  for(int start=minimum;start<=maximum;start+=32)Evaluate(start);
  if(bestStart<0)return null;int center=bestStart;for(int start=Math.Max(minimum,center-32);start<=Math.Min(maximum,center+32);start++)Evaluate(start);
  double drift=0;
  foreach(int channel in new[]{0,1}){
   double heard=double.PositiveInfinity,kept=0;
   // Twelve 20 ms windows spread from loop start to end give each channel's quietest and loudest
   // level.
   for(int sample=0;sample<12;sample++){int start=bestStart+(keyupEnd-bestStart-context)*sample/11;double energy=0;for(int offset=0;offset<context;offset++){double x=pcm[(start+offset)*2+channel];energy+=x*x;}double rms=Math.Sqrt(energy/context);heard=Math.Min(heard,rms);kept=Math.Max(kept,rms);}
   // A quiet window within ten times the noise baseline means the loop would cross near-silence,
   // so no proposal.
   if(heard<=Math.Max(receipt.Analysis.BaselineLeft,receipt.Analysis.BaselineRight)*10)return null;
   drift=Math.Max(drift,20*Math.Log10(kept/Math.Max(heard,1e-20)));
  }
  // The proposal is returned even when it fails the 0.02 seam and 0.75 dB drift gate.
  return new RomShortLoopProposal(receipt.Sha256,bestStart,keyupEnd,best,drift,best<=.02&&drift<=.75);
 }
}
