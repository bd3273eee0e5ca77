/*
 * Recognizes two exact Pa700 programs by a SHA-256 of their decoded data and, for MIDI key 60
 * only, turns them into voices: one RAM sample, or a ROM multisample plus that sample. Settings
 * come from a JSON file under the local application data root, and OpenConfigured yields null when
 * that file is absent or invalid. TryResolve checks the program's selected sources against the
 * settings before it builds any voices. The RAM voice is loaded once, on first use, and its zone
 * and PCM file are checked against the stored hashes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TORLEVEX.App.Audio;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.App.Sampling;

public sealed record MixedPilotConfig(int Version,string Model,string SoloSha256,
 string MixedSha256,string RamId,string ZoneSha256,string PcmFileSha256,
 double RamGain,double? RamReleaseMs=null);

/// <summary>Explicit one-note dual-source support. Selectors/effects are not implied.</summary>
public sealed class Pa700MixedSourcePilot
{
    private readonly MixedPilotConfig _config; private readonly string _root;
    private readonly RomSourcePilotLibrary _rom; private VoiceSource? _ram;
    public Pa700MixedSourcePilot(string root,RomSourcePilotLibrary rom,MixedPilotConfig config)
    {
        // A hash must be exactly 64 hex digits; null fails because a null Length never equals 64.
        bool Hash(string? value)=>value?.Length==64 && value.All(Uri.IsHexDigit);
        // Solo and mixed hashes must differ so Recognizes can tell the two programs apart, and
        // RamReleaseMs accepts only null or 7.
        if (config.Version!=1 || config.Model!="Pa700" || !Hash(config.SoloSha256)
         || !Hash(config.MixedSha256) || config.SoloSha256==config.MixedSha256 || !Hash(config.ZoneSha256)
         || !Hash(config.PcmFileSha256) || config.RamId?.Length!=16 || !config.RamId.All(Uri.IsHexDigit)
         || !double.IsFinite(config.RamGain) || config.RamGain<=0 || config.RamGain>1 || config.RamReleaseMs is not
            null and not 7)
            throw new InvalidDataException("Invalid controlled mixed-source pilot configuration.");
        _root=root; _rom=rom; _config=config;
    }
    public static Pa700MixedSourcePilot? OpenConfigured(string root,RomSourcePilotLibrary? rom)
    {
        if (rom is null)return null;
        string path=Path.Combine(AppSettings.DataRoot(Environment.SpecialFolder.LocalApplicationData),"mixed-source-pilot.json");
        if (!File.Exists(path))return null;
        // Validation errors thrown by the constructor are caught here too, so a malformed file
        // yields null just like a missing one.
        try
        {
            MixedPilotConfig config=JsonSerializer.Deserialize<MixedPilotConfig>(File.ReadAllText(path))
             ?? throw new InvalidDataException("Empty mixed-source pilot configuration.");
            return new(root,rom,config);
        }
        catch(Exception ex) when(ex is IOException or InvalidDataException or JsonException or ArgumentException)
        { return null; }
    }
    private bool Recognizes(KorfItem program,out bool mixed)
    {
        // ToHexString produces uppercase hex, so the comparisons with the configured hashes ignore
        // case.
        string actual=Convert.ToHexString(SHA256.HashData(program.Decode()));
        mixed=actual.Equals(_config.MixedSha256,StringComparison.OrdinalIgnoreCase);
        return program.BlockType==268763192U && (mixed || actual.Equals(_config.SoloSha256,StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Returns false only for an unrecognized program; a recognized one always returns true, with
    /// empty voices whenever any later check fails.
    /// </summary>
    public bool TryResolve(KorfItem program,int key,int velocity,out IReadOnlyList<VoiceSource> voices)
    {
        voices=Array.Empty<VoiceSource>(); bool mixed;
        if (!Recognizes(program,out mixed))return false;
        if (key!=60 || velocity is<1 or>127)
            return true;
        if (!Pa700SoundParameters.TryRead(program.BlockType,program.Decode(),out var parameters))return true;
        var selected=parameters.SelectSources(key,velocity);
        // Mixed needs exactly two selected sources and solo needs one; all must be High with no
        // transpose, exactly one must be bank 1 with the configured RamId, and in mixed mode one
        // must be bank 0 multisample 20.
        if (selected.Count!=(mixed?2:1) || selected.Any(s=>!s.High || s.Parameters.TransposeSemitones!=0)
         || selected.SingleOrDefault(s=>s.Bank==1 && s.RamId.Equals(_config.RamId,StringComparison.OrdinalIgnoreCase))
            is not {} ram || (mixed && selected.SingleOrDefault(s=>s.Bank==0 && s.Multisample==20)
            is not {} rom))
            return true;
        // The ROM side must resolve to exactly one voice.
        var romSources=mixed ? _rom.ResolveSource(20,key,velocity) : Array.Empty<VoiceSource>();
        if (mixed && romSources.Count!=1)return true;
        // Loaded once and then reused; any exception from LoadRam passes out of TryResolve.
        _ram??=LoadRam();
        // In the mixed pair the ROM voice comes first.
        voices=mixed ? new[]{romSources[0],_ram} : new[]{_ram};
        return true;
    }
    private VoiceSource LoadRam()
    {
        var library=KmpMultisampleTable.LoadFromKmpFile(Path.Combine(_root,"MULTISMP","RAM.KMP"))
         ?? throw new InvalidDataException("Mixed pilot RAM.KMP is missing.");
        var source=library.FindById(Convert.FromHexString(_config.RamId))
         ?? throw new InvalidDataException("Mixed pilot RAM source ID is missing.");
        // KeyMap[60] is an offset from FirstZone and must stay below ZoneCount; for example,
        // FirstZone 10 with KeyMap[60] 2 reads zone 12.
        if (source.IsStereo || source.KeyMap.Length!=128 || source.KeyMap[60] >= source.ZoneCount)
            throw new InvalidDataException("Unsupported controlled RAM mapping.");
        var zone=library.Zones[source.FirstZone+source.KeyMap[60]];
        // Both the zone bytes and a zone pitch of 59 must match.
        if (!Convert.ToHexString(SHA256.HashData(zone.Raw)).Equals(_config.ZoneSha256,StringComparison.OrdinalIgnoreCase)
         || !Pa700ZonePitch.TryRead(zone.Raw,out int zonePitch) || zonePitch!=59)
            throw new InvalidDataException("Controlled RAM zone changed.");
        var primary=library.FindPrimarySample(zone.SampleIndex)
         ?? throw new InvalidDataException("Controlled RAM PCM is missing.");
        if (!primary.HasPcm)throw new InvalidDataException("Controlled RAM PCM is missing.");
        string path=Path.Combine(_root,"PCM",primary.PcmFileName);
        // The whole PCM file is hashed before it is parsed as a KORF document.
        if (!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))
         .Equals(_config.PcmFileSha256,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Controlled RAM PCM file changed.");
        var document=KorfDocument.Load(path);
        // Single throws unless the slot appears exactly once.
        var item=document.Items.Single(i=>i.Slot==primary.PcmSlot);
        if (KorgPcmDecoder.IsEncrypted(item)) throw new InvalidDataException("Controlled RAM PCM is protected.");
        // Compression coefficients are read from the sample header only when the decoded data is
        // compressed; otherwise they are (0,0).
        var decoded=item.Decode();
        (double c1,double c2)=KorgPcmDecoder.IsCompressed(decoded)
            ? KorgPcmDecoder.Coefficients(primary.Raw) : (0,0);
        Pa5xPcm pcm=KorgPcmDecoder.Decode(decoded,c1,c2,zonePitch);
        if (!SamplePreview.LooksPlayable(pcm) || pcm.Right is not null)
            throw new InvalidDataException("Invalid controlled mono RAM audio.");
        // The pitch argument is 60 - 59 = 1. Loop length is inclusive, so start 100 and end 199
        // give 100, and a non-looping sample gets start -1 and length 0.
        return new VoiceSource(pcm.Left,pcm.Rate,60-zonePitch,pcm.Loops ? pcm.LoopStart : -1,
            pcm.Loops ? pcm.LoopEnd-pcm.LoopStart+1 : 0,_config.RamGain,false,true,null,true,-1,
            _config.RamReleaseMs,true);
    }
    /// <summary>
    /// Returns null for an unrecognized program; otherwise the label names the source mix and says
    /// whether the 7 ms release is set.
    /// </summary>
    public SoundReport? Describe(KorfItem program)
        => Recognizes(program,out bool mixed) ? new(SoundOrigin.Experimental,
            $"Controlled {(mixed ? "ROM20 + RAM32" : "RAM32")} pilot · MIDI60 only · measured balance · " +
            $"{(_config.RamReleaseMs is 7 ? "measured 7 ms RAM release; listening pending" : "PC release")}; effects not verified") : null;
}
