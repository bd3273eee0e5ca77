/*
 * Builds capture profiles keyed by preset id. For each preset it finds the single matching factory
 * Sound definition, verifies both the bank file hash and the decoded block hash, and parses the
 * block. Plans for any other model or edition give an empty dictionary.
 */
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Sampling;
using System.IO;
using System.Security.Cryptography;

namespace TORLEVEX.App.Sampling;

public static class FactoryCaptureProfiles
{
    public static Dictionary<string, CaptureProfile> Load(CapturePlan request, string? libraryRoot = null)
    {
        var result = new Dictionary<string, CaptureProfile>();
        if (request.Source.Model != "Pa700" || request.Source.Edition != "Standard") return result;
        var cache = new Dictionary<string, KorfDocument>();
        foreach (var preset in request.Presets)
        {
            var matched = FactoryDefinitions.Pa700.Where(m => m.Category == "Sound"
                && m.Msb == preset.Msb && m.Lsb == preset.Lsb && m.Program == preset.Program).ToArray();
            // Presets with no match or an ambiguous match are skipped, as are definitions whose
            // file is absent.
            if (matched.Length != 1) continue;
            var definition = matched[0];
            string path = FactoryDefinitions.PathFor(definition, libraryRoot);
            if (!File.Exists(path)) continue;
            // Each bank file is checksummed and loaded once, then reused for later presets that
            // share it.
            if (!cache.TryGetValue(path, out var document))
            {
                if (!TORLEVEX.Core.Sampling.CaptureSessionStore.Checksum(path).Equals(definition.FileSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Factory bank differs from the indexed export.");
                cache[path] = document = KorfDocument.Load(path);
            }
            var item = document.Items.Single(i => i.Kind == definition.Kind && i.Slot == definition.Slot);
            var bytes = item.Decode();
            // This second hash covers only the decoded block for this slot.
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(definition.DecodedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Factory definition checksum differs.");
            // A block that fails to parse leaves its preset without an entry; otherwise the label
            // records the file, slot and hash.
            if (Pa700ProgramProfile.TryRead(item.BlockType, bytes, preset.OneShot, out var profile))
                result[preset.Id] = new CaptureProfile(profile, $"Pa700 exported program {definition.File}, slot {definition.Slot}, SHA256 {definition.DecodedSha256}; catalog-address association, triggers/ROM roots unverified");
        }
        return result;
    }
}
