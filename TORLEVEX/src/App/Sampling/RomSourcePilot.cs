/*
 * Builds per-ROM playback libraries from a JSON pilot document and answers whether a given program
 * is a recognized pilot template. OpenConfigured finds the document through a pointer file and
 * hands it to the constructor, which validates every field before building one CapturedLibrary per
 * ROM id. Recognizes checks the decoded program's shape and compares a masked SHA-256 of its bytes
 * with the document's template hash; the oscillator's multisample number becomes the ROM id.
 * TryResolve and Describe both start from Recognizes and use the signed byte at 381 as a note
 * offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using TORLEVEX.App.Audio;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Sampling;
namespace TORLEVEX.App.Sampling;

/// <summary>One-shot supplier-PCM pilot for a distinctly recognized source.</summary>
public sealed record RomPilotDocument(int SchemaVersion,
    string TemplateSha256, SourceIdentity Source, string PlanHash, RomPilotSource[] Sources);

public sealed class RomSourcePilotLibrary
{
    private readonly RomPilotDocument _document;
    private readonly Dictionary<int, CapturedLibrary> _sources;
    public RomSourcePilotLibrary(string root, RomPilotDocument document)
    {
        // These checks require schema 1, the fixed model and edition, a 64-character hex template
        // hash, at least one source and unique ROM ids; any failure throws, which OpenConfigured
        // turns into null.
        if (document.SchemaVersion != 1 || document.Source.Model != "Pa700" ||
            document.Source.Edition != "Standard" || document.TemplateSha256.Length != 64 ||
            document.TemplateSha256.Any(c => !Uri.IsHexDigit(c)) || document.Sources.Length == 0 ||
            document.Sources.Select(s => s.RomId).Distinct().Count() != document.Sources.Length)
            throw new InvalidDataException("Invalid ROM source pilot identity.");
        _document = document;
        _sources = new Dictionary<int, CapturedLibrary>();
        foreach (RomPilotSource source in document.Sources)
        {
            int id = source.RomId;
            // Each region must cover one key at its root across velocities 1 to 127, with no gain
            // curve, loop, silence or one-shot preset. A source's regions share one preset address
            // and have distinct roots, so any key matches at most one region.
            if (id < 0 || id >= 819 || source.Regions.Length == 0 ||
                source.Regions.Any(r => r.LowKey != r.Root || r.HighKey != r.Root ||
                    r.LowVelocity != 1 || r.HighVelocity != 127 || r.GainCurve != null ||
                    r.LoopStart != -1 || r.LoopEnd != -1 || r.Silent || r.Preset.OneShot) ||
                source.Regions.Select(r => r.Preset.Address).Distinct().Count() != 1 ||
                source.Regions.Select(r => r.Root).Distinct().Count() != source.Regions.Length)
                throw new InvalidDataException("Unsupported ROM source pilot regions.");
            // All libraries share the same root directory and the document's source identity and
            // plan hash; only the regions differ.
            _sources.Add(id, new CapturedLibrary(root, new SampleLibrary(1,
                document.Source, document.PlanHash, "ROM source pilot", source.Regions, Array.Empty<string>())));
        }
    }

    /// <summary>
    /// The pointer file holds a JSON string naming the document, and the document's folder becomes
    /// the root. A missing pointer, unreadable or malformed files, or failed validation all return
    /// null instead of throwing.
    /// </summary>
    public static RomSourcePilotLibrary? OpenConfigured()
    {
        string pointer = Path.Combine(AppSettings.DataRoot(Environment.SpecialFolder.LocalApplicationData),
            "rom-source-pilot.json");
        try
        {
            if (!File.Exists(pointer)) return null;
            string path = JsonSerializer.Deserialize<string>(File.ReadAllText(pointer))
                ?? throw new InvalidDataException("Missing ROM source pilot path.");
            RomPilotDocument document = JsonSerializer.Deserialize<RomPilotDocument>(File.ReadAllText(path),
                SamplerJson.Options) ?? throw new InvalidDataException("Missing ROM source pilot document.");
            return new RomSourcePilotLibrary(Path.GetDirectoryName(Path.GetFullPath(path))!, document);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or JsonException or ArgumentException) { return null; }
    }
    public static string TemplateHash(byte[] data)
    {
        if (data.Length != 511)
            throw new InvalidDataException("Expected the single-oscillator Pa700 pilot template.");
        // Zeroing happens on a clone, so the caller's array is left unchanged. Programs that
        // differ only at these three positions get the same hash, and 381 is the offset that
        // TryResolve applies.
        byte[] copy = (byte[])data.Clone();
        copy[321] = copy[322] = 0;
        copy[381] = 0;
        return Convert.ToHexString(SHA256.HashData(copy));
    }

    /// <summary>True only for the exact recognized one-osc retained standard envelope.</summary>
    public bool Recognizes(KorfItem program, out int romId)
    {
        romId = -1;
        byte[] data = program.Decode();
        Pa700ProgramProfile profile = default!;
        // The hash is computed only after the length, a single oscillator with HighBank 0, and an
        // offset of 0 or 7 all pass.
        bool template = data.Length == 511 && Pa700ProgramProfile.TryRead(program.BlockType,
            data, drum: false, out profile) &&
            profile.Oscillators.Count == 1 && profile.Oscillators[0].HighBank == 0 &&
            (sbyte)data[381] is 0 or 7;
        if (!template || !TemplateHash(data).Equals(_document.TemplateSha256,
                StringComparison.OrdinalIgnoreCase)) return false;
        // This ROM id may have no installed source; Describe reports that case, and ResolveSource
        // returns no voices for it.
        romId = profile.Oscillators[0].HighMultisample;
        return true;
    }

    public bool TryResolve(KorfItem program, int key, int velocity,
        out System.Collections.Generic.IReadOnlyList<VoiceSource> voices)
    {
        voices = Array.Empty<VoiceSource>();
        if (!Recognizes(program, out int id)) return false;
        // Out-of-range input still returns true with no voices, which keeps a
        // recognized-but-unplayable program distinct from an unrecognized one.
        if (key is < 0 or > 127 || velocity is < 1 or > 127) return true;
        // For example, key 60 with offset 7 looks up pitch 67, so region roots are matched as
        // shifted pitches.
        int pitch = key + (sbyte)program.Decode()[381];
        if (pitch is < 0 or > 127) return true;
        voices = ResolveSource(id, pitch, velocity);
        return true;
    }
    internal System.Collections.Generic.IReadOnlyList<VoiceSource> ResolveSource(int id, int key, int velocity)
    {
        if (!_sources.TryGetValue(id, out CapturedLibrary? source))
            return Array.Empty<VoiceSource>();
        // The constructor requires one shared preset address, so the first region's preset
        // represents the whole source.
        SampleRegion region = _document.Sources.Single(s => s.RomId == id).Regions[0];
        return source.TryResolve(false, region.Preset.Msb, region.Preset.Lsb, region.Preset.Program,
            key, velocity, out VoiceSource? voice) && voice != null ? new[] { voice } : Array.Empty<VoiceSource>();
    }
    public SoundReport? Describe(KorfItem program)
    {
        if (!Recognizes(program, out int id)) return null;
        if (!_sources.ContainsKey(id)) return new SoundReport(SoundOrigin.Silent, $"ROM {id} has no installed source recording.");
        int transpose = (sbyte)program.Decode()[381];
        // For example, roots 60 and 67 with transpose 7 list notes 53 and 60. Notes that would
        // fall outside 0 to 127 are dropped.
        string span = string.Join(", ", _document.Sources.Single(s => s.RomId == id).Regions
            .Select(r => r.Root - transpose).Where(n => n is >= 0 and <= 127).Order());
        return new SoundReport(SoundOrigin.RomSourcePilot,
            $"ROM {id} source pilot · playable MIDI notes {span} · transpose {transpose:+0;-0;0}");
    }
}
