/*
 * Writes a JSON audit of the installed factory ROM library and the factory style definitions.
 * Program entries summarise each oscillator's ranges, modes and selected raw bytes. Style entries
 * come from decoding each style, checking its hash, and rendering every element/playlist to find
 * sounding tracks whose programs have no factory sound definition. Bank documents come through
 * Document, which verifies a file's checksum before its first parse and caches it for the rest of
 * the run. Missing programs are gathered across styles along with the names of the styles that
 * request them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

public static class FactoryQualityAudit
{
    public static void Write(string output)
    {
        // An existing report is never overwritten, so the caller must pass a new path.
        if (File.Exists(output)) throw new IOException("Preserve prior audit; choose a new report file.");
        var library = FactoryRomLibrary.OpenInstalled() ?? throw new InvalidDataException("Factory ROM library unavailable.");
        // Keyed by file name ignoring case, so definitions naming the same file in different case
        // share one loaded document.
        var banks = new Dictionary<string, KorfDocument>(StringComparer.OrdinalIgnoreCase);
        // Raw bytes are reported as hex: oscillator bytes 37–39 as Pitch, and 13–14 plus 28–29
        // joined by '/' as Alternate. FilterEnvelope is true when any of the five levels is
        // non-zero, and Damper is true for mode 2 or 3.
        var programs = library.Sounds.Select(sound => new
        {
            sound.Definition.Name, sound.Definition.Msb, sound.Definition.Lsb, sound.Definition.Program,
            sound.Definition.DecodedSha256,
            Oscillators = sound.Binding.Parameters.Oscillators.Select(o => new
            {
                o.Number, HighMultisample = o.Basic.HighMultisample, LowMultisample = o.Basic.LowMultisample,
                VelocityBottom = o.Basic.VelocityBottom, VelocityTop = o.Basic.VelocityTop,
                ScaledVelocityBottom = o.ScaledVelocityBottom, ScaledVelocityTop = o.ScaledVelocityTop,
                DamperMode = o.DamperMode, NoNoteOffFrom = o.NoNoteOffFrom,
                Pitch = Convert.ToHexString(sound.Binding.Parameters.OscillatorBytes(o.Number).Span.Slice(37, 3)),
                Alternate = Convert.ToHexString(sound.Binding.Parameters.OscillatorBytes(o.Number).Span[13..15]) + "/" +
                            Convert.ToHexString(sound.Binding.Parameters.OscillatorBytes(o.Number).Span[28..30]),
                FilterEnvelope = o.FilterEnvelope.Start != 0 || o.FilterEnvelope.AttackLevel != 0 ||
                                 o.FilterEnvelope.Break != 0 || o.FilterEnvelope.Sustain != 0 || o.FilterEnvelope.ReleaseLevel != 0,
                NativeFilterVerified = false,
                Damper = o.DamperMode is 2 or 3
            }).ToArray(),
            sound.MissingRomIds,
            Takes = sound.Sources.Sum(s => s.Takes.Length), UnresolvedNotes = sound.Sources.Sum(s => s.UnresolvedNotes.Length)
        }).ToArray();
        var styles = new List<object>();
        var inserts = new Dictionary<(int Msb, int Lsb, int Program), HashSet<string>>();
        foreach (var definition in FactoryDefinitions.Pa700.Where(d => d.Category == "Style"))
        {
            var document = Document(definition, banks);
            // Single throws unless exactly one item matches the definition's kind and slot. The
            // hash is compared as uppercase hex by ordinal equality, so DecodedSha256 must be
            // stored in that form.
            var bytes = document!.Items.Single(i => i.Kind == definition.Kind && i.Slot == definition.Slot).Decode();
            if (Convert.ToHexString(SHA256.HashData(bytes)) != definition.DecodedSha256)
                throw new InvalidDataException("Style recipe changed.");
            var sequence = StyleSequence.Parse(bytes);
            var missing = new HashSet<(int Msb, int Lsb, int Program)>();
            // Every element and playlist pair is rendered, and a track counts only if it has at
            // least one note there.
            for (var element = 0; element < sequence.Elements.Count; element++)
            for (var playlist = 0; playlist < sequence.Elements[element].Playlists.Count; playlist++)
            {
                var rendered = sequence.Render(element, playlist);
                foreach (var track in rendered.Notes.Select(n => n.Track).Distinct())
                {
                    var selected = rendered.Sounds[track];
                    // Tracks at zero or negative volume, and programs found among the factory
                    // sounds, are skipped.
                    if (selected.Volume <= 0 || FactoryDefinitions.FindPa700Sound(selected.Msb, selected.Lsb, selected.Program) is not null) continue;
                    var key = (selected.Msb, selected.Lsb, selected.Program);
                    missing.Add(key);
                    // One name set per program key across all styles, so a program requested by
                    // several styles is counted once in DistinctMissingInsertPrograms.
                    if (!inserts.TryGetValue(key, out var names)) inserts[key] = names = new HashSet<string>();
                    names.Add(definition.Name);
                }
            }
            // The mix record is kind 7 in the same slot; without it the mix is empty and
            // AllEightTrackMixesParsed is false.
            var mixRecord = document.Items.FirstOrDefault(i => i.Kind == 7 && i.Slot == definition.Slot);
            var mix = mixRecord is null ? Array.Empty<Pa700StyleTrackMix>() :
                Pa700StyleTrackMix.Read(mixRecord.Decode());
            // NonNeutralTrackMix lists the tracks with any non-zero low, mid or high gain.
            styles.Add(new
            {
                definition.Name, definition.DecodedSha256,
                MissingInserts = missing.Select(m => new { m.Msb, m.Lsb, m.Program }).ToArray(),
                AllEightTrackMixesParsed = mix.Count == 8,
                NonNeutralTrackMix = mix.Where(m => m.LowGainDb != 0 || m.MidGainDb != 0 || m.HighGainDb != 0).Select(m => m.Track).ToArray(),
                NativeReverbApproximated = false, NativeEffectChainVerified = false
            });
        }
        // Creates the parent folder of the resolved report path, so a relative file name also
        // works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        // Style names for each missing program are sorted before writing.
        File.WriteAllText(output, JsonSerializer.Serialize(new
        {
            Version = 1, Profile = "Pa700 Standard", LegalAuditAllowed = false, Note = "Read-only supplied factory recipes and installed recorded-ROM snapshot; no devices or capture mutations.",
            Programs = programs.Length, Styles = styles.Count,
            DistinctMissingInsertPrograms = inserts.Count,
            MissingInsertRequests = inserts.Select(p => new { p.Key.Msb, p.Key.Lsb, p.Key.Program, Styles = p.Value.Order().ToArray() }).ToArray(),
            ProgramAudit = programs, StyleAudit = styles,
            KnownLimitations = new[] {
                "Native dynamic filter law is not recovered.",
                "Full DNC trigger/controller encodings and saved legato policy are not recovered.",
                "Native effect DSP algorithms and Style return/insert graph are not recovered.",
                "Channel EQ frequency/Q, trim and bypass identities are not recovered.",
                "Source recordings are not original PCM/loop metadata. Any loop proposals remain uninstalled."
            }
        }, new JsonSerializerOptions { WriteIndented = true }));
    }
    private static KorfDocument Document(FactoryDefinition definition, Dictionary<string, KorfDocument> banks)
    {
        // Cached documents are returned without checking again, so only the first load of each
        // file is verified.
        if (banks.TryGetValue(definition.File, out var document)) return document;
        var path = FactoryDefinitions.PathFor(definition);
        // A mismatch aborts the whole audit before any report is written.
        if (CaptureSessionStore.Checksum(path) != definition.FileSha256) throw new InvalidDataException("Factory bank identity changed.");
        return banks[definition.File] = KorfDocument.Load(path);
    }
}
