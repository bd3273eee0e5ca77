/*
 * Decodes sampled-audio records into 16-bit sample arrays, and converts older drum-kit and sound
 * program blobs into one canonical layout that the Pa700 parsers accept. ReadHeader validates a
 * record and locates its samples and loop points. Decode then either copies 16-bit samples or runs
 * 8-bit codes through a two-pole predictor whose coefficients come from Coefficients. Both
 * importers first try the canonical parser on the input unchanged. Otherwise they rebuild a
 * canonical buffer from a per-type table layout, redirect sample references through RAM, fixed or
 * named lookups, mark unresolvable ones with 0xFE, and reparse the result.
 */
using System.Buffers.Binary; using System.Linq; using System.Runtime.InteropServices; namespace TORLEVEX.Core.Format.Sound;
public static class KorgPcmDecoder { public static bool IsEncrypted(Korf.KorfItem item)=>(item.BlockType&0x40)!=0;
/// <summary>
/// SOLMEREX records shift the header fields by 8, use a fixed 82-byte header and store 16-bit samples
/// little-endian.
/// </summary>
public static bool IsSolmerexRecord(ReadOnlySpan<byte> d)=>d.Length>=16&&BinaryPrimitives.ReadUInt32BigEndian(d)==8&&BinaryPrimitives.ReadUInt32BigEndian(d[4..])==0x42;
/// <summary>
/// FormatOf checks no length itself; IsCompressed requires 18 bytes before calling it.
/// </summary>
public static int FormatOf(ReadOnlySpan<byte> d)=>BinaryPrimitives.ReadUInt16BigEndian(d[(IsSolmerexRecord(d)?16:8)..]);
public static bool IsCompressed(ReadOnlySpan<byte> d)=>d.Length>=18&&(FormatOf(d)&0xFF)==0x80;
/// <summary>
/// The format word, rate and frame count sit at b+8, b+10 and b+14, all big-endian, with b being 8
/// for SOLMEREX. The buffer must hold the whole record or at least 82 bytes.
/// </summary>
public static PcmHeader ReadHeader(ReadOnlySpan<byte> d,int recordLength){bool solmerex=IsSolmerexRecord(d);int b=solmerex?8:0;if(recordLength<b+38||d.Length<Math.Min(recordLength,82))throw new InvalidDataException("PCM record too short");
 // A format high byte of 2 means stereo and anything else mono. Only widths 16 and 128
 // (compressed) and rates 4000..192000 pass. A frame count above int.MaxValue turns negative and
 // is rejected below.
 int format=BinaryPrimitives.ReadUInt16BigEndian(d[(b+8)..]);int rate=(int)BinaryPrimitives.ReadUInt32BigEndian(d[(b+10)..]);int frames=(int)BinaryPrimitives.ReadUInt32BigEndian(d[(b+14)..]);int channels=format>>8==2?2:1;int eb=format&0xFF;if(eb is not (16 or 128))throw new InvalidDataException($"PCM format {format:X4}");if(rate is<4000 or>192000)throw new InvalidDataException($"PCM rate {rate}");
 // Non-SOLMEREX header length is the record length minus the sample bytes. For example, 2038 bytes
 // holding 1000 mono 16-bit frames gives 38. Outside 38..128 it falls back to 66 when the word at
 // 62 equals frames-1, else to 38.
 if(frames<0)throw new InvalidDataException("PCM frame count");int stride=channels*(eb==128?1:2);long header=solmerex?82:recordLength-(long)frames*stride;if(header is<38 or>128)header=solmerex?82:recordLength>=66+stride&&d.Length>=66&&(int)BinaryPrimitives.ReadUInt32BigEndian(d[62..])==Math.Max(0,frames-1)?66:38;
 // Frames are clamped to what fits after the header, so an oversized count cannot overrun Decode's
 // reads. For example, 2000 bytes with a 38-byte header in mono 16-bit keep at most 981 frames.
 frames=Math.Max(0,Math.Min(frames,(recordLength-(int)header)/stride));
 // Loop points are read at absolute offsets, not shifted by b: 58/62 for SOLMEREX, 22/26 for
 // headers under 66 bytes, and 50/54 otherwise.
 int loopStart,loopEnd; (loopStart,loopEnd)=solmerex?(58,62):header<66?(22,26):(50,54);if(d.Length<loopEnd+4)throw new InvalidDataException("PCM record too short");
 return new(format,rate,frames,channels,eb==128,(int)header,(int)BinaryPrimitives.ReadUInt32BigEndian((ReadOnlySpan<byte>)d[loopStart..]),(int)BinaryPrimitives.ReadUInt32BigEndian((ReadOnlySpan<byte>)d[loopEnd..]),solmerex);}
 public static Pa5x.Pa5xPcm Decode(byte[] d,double c1,double c2,int rootKey){PcmHeader h=ReadHeader(d,d.Length);bool solmerex=h.Solmerex;int frames=h.Frames,channels=h.Channels,eb=h.Compressed?128:16,start=h.HeaderLength,rate=h.Rate,loopStart=h.LoopStart,loopEnd=h.LoopEnd;var data=d.AsSpan(start);
  var left=new short[frames];var right=channels==2?new short[frames]:null;
  // Each channel takes every channels-th signed byte. The predictor keeps the unclamped value, and
  // only the stored sample is clamped. For example, codes 16 then 0 with c1=1.8 and c2=-0.82 give
  // 128, then 1.8*128=230.4, which is stored as 230.
  if(eb==128)for(int ch=0;ch<channels;ch++){var target=ch==0?left:right;double p=0,q=0;for(int n=0;n<frames;n++){int code=(sbyte)data[n*channels+ch];double x=c1*p+c2*q+128*Math.Sign(code)*Step[Math.Abs(code)];q=p;p=x;target[n]=(short)Math.Clamp(Math.Round(x),short.MinValue,short.MaxValue);}}
  else for(int n=0;n<frames;n++){int o=2*channels*n;left[n]=solmerex?BinaryPrimitives.ReadInt16LittleEndian(data[o..]):BinaryPrimitives.ReadInt16BigEndian(data[o..]);if(right is not null)right[n]=solmerex?BinaryPrimitives.ReadInt16LittleEndian(data[(o+2)..]):BinaryPrimitives.ReadInt16BigEndian(data[(o+2)..]);} 
  // The loop end is capped at the last frame, and a root key outside 1..127 becomes 60.
  return new(left,right,rate,loopStart,Math.Min(loopEnd,frames-1),rootKey is>0 and<128?rootKey:60);
 }

