/*
 * Serves exact per-key multisamples for a RAM.KMP whose SHA-256 matches a JSON manifest in the
 * recovery folder. Open hashes the target archive, loads the manifest named by that hash, and
 * rejects it unless the version, counts, ids and key fields all pass validation. Resolve then
 * looks up the expected key and opens the donor root's RAM.KMP only when that file's hash matches.
 * It returns the sample only when its Signature equals the manifest's. Donors and per-PCM hashes
 * are cached across calls, failures are remembered per id and key, and Dispose releases the
 * donors.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TORLEVEX.Core.Explorer;
using TORLEVEX.Core.Format;
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.App.Audio;

/// <summary>Read-only recovery catalogue for corrupted RAM.KMP archives.
/// It never alters the user's AppData MULTISMP set; the physical archive is
/// opened only when its exact SHA-256 has a generated identity proof.</summary>
sealed class VerifiedRamRecovery : IDisposable
{
    /// <summary>
    /// A manifest key names the donor root that holds a note's sample, the hash of that donor's
    /// RAM.KMP, and the expected Signature string.
    /// </summary>
    internal sealed record Key(int Note, string Root, string KmpSha256, string Signature);
    internal sealed record Source(string Id, Key[] Keys);
    internal sealed record Manifest(int Version, string TargetKmpSha256, Source[] Sources);

    readonly Dictionary<string, Source> _sources;
    /// <summary>
    /// Donor previews keyed by root, case-insensitively; a null entry caches a root whose RAM.KMP
    /// was absent or hashed differently.
    /// </summary>
    readonly Dictionary<string, SamplePreview?> _donors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// PCM hashes are cached by array identity, so the same array is hashed only once, while a
    /// different array holding equal samples is hashed separately.
    /// </summary>
    readonly Dictionary<short[], string> _hashes = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Id/key pairs that already failed, so Resolve does not retry them.
    /// </summary>
    readonly HashSet<string> _failed = [];
    VerifiedRamRecovery(Manifest manifest)
        => _sources = manifest.Sources.ToDictionary(
            static s => s.Id, StringComparer.OrdinalIgnoreCase);

    public static VerifiedRamRecovery? Open(string targetRoot,
        string? manifestFolder = null)
    {
        var folder = manifestFolder ??
            Path.Combine(AppContext.BaseDirectory, "RamRecovery");
        var target = Path.Combine(targetRoot, "MULTISMP", "RAM.KMP");
        if (!Directory.Exists(folder) || !File.Exists(target)) return null;
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target)));
        var manifestPath = Path.Combine(folder, sha + ".json");
        if (!File.Exists(manifestPath)) return null;
        try
        {
            var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath));
            // Rejects the manifest if its version is not 1, its recorded target hash differs from
            // the archive just hashed, or it lists more than 4,096 sources.
            if (manifest == null || manifest.Version != 1 ||
                manifest.Sources == null || manifest.TargetKmpSha256 != sha ||
                manifest.Sources.Length > 4_096)
                return null;
            foreach (var source in manifest.Sources)
            {
                // Each id must be 16 hex digits. Each source needs at most 128 non-null keys with
                // distinct notes from 0 to 127, a fully qualified root, a 64-character hash and a
                // non-empty signature.
                if (source == null || source.Id?.Length != 16 ||
                    !source.Id.All(Uri.IsHexDigit) || source.Keys == null ||
                    source.Keys.Length > 128 || source.Keys.Any(k => k == null) ||
                    source.Keys.Select(k => k.Note).Distinct().Count() !=
                        source.Keys.Length ||
                    source.Keys.Any(k => k == null || k.Note is < 0 or > 127 ||
                        !Path.IsPathFullyQualified(k.Root) ||
                        k.KmpSha256?.Length != 64 ||
                        string.IsNullOrEmpty(k.Signature)))
                    return null;
            }
            return new(manifest);
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentException)
        { return null; }
    }

    public bool Contains(string id) => _sources.ContainsKey(id);

    public SamplePreview.KeySampleInfo? Resolve(string id, int key)
    {
        if (!_sources.TryGetValue(id, out var source) ||
            source.Keys.FirstOrDefault(k => k.Note == key) is not { } expected)
            return null;
        var failure = id + "/" + key;
        if (_failed.Contains(failure)) return null;
        try
        {
            if (!_donors.TryGetValue(expected.Root, out var donor))
            {
                var donorKmp = Path.Combine(expected.Root, "MULTISMP", "RAM.KMP");
                donor = File.Exists(donorKmp) &&
                    Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(donorKmp))) ==
                        expected.KmpSha256
                    ? new SamplePreview(expected.Root, keepRawMultisample: true)
                    : null;
                _donors.Add(expected.Root, donor);
            }
            var sample = donor?.ExactMultisample(id, key);
            if (sample != null && Signature(sample, _hashes) == expected.Signature)
                return sample;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidDataException or ArgumentException) { }
        // Reached on a missing or mismatched donor, a signature mismatch, or a caught exception;
        // the id/key pair is then never retried.
        _failed.Add(failure);
        return null;
    }

    internal static string Signature(SamplePreview.KeySampleInfo sample,
        Dictionary<short[], string>? hashes = null)
    {
        string Hash(short[] pcm)
        {
            if (hashes?.TryGetValue(pcm, out var hash) == true) return hash;
            var value = Convert.ToHexString(SHA256.HashData(
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(pcm.AsSpan())));
            if (hashes != null) hashes[pcm] = value;
            return value;
        }
        return $"{sample.RootKey}/{sample.Rate}/{sample.LoopStart}/{sample.LoopLength}/" +
            $"{Hash(sample.Pcm)}/{(sample.Right == null ? "MONO" : Hash(sample.Right))}";
    }

    public void Dispose()
    {
        foreach (var donor in _donors.Values) donor?.Dispose();
        _donors.Clear();
        _hashes.Clear();
    }
}
