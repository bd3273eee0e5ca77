/*
 * Proposes a loop inside one verified clean take. It bounds the span from the heard start to just
 * before key-up, splits the PCM into two channels and asks RomSourceAnalysis for a seam. It also
 * records whether that seam passes a numerical gate.
 */
using TORLEVEX.Core.Sampling;
namespace TORLEVEX.App.Sampling;
public sealed record RomShortLoopProposal(string SourceSha256,long Start,long End,double SeamError,double LevelDriftDb,bool PassedNumericalGate);
public static class RomShortLoopReview {
 public static RomShortLoopProposal? Propose(string archive,TakeReceipt receipt){
  string file=CaptureSessionStore.ResolveFile(archive,receipt.File);
  if(CaptureSessionStore.Checksum(file)!=receipt.Sha256||receipt.Analysis.Silent||receipt.Analysis.ClippedSamples>0||receipt.Analysis.MissingChannel)throw new InvalidDataException("Only verified clean takes can be reviewed.");
  int sampleRate=receipt.Format.SampleRate;
  int heardStart=checked((int)Math.Max(receipt.Analysis.FirstSignal,receipt.Analysis.NoteOnFrame));
  // At 48000 Hz, the end stops 4800 frames before note-off.
  int keyupEnd=checked((int)receipt.Analysis.NoteOffFrame)-sampleRate/10;
  // Spans under two seconds return null, not an error.
  if(keyupEnd-heardStart<sampleRate*2)return null;
  if(PcmWave.Inspect(file).Frames>sampleRate*120L)throw new InvalidDataException("Unexpected recording length.");
  float[] pcm=PcmWave.ReadBlocks(file).SelectMany(b=>b).ToArray();
  float[][] channels=[new float[pcm.Length/2],new float[pcm.Length/2]];
  for(int frame=0;frame<pcm.Length/2;frame++){channels[0][frame]=pcm[frame*2];channels[1][frame]=pcm[frame*2+1];}
  if(RomSourceAnalysis.Seam(channels,sampleRate,heardStart,keyupEnd,Math.Max(receipt.Analysis.BaselineLeft,receipt.Analysis.BaselineRight),default) is not { } seam)return null;
  // The gate passes only when seam error is at most .02 and drift is at most .75.
  return new RomShortLoopProposal(receipt.Sha256,seam.Start,keyupEnd,seam.Error,seam.Drift,seam.Error<=.02&&seam.Drift<=.75);
 }
}