  /// <summary>
  /// Steps double every 16 codes: Step[16]=1, Step[32]=3, Step[128]=255. Entry 128 serves code
  /// -128, which after scaling by 128 contributes -32640.
  /// </summary>
  static readonly double[] Step=Enumerable.Range(0,129).Select(i=>Math.Pow(2,i/16.0)-1).ToArray();
  public static (double C1,double C2) Coefficients(byte[] row)=>Coefficients(row,out _);
  /// <summary>
  /// Coefficients are signed big-endian words divided by 16384, so 0x7333 reads as about 1.8. The
  /// pair at 59 (in 122-byte rows) or 60 wins if Plausible accepts it.
  /// </summary>
  public static (double C1, double C2) Coefficients(byte[] row, out bool guessed)
  {
    // Plausible accepts only the stability triangle of a two-pole recursion and rejects the
    // all-zero pair.
    static bool Plausible(double c1, double c2) => Math.Abs(c2)<1 && Math.Abs(c1)<1-c2 && (c1!=0 || c2!=0);
    (double,double) At(int o)=>o+4>row.Length?(0,0):((short)BinaryPrimitives.ReadUInt16BigEndian(row.AsSpan(o))/16384.0,(short)BinaryPrimitives.ReadUInt16BigEndian(row.AsSpan(o+2))/16384.0);
    guessed=false;
    var exact=At(row.Length==122?59:60); if(Plausible(exact.Item1,exact.Item2))return exact;
    guessed=true;
    // The fallback scan takes the first pair found at offsets 40..79 with c1 in (1.2,1.99) and c2
    // in (-0.99,-0.4). Failing that, it returns 1.8/-0.82, which is stable because 1.8 < 1.82.
    for(int o=40;o+4<=row.Length&&o<80;o++){var c=At(o);if(c.Item1 is>1.2 and<1.99 && c.Item2 is>-.99 and<-.4)return c;}
    return(1.8,-.82);
  }
}
public static class Pa700ImportedDrum
{
 public static bool TryRead(uint type,ReadOnlySpan<byte> stored,out byte[] data,out Pa700ProgramProfile? profile
  ,KmpMultisampleTable? ram=null)
 {
  // Every false return leaves data empty.
  data=[];profile=null;
  if(Pa700ProgramProfile.TryRead(type,stored,true,out profile)){data=stored.ToArray();return true;}
  if(stored.Length<2)return false;
  int versionWord=Word(stored,0);
  // The four accepted types are 0x10000038 through 0x10030038, each valid only with certain
  // version words. Each pair gives the sample table offset and its record size, 20 or 30.
  var (tableStart,record)=type switch{
   268435512 when versionWord is 2 or 5 or 6 => (2666,20),
   268501048 when versionWord==5 => (2671,20),
   268566584 when versionWord==12 => (2822,30),
   268632120 when versionWord is 13 or 14 => (2806,30),
   _ => (0,0)};
  if(record==0||stored.Length<tableStart||(stored.Length-tableStart)%record!=0)return false;
  int count=(stored.Length-tableStart)/record;
  // The table must fill the rest of the buffer in whole records, and 128 key rows of 18 bytes
  // (2304) sit directly before it.
  int sampleStart=tableStart-2304;
  if(count<1||count>1024)return false;
  // Canonical layout: 128 key rows of 20 bytes at 512, a count word at 3072 with bit 15 set, then
  // a 32-byte sample record per entry from 3074.
  var canonical=new byte[3074+32*count];canonical[1]=20;
  Write(canonical,3072,count|0x8000);
  int previousIndex=0;
  for(int i=0;i<128;i++)
  {
   var old=stored.Slice(sampleStart+18*i,18);var row=canonical.AsSpan(512+20*i,20);
   int width=old[0],last=Word(old,16)&0x7FFF;
   // Each row's word at 16 is the running end index into the table and byte 0 its layer count, so
   // rows must chain. For example, widths 2 then 3 need ends 2 then 5.
   if(width>8||last-previousIndex!=width||last>count||old[1]>127)return false;
   Write(row,0,previousIndex);Write(row,2,0x7FFF);row[4]=(byte)width;row[5]=old[1];
   old[2..5].CopyTo(row[6..]);
   if(record==30)old[5..8].CopyTo(row[9..]);else{row[9]=96;row[10]=old[5];row[11]=old[6];}
   // Per-layer indices start at byte 7 or 8; they must strictly rise, stay within 127, and the
   // last must be 127.
   int pointers=record==20?7:8,indexInVoice=0;
   for(int n=0;n<width;n++)
   {
    int nextIndex=old[pointers+n];
    if(nextIndex<=indexInVoice||nextIndex>127)return false;
    row[12+n]=(byte)nextIndex;indexInVoice=nextIndex;
    var source=stored.Slice(tableStart+(previousIndex+n)*record,record);int transpose=(sbyte)source[4];
    if(transpose is<-99 or>99)return false;
    var sample=canonical.AsSpan(3074+(previousIndex+n)*32,32);
    source[..4].CopyTo(sample);Write(sample,4,LegacyLevelWord(transpose));source[5..11].CopyTo(sample[6..]);
    if(record==30)source[13..].CopyTo(sample[15..]);else source[12..20].CopyTo(sample[24..]);
    // Selector 1 looks up the record's last 8 bytes in RAM, and selector 0 maps the key word
    // through named references. A miss writes 0xFE into byte 0.
    if(source[0]==1)
    {
     var id=source[^8..];
     var resolved=ram?.FindDrumSampleById(id);
     if(resolved is not null)Write(sample,2,resolved.Index);else sample[0]=0xFE;
    }
    else if(source[0]==0)
    {
     int key=Word(source,2);
     var reference=Pa700NamedDrumReferences.Find(versionWord,key);
     if(reference is not null)Write(sample,2,reference.Target);else sample[0]=0xFE;
    }
   }
   if(width>0&&indexInVoice!=127)return false;
   previousIndex=last;
  }
  // Every table entry must be claimed by some key, and the rebuilt buffer must parse as type
  // 0x10050038.
  if(previousIndex!=count||!Pa700ProgramProfile.TryRead(0x10050038,canonical,true,out profile))return false;
  data=canonical;return true;
 }
 /// <summary>
 /// Maps -99..99 onto a word centred at 0x8000. -99 gives 0, while 0, 1 and -1 all give 0x8000;
 /// each further step adds 330, so 99 gives 65108.
 /// </summary>
 public static int LegacyLevelWord(int value)=>value is<-99 or>99?throw new ArgumentOutOfRangeException(nameof(value)):value==-99?0:value==0?0x8000:0x8000+(value-Math.Sign(value))*330;
 static int Word(ReadOnlySpan<byte> data,int at)=>BinaryPrimitives.ReadUInt16BigEndian(data.Slice(at,2));
 static void Write(Span<byte> data,int at,int value)=>BinaryPrimitives.WriteUInt16BigEndian(data.Slice(at,2),checked((ushort)value));
}

