/*
 * Turns PA700 source selections into playable float waves, either from a RAM sample preview (bank
 * 1) or from the nearest recorded ROM root (bank 0), and caches the results. Resolve holds a lock,
 * so the cache, its insertion queue, the byte total and the RAM identity map change only under
 * _gate. Eviction is first-in first-out against a byte budget fixed at construction.
 */
using TORLEVEX.App.Audio;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.FactoryRom;
using TORLEVEX.Core.Playback;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

/// <summary>Resolves PA700 source references to user RAM samples or the nearest recorded ROM root.</summary>
public sealed class RecordedPa700WaveSource : IPa700WaveSource
{
    RecordedRomCatalog? _catalog;
    SamplePreview? _ram;
    readonly long _cacheLimit;
    /// <summary>
    /// Holds insertion order only; cache hits do not move a key, so eviction removes the
    /// oldest-added entry, not the least recently used.
    /// </summary>
    readonly Dictionary<string, OscillatorWave?> _cache = new();
    readonly Queue<string> _order = new();
    /// <summary>
    /// Array keys compare by reference, so each distinct pair of PCM arrays gets its own number for
    /// the cache key, assigned in first-seen order.
    /// </summary>
    readonly Dictionary<(short[] Mono, short[]? Right), int> _ramIdentities = new();
    long _bytes;
    readonly object _gate = new();

    public RecordedPa700WaveSource(RecordedRomCatalog catalog, SamplePreview? ram = null)
    {
        _catalog = catalog;
        _ram = ram;
        // The budget is 256 MiB, or 64 MiB when a RAM preview is also held.
        _cacheLimit = ram == null ? 256L*1024*1024 : 64L*1024*1024;
    }

    public long CachedBytes => Interlocked.Read(ref _bytes);

    public OscillatorWave? Resolve(Pa700SelectedSource source, int sourceKey)
    {
        lock (_gate) return ResolveCore(source, sourceKey);
    }

    OscillatorWave? ResolveCore(Pa700SelectedSource source, int sourceKey)
    {
        // Keys outside the MIDI range 0 to 127 resolve to nothing.
        if (sourceKey is < 0 or > 127) return null;
        if (source.Bank == 1)
        {
            var sample = _ram?.ExactMultisample(source.RamId, sourceKey);
            if (sample == null) return null;
            if (!_ramIdentities.TryGetValue((sample.Pcm, sample.Right), out int id))
                _ramIdentities.Add((sample.Pcm, sample.Right), id = _ramIdentities.Count);
            string ramKey = $"RAM/{source.RamId}/{id}/{sample.RootKey}/{sample.Rate}/{sample.LoopStart}/{sample.LoopLength}";
            if (_cache.TryGetValue(ramKey, out var cachedRam)) return cachedRam;
            // Scales 16-bit PCM to -1..1 by dividing by 32768; a mono sample reuses the left array
            // as its right channel.
            var left = sample.Pcm.Select(v => v/32768f).ToArray();
            var right = sample.Right?.Select(v => v/32768f).ToArray() ?? left;
            return Add(ramKey, new OscillatorWave(left, right, sample.Rate, sample.RootKey, sample.LoopStart, sample.LoopLength, 32768));
        }
        // Only bank 0 reaches the ROM catalog; multisample 819 resolves to nothing.
        if (source.Bank != 0 || source.Multisample == 819)
            return null;
        var entry = _catalog!.Find(source.Multisample);
        if (entry == null || entry.Takes.Length == 0) return null;
        // Candidate roots include unresolved notes, so a key closest to one of them returns null
        // below rather than falling back to a farther recorded take.
        int[] roots = entry.Takes.Select(t => t.Note).Concat(entry.UnresolvedNotes).Distinct().Order().ToArray();
        // Incomplete entries play only between their lowest and highest root.
        if (!entry.Complete && (sourceKey < roots[0] || sourceKey > roots[^1])) return null;
        // The nearest root wins and ties go to the lower note, e.g. roots 60 and 64 with key 62
        // pick 60.
        int root = roots.OrderBy(n => Math.Abs(n - sourceKey)).ThenBy(n => n).First();
        var take = entry.Takes.SingleOrDefault(t => t.Note == root);
        if (take == null) return null;
        // The take hash in the key keeps a re-recorded root from hitting a stale wave.
        string key = $"ROM/{entry.RomId}/{root}/{take.Sha256}";
        return _cache.TryGetValue(key, out var existing) ? existing! : Add(key, ReadRoot(entry, take)!);
    }

    /// <summary>The held segment of a recorded root, trimmed around its signal and without a loop.</summary>
    internal static OscillatorWave? ReadRoot(RecordedRomSource entry, RecordedRomTake take, Action<long>? reserve = null)
    {
        var receipt = RecordedRomCatalog.Verify(entry, take);
        var a = receipt.Analysis;
        // Keeps 5 ms before the first signal and 50 ms after the last, capped by note-off and file
        // length; at 48000 Hz that is FirstSignal - 240 up to LastSignal + 2401.
        long start = Math.Max(0, a.FirstSignal - receipt.Format.SampleRate / 200);
        long end = Math.Min(a.NoteOffFrame, Math.Min(a.Frames, a.LastSignal + receipt.Format.SampleRate / 20 + 1));
        if (end <= start || end - start > 24_000_000) throw new InvalidDataException("Unusable raw ROM held segment.");
        // Lets the caller account for the memory before allocation, at 8 bytes per frame for two
        // float channels.
        reserve?.Invoke(checked((end - start)*8));
        var left = new float[checked((int)(end - start))];
        var right = new float[left.Length];
        long frame = 0; int used = 0;
        foreach (var block in PcmWave.ReadBlocks(CaptureSessionStore.ResolveFile(take.Archive, receipt.File)))
        {
            for (int i = 0; i < block.Length; i += 2)
            {
                // Frames are counted across blocks, and only those in [start, end) are copied.
                if (frame >= start && frame < end) { left[used] = block[i]; right[used++] = block[i+1]; }
                frame++;
            }
            if (frame >= end) break;
        }
        if (used != left.Length) throw new InvalidDataException("Truncated source PCM.");
        return new OscillatorWave(left, right, receipt.Format.SampleRate, take.Note, -1, 0, 32767);
    }

    OscillatorWave Add(string key, OscillatorWave wave)
    {
        // The cost is 8 bytes per frame, the same estimate ReadRoot passes to reserve.
        long cost = (long)wave.Left.Length*8;
        // Evicts the oldest entries until the new wave fits; a wave larger than the whole budget
        // empties the cache and is returned without being stored.
        while (_order.Count > 0 && _bytes + cost > _cacheLimit)
        {
            var old = _order.Dequeue(); _bytes -= (long)_cache[old]!.Left.Length*8; _cache.Remove(old);
        }
        if (cost <= _cacheLimit) { _cache.Add(key, wave); _order.Enqueue(key); _bytes += cost; }
        return wave;
    }
}
