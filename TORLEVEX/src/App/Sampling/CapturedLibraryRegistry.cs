/*
 * Persists a JSON map from upper-cased model names to captured-library roots, and keeps a
 * lock-guarded cache of the loaded CapturedLibrary objects under the same keys. Register,
 * UnregisterOwned and RelocateOwned rewrite that file atomically and drop the cached entry, so the
 * next call to For reloads mapping.json from disk. CapturedLibrary groups regions by preset
 * address and picks a region for each note in round-robin order. On first use it verifies and
 * decodes the take into 16-bit stereo, keeps at most 64 MiB of takes in a first-in-first-out
 * cache, and builds a VoiceSource with loop, crossfade, gain and release offsets.
 */
using System.Buffers;
using System.IO;
using System.Text.Json;
using TORLEVEX.App.Audio;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

public static class CapturedLibraryRegistry
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, CapturedLibrary> Loaded = new(StringComparer.OrdinalIgnoreCase);

    private static string RegistryPath => Path.Combine(AppSettings.DataRoot(Environment.SpecialFolder.LocalApplicationData), "captured-libraries.json");

    private static Dictionary<string, string> Read() => File.Exists(RegistryPath)
        ? JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(RegistryPath)) ?? new() : new();

    public static void Register(string root, SampleLibrary library)
    {
        // Because && binds tighter than ||, this throws when the schema version is not 1, or when
        // the model appears in neither known model list.
        if (library.SchemaVersion != 1 || !ModelPack.Models.Contains(library.Source.Model)
            && !TORLEVEX.Core.Libraries.FactoryLibraryManifest.Models.Contains(library.Source.Model)) throw new InvalidDataException("Unsupported sample library.");
        lock (Gate)
        {
            Dictionary<string,string> registry = Read();
            registry[library.Source.Model.ToUpperInvariant()] = Path.GetFullPath(root);
            Directory.CreateDirectory(Path.GetDirectoryName(RegistryPath)!);
            CaptureSessionStore.AtomicJson(RegistryPath, registry);
            // Dropping the cached entry makes the next call to For read the new root.
            Loaded.Remove(library.Source.Model.ToUpperInvariant());
        }
    }

    public static CapturedLibrary? For(string model)
    {
        if (string.IsNullOrWhiteSpace(model)) return null;
        model = model.ToUpperInvariant();
        // The lock covers the whole try, and only the four listed exception types become null, so
        // any other exception reaches the caller.
        lock (Gate) try
        {
            if (Loaded.TryGetValue(model, out CapturedLibrary? cached)) return cached;
            // On a cache miss the registry file is read again from disk.
            if (!Read().TryGetValue(model, out string? root)) return null;
            SampleLibrary? library = JsonSerializer.Deserialize<SampleLibrary>(File.ReadAllText(Path.Combine(root,"mapping.json")), SamplerJson.Options);
            // A rejected library is not cached, so every later call retries the load.
            if (library == null || library.SchemaVersion != 1 || !library.Source.Model.Equals(model, StringComparison.OrdinalIgnoreCase)) return null;
            CapturedLibrary loaded = new(root, library);
            Loaded[model] = loaded;
            return loaded;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void UnregisterOwned(string model, string root)
    {
        lock (Gate)
        {
            model = model.ToUpperInvariant(); var registry = Read();
            // The entry is removed only while it still points at this root, so a later
            // registration from another root survives.
            if (registry.TryGetValue(model, out string? path) && Path.GetFullPath(path).Equals(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
            { registry.Remove(model); CaptureSessionStore.AtomicJson(RegistryPath, registry); Loaded.Remove(model); }
        }
    }

    public static void RelocateOwned(string model, string previousRoot, string newRoot)
    {
        lock (Gate)
        {
            model = model.ToUpperInvariant(); var registry = Read();
            // The same ownership check applies here: the entry moves only if it still points at
            // previousRoot.
            if (registry.TryGetValue(model, out string? path) && Path.GetFullPath(path).Equals(Path.GetFullPath(previousRoot), StringComparison.OrdinalIgnoreCase))
            { registry[model] = Path.GetFullPath(newRoot); CaptureSessionStore.AtomicJson(RegistryPath, registry); Loaded.Remove(model); }
        }
    }
}

/// <summary>Captured sample library with a small bounded cache of decoded stereo takes</summary>
public sealed class CapturedLibrary
{
    private readonly string _root, _planHash;
    public SourceIdentity Source { get; }
    /// <summary>
    /// Maps a take id to its decoded left and right samples, and is bounded by _bytes and the 64
    /// MiB limit below.
    /// </summary>
    private readonly Dictionary<string,(short[] Left,short[] Right)> _cache = new();
    /// <summary>
    /// Holds take ids in insertion order, and eviction removes the oldest first.
    /// </summary>
    private readonly Queue<string> _order = new();
    /// <summary>
    /// Counts four bytes per cached frame, two channels of 16-bit samples.
    /// </summary>
    private long _bytes;
    private readonly Dictionary<string,SampleRegion[]> _presets;
    /// <summary>
    /// Maps a preset, root and low velocity to the next round-robin offset.
    /// </summary>
    private readonly Dictionary<string,int> _roundRobin = new();
    private readonly object _gate = new();

    public CapturedLibrary(string root, SampleLibrary library)
    {
        _root = root; _planHash = library.PlanHash; Source = library.Source;
        foreach (SampleRegion region in library.Regions)
            if (region.GainCurve != null) VelocityGain.Validate(region.GainCurve);
        // Lookups build the key as "msb/lsb/program", so only addresses stored in that form are
        // ever found.
        _presets = library.Regions.GroupBy(r => r.Preset.Address).ToDictionary(g => g.Key, g => g.ToArray());
    }

    public int PresetCount => _presets.Count;
    public bool Contains(int msb, int lsb, int program) => _presets.ContainsKey($"{msb}/{lsb}/{program}");

    public bool TryResolve(bool drum, int msb, int lsb, int program, int key, int velocity, out VoiceSource? voice)
    {
        // An unknown preset returns false, while a known preset with no matching region returns
        // true with a null voice.
        voice = null; if (!_presets.TryGetValue($"{msb}/{lsb}/{program}", out SampleRegion[]? regions)) return false;
        var matches = regions.Where(r => key >= r.LowKey && key <= r.HighKey && velocity >= r.LowVelocity &&
            velocity <= r.HighVelocity && (!drum || (r.Preset.OneShot && r.Root == key))).OrderBy(r => r.Repetition).ToArray();
        if (matches.Length == 0) return true;
        lock (_gate)
        {
            // All matches share one counter, keyed by the first match's root and low velocity;
            // with three matches, offsets 0, 1 and 2 pick them in turn and then wrap to 0.
            string roundRobinKey = $"{msb}/{lsb}/{program}/{matches[0].Root}/{matches[0].LowVelocity}";
            _roundRobin.TryGetValue(roundRobinKey, out int offset);
            // The modulo guards against a stored offset left by a match set of another size.
            var region = matches[offset % matches.Length]; _roundRobin[roundRobinKey] = (offset + 1) % matches.Length;
            // A silent region still advances the counter and yields no voice.
            if (region.Silent) return true;
            if (!_cache.TryGetValue(region.TakeId, out var pcm))
            {
                string file = CaptureSessionStore.ResolveFile(_root, region.File);
                var inspected = PcmWave.Inspect(file);
                // This checks the format, checks that the file covers EndFrame, requires a
                // positive range of at most 24,000,000 frames, and checks the file checksum.
                if (inspected.Item1 != region.Format || inspected.Item2 < region.EndFrame || region.StartFrame < 0 || region.EndFrame <= region.StartFrame ||
                    region.EndFrame - region.StartFrame > 24_000_000L || CaptureSessionStore.Checksum(file) != region.Sha256) throw new InvalidDataException("Captured sample is invalid or changed. Review and republish the library.");
                int n = checked((int)(region.EndFrame - region.StartFrame));
                pcm = (new short[n], new short[n]); long position = 0; int write = 0;
                foreach (float[] block in PcmWave.ReadBlocks(file))
                {
                    // Blocks are interleaved stereo, and position counts frames across blocks.
                    for (int i = 0; i < block.Length / 2; i++)
                    {
                        if (position >= region.StartFrame && position < region.EndFrame)
                        {
                            // Samples are scaled by 32768, rounded and clamped, so 1.0 becomes
                            // 32767 and -1.0 becomes -32768.
                            pcm.Left[write] = (short)Math.Clamp((int)Math.Round(block[i * 2] * 32768f), short.MinValue, short.MaxValue);
                            pcm.Right[write++] = (short)Math.Clamp((int)Math.Round(block[i * 2 + 1] * 32768f), short.MinValue, short.MaxValue);
                        }
                        position++;
                    }
                    if (position >= region.EndFrame) break;
                }
                // For example, 48,000 frames take 192,000 bytes.
                long bytes = n * 4L;
                if (region.LoopStart >= region.StartFrame && region.LoopEnd <= region.EndFrame && region.LoopEnd > region.LoopStart + 16)
                    checked { StereoLoop.BlendEnd(pcm.Left, pcm.Right, (int)(region.LoopStart - region.StartFrame), (int)(region.LoopEnd - region.StartFrame), region.Format.SampleRate); }
                // The oldest takes are evicted until the new one fits under 64 MiB; a take larger
                // than that clears the cache and is not stored.
                while (_order.Count > 0 && _bytes + bytes > 64L * 1024 * 1024) { string oldest = _order.Dequeue(); _bytes -= _cache[oldest].Left.Length * 4L; _cache.Remove(oldest); }
                if (bytes <= 64L * 1024 * 1024) { _cache[region.TakeId] = pcm; _order.Enqueue(region.TakeId); _bytes += bytes; }
            }
            // The loop start is relative to the take start, with -1 when there is no valid loop;
            // the condition matches the blend above.
            int loop = region.LoopStart >= region.StartFrame && region.LoopEnd <= region.EndFrame && region.LoopEnd > region.LoopStart + 16 ? checked((int)(region.LoopStart - region.StartFrame)) : -1;
            int fade = loop < 0 ? 0 : StereoLoop.FadeFrames(loop, checked((int)(region.LoopEnd - region.StartFrame)), region.Format.SampleRate);
            // The pitch argument is key minus root, or zero for one-shots, and the loop length
            // excludes the fade; gain is converted from dB as 10^(dB/20), so -6 dB gives about
            // 0.501, and is then multiplied by the velocity gain.
            voice = new VoiceSource(pcm.Left, region.Format.SampleRate, region.Preset.OneShot ? 0 : key - region.Root, loop,
                loop >= 0 ? checked((int)(region.LoopEnd - region.LoopStart)) - fade : 0, Math.Pow(10, CapturedPlaybackLevels.GainDb(_root, _planHash, region.Preset.Id) / 20.0) * VelocityGain.At(region.GainCurve, velocity), region.Preset.OneShot, true, pcm.Right,
                CapturedDynamics: true, CapturedReleaseStart: region.ReleaseFrame >= region.StartFrame && region.ReleaseFrame < region.EndFrame ? checked((int)(region.ReleaseFrame - region.StartFrame)) : -1);
            // Moving the loop start past the fade keeps the loop ending at LoopEnd; with loop
            // 1000, LoopEnd 5000 and fade 200, the start becomes 1200 with length 3800.
            if (loop >= 0) voice = voice with { LoopStart = loop + fade };
            return true;
        }
    }
}