public static class Pa700ImportedSound
{
  static readonly Dictionary<(int Version,int Target),int> VerifiedRom=new(){[(13,220)]=309,[(13,19)]=24,
   [(14,226)]=234,[(14,230)]=238,[(14,231)]=239,[(14,232)]=240,
   [(14,266)]=279,[(14,267)]=280,[(5,0)]=0,[(5,278)]=375,[(5,435)]=673,[(5,605)]=819,
   [(14,517)]=525,[(14,522)]=536,[(14,583)]=613,[(14,704)]=729};

 public static bool TryRead(uint type,ReadOnlySpan<byte> stored,out Pa700SoundParameters sound
  ,KmpMultisampleTable? ram=null)
 {
  byte[] canonical;int imported,unresolved;
  if(Pa700SoundParameters.TryRead(type,stored,out sound))
  {
   // Already-canonical data of version 0x13 has fixed references above 819 remapped in a copy; it
   // is reparsed only if something changed.
   if(Word(stored,0)!=0x13)return true;
   canonical=stored.ToArray();imported=0;unresolved=0;
   for(int row=0;row<sound.Oscillators.Count;row++)
    foreach(int v in(int[])[0,15])
    {
     var span=canonical.AsSpan(313+row*198,198);var o=sound.Oscillators[row];var b=o.Basic;
     // A half counts only if the amp level and its own level are positive and its velocity range
     // is nonempty. The upper range is max(1,bottom,switch)..top and the lower is
     // max(1,bottom)..min(top,switch-1); bottom 1, switch 64 and top 127 give 64..127 and 1..63.
     if(o.AmpLevelWord<=0||!(v==0?o.HighLevelWord>0&&!(Math.Max(1,Math.Max(b.VelocityBottom,b.VelocitySwitch))>b.VelocityTop)
      :o.LowLevelWord>0&&!(Math.Max(1,b.VelocityBottom)>Math.Min(b.VelocityTop,b.VelocitySwitch-1))))continue;
     if(span[v+10]!=0||Word(span,v+8)<=819)continue;
     var reference=Pa700NamedRomReferences.Find(0x13,Word(span,v+8));
     if(reference is not null){BinaryPrimitives.WriteUInt16BigEndian(span.Slice(v+8,2),(ushort)reference.Target);imported++;}
     else {span[v+10]=0xFE;unresolved++;}
    }
   if(imported+unresolved==0)return true;
   if(!Pa700SoundParameters.TryRead(type,canonical,out sound))return false;
   sound.SetImportProvenance(type,CountUnresolved(sound),imported);return true;
  }
  if(stored.Length<2)return false;
  int version=Word(stored,0);
  var layout=type switch{0x10030038 when version is 13 or 14=>(309,191),0x10020038 when version==12=>(325,191),
   0x10010018 or 0x10010038 when version==5=>(186,179),0x10000038 when version is 2 or 5=>(183,177),_=>(0,0)};
  if(layout.Item2==0||stored.Length<layout.Item1+layout.Item2||(stored.Length-layout.Item1)%layout.Item2!=0)return false;
  int countAt=layout.Item1-25+(layout.Item2==177?3:0),count=(stored.Length-layout.Item1)/layout.Item2;
  // The low 5 bits of the header byte 25 bytes before the table (22 for 177-byte oscillators) must
  // equal the derived count, 1..24.
  if(count is<1 or>24||(stored[countAt]&31)!=count)return false;
  canonical=new byte[313+count*198];
  if(layout.Item1 is 309 or 325)
  {
   // The 325-byte header drops bytes 2..17, leaving 309. Bytes 10 onward then shift up by 4, so
   // canonical bytes 10..13 stay zero.
   var source=layout.Item1==309?stored.ToArray():stored[0..2].ToArray().Concat(stored[18..325].ToArray()).ToArray();
   source.AsSpan(0,10).CopyTo(canonical);source.AsSpan(10,299).CopyTo(canonical.AsSpan(14));
  }
  else
  {
   if(layout.Item1==186)stored.Slice(18,8).CopyTo(canonical.AsSpan(2));else stored.Slice(19,7).CopyTo(canonical.AsSpan(3));
   stored.Slice(26,135).CopyTo(canonical.AsSpan(150));canonical[287]=255;stored.Slice(161,layout.Item1-161).CopyTo(canonical.AsSpan(288));
  }
  canonical[1]=20;
  imported=0;unresolved=0;
  for(int row=0;row<count;row++)
  {
   var old=ExpandOldOscillator(stored.Slice(layout.Item1+row*layout.Item2,layout.Item2));
   var destination=canonical.AsSpan(313+row*198,198);
   if(old[11]>127||old[25]>127||old[147]>128)return false;
   // The copies widen 191 bytes to 198 by turning three level bytes into words, leaving bytes
   // 37-38 and 156-157 zero unless set below.
   old.AsSpan(0,11).CopyTo(destination);Level(destination,11,old[11]);old.AsSpan(12,13).CopyTo(destination[13..]);Level(destination,26,old[25]);
   old.AsSpan(26,9).CopyTo(destination[28..]);old.AsSpan(35,112).CopyTo(destination[39..]);Level(destination,151,old[147]);
   old.AsSpan(148,3).CopyTo(destination[153..]);old.AsSpan(151,40).CopyTo(destination[158..]);
   if(old[28]==98){destination[30]=0;destination[37]=destination[38]=1;}
   // Codes 2, 3 and 4 become 4, 5 and 6, and anything above 4 becomes 255.
   destination[39]=old[35]switch{0=>0,1=>1,2=>4,3=>5,4=>6,_=>255};
   Translate(destination,0,version,ref unresolved,ref imported,ram);Translate(destination,15,version,ref unresolved,ref imported,ram);
  }
  if(!Pa700SoundParameters.TryRead(0x10050038,canonical,out sound))return false;
  sound.SetImportProvenance(type,CountUnresolved(sound),imported);return true;
 }
 static byte[] ExpandOldOscillator(ReadOnlySpan<byte> old)
 {
  if(old.Length==191)return old.ToArray();
  // A 177-byte record gains two zero bytes at 31; a 179-byte record then gains gaps at 12, 26 and
  // 35, a default of 15 for byte 37, and six fixed bytes at 181.
  if(old.Length==177){var v3=new byte[179];old[..31].CopyTo(v3);old[31..].CopyTo(v3.AsSpan(33));old=v3;}
  var n=new byte[191];old[..12].CopyTo(n);old.Slice(12,12).CopyTo(n.AsSpan(14));old.Slice(24,7).CopyTo(n.AsSpan(28));
  n[37]=old[31]==0?(byte)15:old[31];old.Slice(32,143).CopyTo(n.AsSpan(38));
  new byte[]{1,99,0,90,0,0}.CopyTo(n,181);old.Slice(175,4).CopyTo(n.AsSpan(187));
  // A half with selector 1 and bit 7 of byte 8 set moves that flag into bit 3 of byte 13.
  foreach(int at in new[]{0,14})if(n[at+10]==1&&(n[at+8]&0x80)!=0){n[at+8]&=0x7F;n[at+13]|=8;}
  return n;
 }
 /// <summary>
 /// Selector 1 writes the RAM ordinal if the id is found. Selector 0 tries VerifiedRom (not
 /// counted), then named references (counted as mapped), and otherwise marks 0xFE.
 /// </summary>
 static void Translate(Span<byte> row,int at,int version,ref int unresolved,ref int mapped,KmpMultisampleTable? ram)
 {
  if(row[at+10]==1)
  {
   if(ram?.FindById(row.Slice(at,8)) is{} sample)BinaryPrimitives.WriteUInt16BigEndian(row.Slice(at+8,2),checked((ushort)sample.Ordinal));
   return;
  }
  if(row[at+10]!=0)return;
  int target=Word(row,at+8);
  if(VerifiedRom.TryGetValue((version,target),out int slot)){BinaryPrimitives.WriteUInt16BigEndian(row.Slice(at+8,2),(ushort)slot);return;}
  if(Pa700NamedRomReferences.Find(version,target) is {} reference)
  {BinaryPrimitives.WriteUInt16BigEndian(row.Slice(at+8,2),(ushort)reference.Target);mapped++;}
  else {row[at+10]=0xFE;unresolved++;}
 }
 static int Word(ReadOnlySpan<byte> b,int at)=>BinaryPrimitives.ReadUInt16BigEndian(b.Slice(at,2));
 static int CountUnresolved(Pa700SoundParameters sound)=>sound.Oscillators.Sum(o=>o.AmpLevelWord==0?0:
  (o.Basic.HighBank==0xFE&&o.HighLevelWord>0&&Math.Max(1,Math.Max(o.Basic.VelocityBottom,o.Basic.VelocitySwitch))<=o.Basic.VelocityTop?1:0)+
  (o.Basic.LowBank==0xFE&&o.LowLevelWord>0&&Math.Max(1,o.Basic.VelocityBottom)<=Math.Min(o.Basic.VelocityTop,o.Basic.VelocitySwitch-1)?1:0));
 /// <summary>
 /// A level byte is scaled by 258 and capped, so 127 gives 32766 and 128 gives 32768.
 /// </summary>
 static void Level(Span<byte> b,int at,int value)=>BinaryPrimitives.WriteUInt16BigEndian(b.Slice(at,2),checked((ushort)Math.Min(32768,value*258)));
}
