using System.Text.Json; using TORLEVEX.Core.FactoryRom; using TORLEVEX.Core.Sampling;
namespace TORLEVEX.App.Sampling;
public sealed partial class FactoryDrumPlayback {
    /// <summary>
    /// The wave of one drum source, cut to its receipt's window and scaled by its session gain.
    /// Missing or unreadable files are cached as null, like unreadable kits.
    /// </summary>
    Wave? Load(int sampleNumber,bool ambience){
        Refresh();var key=new Component(ambience,sampleNumber);
        if(_waves.TryGetValue(key,out var cached))return cached;
        Wave? result=null;
        try{if(_files.TryGetValue(key,out var file))result=Read(file);}
        catch(Exception ex)when(ex is IOException or InvalidDataException or JsonException or KeyNotFoundException or UnauthorizedAccessException){result=null;}
        _waves[key]=result;return result;
    }
    static Wave? Read(DrumFile file){
        if(file.Receipt==null){
            // By-number files carry no receipt: the whole file plays at gain 1.
            if(!WavFile.TryRead(file.Wav,out var l,out var r,out int sampleRate))return null;
            return new Wave(l,r,sampleRate);
        }
        var (format,frames)=PcmWave.Inspect(file.Wav);var (start,end)=Window(file.Receipt,format.SampleRate,frames);
        if(end<=start)return null;
        var left=new short[checked((int)(end-start))];var right=new short[left.Length];long frame=0;int at=0;
        foreach(float[] block in PcmWave.ReadBlocks(file.Wav)){
            for(int j=0;j+1<block.Length&&frame<end;j+=2,frame++)if(frame>=start){left[at]=Sample((float)(block[j]*file.Gain));right[at++]=Sample((float)(block[j+1]*file.Gain));}
            if(frame>=end)break;
        }
        return at==left.Length?new Wave(left,right,format.SampleRate):throw new InvalidDataException("Truncated drum WAV.");
    }
    /// <summary>
    /// Reads dry-index.json or ambience-index.json in either spelling. Relative paths are taken
    /// from the index's folder, and the session gain in dB becomes a linear factor.
    /// </summary>
    static void ReadIndex(string path,bool ambience,Dictionary<Component,DrumFile> files){
        if(!File.Exists(path))return;string folder=Path.GetDirectoryName(path)!;
        try{
            using var doc=JsonDocument.Parse(File.ReadAllText(path));var root=doc.RootElement;
            if(!(root.TryGetProperty("Sources",out var sources)||root.TryGetProperty("sources",out sources))||sources.ValueKind!=JsonValueKind.Array)return;
            foreach(var row in sources.EnumerateArray()){
                if(!TryInt(row,"Id","id",out int id)||Str(row,"Wav","wav") is not { } wav)continue;
                if((row.TryGetProperty("HasDetectedSignal",out var signal)||row.TryGetProperty("hasDetectedSignal",out signal))&&signal.ValueKind==JsonValueKind.False)continue;
                double db=(row.TryGetProperty("SessionGainDb",out var g)||row.TryGetProperty("sessionGainDb",out g))&&g.TryGetDouble(out double v)&&double.IsFinite(v)?v:0;
                string? receipt=Str(row,"Receipt","receipt");
                files.TryAdd(new Component(ambience,id),new DrumFile(Path.Combine(folder,wav),receipt==null?null:Path.Combine(folder,receipt),Math.Pow(10,db/20)));
            }
        }catch(Exception ex)when(ex is IOException or JsonException or UnauthorizedAccessException){}
    }
    /// <summary>Reads drums.json, an object of source number to WAV path.</summary>
    static void ReadJson(string path,Dictionary<int,string> files){
        if(!File.Exists(path))return;string folder=Path.GetDirectoryName(path)!;
        try{
            using var doc=JsonDocument.Parse(File.ReadAllText(path));
            if(doc.RootElement.ValueKind!=JsonValueKind.Object)return;
            foreach(var pair in doc.RootElement.EnumerateObject())
                if(int.TryParse(pair.Name,out int id)&&id is >=0 and <=4095&&pair.Value.ValueKind==JsonValueKind.String)files.TryAdd(id,Path.Combine(folder,pair.Value.GetString()!));
        }catch(Exception ex)when(ex is IOException or JsonException or UnauthorizedAccessException){}
    }
}
