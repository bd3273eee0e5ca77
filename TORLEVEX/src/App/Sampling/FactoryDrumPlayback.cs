/*
 * Turns bank-select programs with MSB 120 into drum voices: Kit reads and caches a kit profile
 * from the factory definitions, and Voices builds a dry voice and an optional ambience voice for
 * each layer that matches the key and velocity. Samples come from Load, which is called under
 * _gate, and the cache it fills is cleared by Refresh. Refresh rebuilds the sample-number-to-file
 * index whenever the combined write-time stamp of the index files and sample folders changes.
 * Window trims a sample to its analysed signal range.
 */
using System.Text.Json; using TORLEVEX.App.Audio; using TORLEVEX.Core.Format.Korf; using TORLEVEX.Core.Format.Sound;
namespace TORLEVEX.App.Sampling;
public sealed partial class FactoryDrumPlayback {
    public static FactoryDrumPlayback Installed { get; } = new(); readonly object _gate=new();
    readonly record struct Wave(short[] Left,short[] Right,int Rate);
    /// <summary>
    /// Null results are cached too, so a missing or unreadable kit is looked up only once.
    /// </summary>
    readonly Dictionary<(int,int,int),Pa700ProgramProfile?> _kits=[]; readonly Dictionary<Component,Wave?> _waves=[];
    readonly record struct Component(bool Ambience,int Id);
    readonly record struct DrumFile(string Wav,string? Receipt,double Gain);
    /// <summary>
    /// -1 makes the first Refresh always rebuild, even when every source is absent and the stamp is
    /// 0.
    /// </summary>
    Dictionary<Component,DrumFile> _files=[];long _indexStamp=-1;
    public bool HasKit(int msb,int lsb,int program){lock(_gate)return Kit(msb,lsb,program)!=null;}
    /// <summary>
    /// The lock is taken per sample rather than around the whole loop, so other callers can get in
    /// between loads.
    /// </summary>
    public void Prepare(int msb,int lsb,int program){Pa700ProgramProfile? kit;lock(_gate)kit=Kit(msb,lsb,program);if(kit==null)return;foreach(int sample in kit.DrumLayers.Select(l=>l.SampleNumber).Distinct()){lock(_gate){Load(sample,false);Load(sample,true);}}}
    /// <summary>
    /// The uint cast rejects negative keys as well as keys above 127; velocity must be 1..127.
    /// </summary>
    public IReadOnlyList<VoiceSource> Voices(int msb,int lsb,int program,int key,int velocity){if((uint)key>127||velocity<1||velocity>127)return Array.Empty<VoiceSource>();Pa700ProgramProfile? kit;lock(_gate)kit=Kit(msb,lsb,program);if(kit==null)return Array.Empty<VoiceSource>();var list=new List<VoiceSource>();foreach(Pa700DrumLayerProfile l in kit.DrumLayers)if(l.Key==key&&velocity>=l.VelocityBottom&&velocity<=l.VelocityTop){
            // Layers with neither dry nor ambience level produce no voice.
            if(l.DryLevel<=0&&l.Ambience<=0)continue;
            Wave? Dry;Wave? Ambience;
            lock(_gate){Dry=l.DryLevel>0?Load(l.SampleNumber,false):null;}
            double Velocity=velocity/127.0;int Pan=Math.Clamp(l.Pan,0,127),Effect=Math.Clamp(l.EffectSend,0,127),Attack=Math.Clamp(l.Attack,0,99);
            // Transpose 2 with 50 cents gives a pitch of 2.5 semitones.
            double Pitch=Math.Clamp(l.Transpose,-24,24)+Math.Clamp(l.TuneCents,-99,99)/100d;
            // The level is the layer level over 32768, times velocity/127: DryLevel 16384 at
            // velocity 127 gives 0.5.
            if(Dry!=null)list.Add(new VoiceSource(Dry.Value.Left,Dry.Value.Rate,Pitch,-1,0,l.DryLevel/32768.0*Velocity,true,false,Dry.Value.Right,false,-1,null,false,1d,1d,Pan,l.ExclusiveGroup,Effect,l.Decay,Attack,l.SingleTrigger,false,false,0));
            // The ambience sample is loaded only when its level is positive.
            if(l.Ambience<=0)continue;lock(_gate)Ambience=Load(l.SampleNumber,true);
            if(Ambience!=null)list.Add(new VoiceSource(Ambience.Value.Left,Ambience.Value.Rate,Pitch,-1,0,l.Ambience/32768.0*Velocity,true,false,Ambience.Value.Right,false,-1,null,false,1d,1d,Pan,l.ExclusiveGroup,Effect,l.Decay,Attack,l.SingleTrigger,false,false,0));
        }return list;}
    /// <summary>
    /// Single throws InvalidOperationException on zero or several matching items, and that is
    /// caught like I/O and format errors, so the kit becomes null.
    /// </summary>
    Pa700ProgramProfile? Kit(int msb,int lsb,int program){if(msb!=120)return null;var key=(msb,lsb,program);if(_kits.TryGetValue(key,out var cached))return cached;Pa700ProgramProfile? result=null;try{var def=FactoryDefinitions.FindPa700Sound(msb,lsb,program);if(def!=null){string path=FactoryDefinitions.PathFor(def,null);FactoryDefinitions.Verify(def,path);var item=KorfDocument.Load(path).Items.Single(i=>i.Kind==def.Kind&&i.Slot==def.Slot);if(Pa700ProgramProfile.TryRead(item.BlockType,item.Decode(),true,out var profile))result=profile;}}catch(Exception ex)when(ex is IOException or InvalidDataException or InvalidOperationException){result=null;}_kits[key]=result;return result;}
    void Refresh(){
            string rom=Path.Combine(AppContext.BaseDirectory,"RomLibrary","Pa700"),drums=Path.Combine(AppContext.BaseDirectory,"DrumLibrary","Pa700");
            string dry=Path.Combine(drums,"dry-index.json"),ambience=Path.Combine(drums,"ambience-index.json");
            string byNumber=Path.Combine(rom,"drums.json"),dir=Path.Combine(rom,"Drums");
            string? supplemental=Environment.GetEnvironmentVariable("KORGSET_DRUM_ROMS");
            // Any change to a source file, folder or the environment variable path changes the XOR
            // stamp and forces a rebuild.
            long stamp=Stamp(dry)^Stamp(ambience)^Stamp(byNumber)^Stamp(dir)^Stamp(supplemental);if(stamp==_indexStamp)return;
            var files=new Dictionary<Component,DrumFile>();ReadIndex(dry,false,files);ReadIndex(ambience,true,files);
            var legacy=new Dictionary<int,string>();ReadJson(byNumber,legacy);AddFolder(dir,legacy);AddFolder(supplemental,legacy);
            // TryAdd lets entries from the JSON indexes win over legacy files, and legacy entries
            // are dry only, with gain 1 and no receipt.
            foreach(var pair in legacy)files.TryAdd(new Component(false,pair.Key),new DrumFile(pair.Value,null,1));
            // Cached waves are dropped because sample numbers may now map to other files.
            _files=files;_waves.Clear();_indexStamp=stamp;
        }
        static long Stamp(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || (!Directory.Exists(path) && !File.Exists(path))) return 0;
            if (File.Exists(path)) return File.GetLastWriteTimeUtc(path).Ticks;
            long result = Directory.GetLastWriteTimeUtc(path).Ticks;
            // At most 4096 WAV files are folded into a directory's stamp.
            foreach (string file in Directory.EnumerateFiles(path, "*.wav", SearchOption.AllDirectories).Take(4096))
                result ^= File.GetLastWriteTimeUtc(file).Ticks;
            return result;
        }
        static void AddFolder(string? dir,Dictionary<int,string> files){
            if(string.IsNullOrWhiteSpace(dir)||!Directory.Exists(dir))return;
            foreach(string file in Directory.EnumerateFiles(dir,"*.wav",SearchOption.AllDirectories))
                if(TryName(Path.GetFileNameWithoutExtension(file),out int id))files.TryAdd(id,file);
        }
        /// <summary>
        /// "42" gives 42, "12-snare" gives 12 from the first part, and "kick_0123" gives 123 from
        /// the last part; numbers outside 0..4095 are rejected.
        /// </summary>
        static bool TryName(string name,out int id){id=-1;if(int.TryParse(name,out id)&&id is >=0 and <=4095)return true;var p=name.Split('_','-',' ');if(p.Length>=2&&int.TryParse(p[0],out id)&&id is >=0 and <=4095)return true;return p.Length>=2&&int.TryParse(p[^1],out id)&&id is >=0 and <=4095;}
        static bool TryInt(JsonElement row,string a,string b,out int value){value=0;return(row.TryGetProperty(a,out var v)||row.TryGetProperty(b,out v))&&v.TryGetInt32(out value);}
        static string? Str(JsonElement row,string a,string b){return(row.TryGetProperty(a,out var v)||row.TryGetProperty(b,out v))&&v.ValueKind==JsonValueKind.String?v.GetString():null;}
/// <summary>
/// 1.0 maps to 32767, and 1.5 would be 49150.5 before the clamp brings it to 32767.
/// </summary>
static short Sample(float value)=>(short)Math.Clamp((int)Math.Round(value*32767f),short.MinValue,short.MaxValue);
    static (long Start, long End) Window(string receipt,int rate,long frames) {
        using var doc=JsonDocument.Parse(File.ReadAllText(receipt));var analysis=doc.RootElement.GetProperty("Analysis");
        long first=analysis.GetProperty("FirstSignal").GetInt64(),last=analysis.GetProperty("LastSignal").GetInt64(),note=analysis.GetProperty("NoteOnFrame").GetInt64();
        // At 48000 Hz with first 1000, note 500 and last 20000, the start is max(0, 500, 760) =
        // 760 and the end is min(frames, 22401): 5 ms of lead-in and 50 ms of tail.
        if(first<0||last<first)return (0,0);return (Math.Max(0,Math.Max(note,first-rate/200)),Math.Min(frames,last+rate/20+1));
    }
}
