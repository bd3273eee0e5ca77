using System.Collections.Concurrent;
using System.IO;
using TORLEVEX.Core.FactoryRom;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.App.Audio;

/// <summary>
/// The factory samples of a set's model, opened from a SoundFonts folder named for the model.
/// </summary>
public sealed class Pa800RomBank
{
    /// <summary>The set's model family made safe for a file name; PA800 is spelled Pa800.</summary>
    private static string ModelPrefix
    {
        get
        {
            var model = GmSoundNames.ModelFamily;
            // Any other family has characters invalid in file names replaced with '_', and an
            // empty name becomes "Unknown".
            if (string.Equals(model, "PA800", StringComparison.OrdinalIgnoreCase)) return "Pa800";
            foreach (var c in Path.GetInvalidFileNameChars()) model = model.Replace(c, '_');
            return model.Length == 0 ? "Unknown" : model;
        }
    }

    /// <summary>The user bank for a set: beside the factory one, keyed to the set's own folder name.</summary>
    public static string UserFolder(string setRoot) =>
        Path.Combine(Path.GetDirectoryName(DefaultFolder)!, ModelPrefix + "_User", Path.GetFileName(Path.TrimEndingDirectorySeparator(setRoot)));

    /// <summary>The user bank for a set, or <c>null</c> when there is none to render from: no manifest, or a manifest with nothing in it.</summary>
    public static Pa800RomBank? ForSet(string setRoot)
    {
        lock (Sync)
        {
            var folder = UserFolder(setRoot);
            // A null result is cached too, so a set without a manifest is not looked at again
            // until Reload.
            if (!UserBanks.TryGetValue(folder, out var bank))
            {
                var manifest = RomBankManifest.TryLoad(folder);
                // Recordings are adopted before the index is built so they can be found.
                manifest?.AdoptUnlistedRecordings(folder);
                UserBanks[folder] = bank = manifest == null || manifest.Sounds.Count == 0
                    ? null
                    : new Pa800RomBank(folder, new RomBankIndex(manifest, true));
            }
            return bank;
        }
    }
    static readonly Dictionary<string, Pa800RomBank?> UserBanks = new(StringComparer.OrdinalIgnoreCase);
    static readonly object Sync = new();

    /// <summary>Samples decoded out of this pack so far, so the whole cache can be cleared rather than
    /// allowed to run on once it passes <see cref="CacheFrameLimit"/>.</summary>
    readonly ConcurrentDictionary<string, (short[] Left, short[] Right, int Rate)?> _pcm = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Loop points detected for extracts that carry none, measured once per file.</summary>
    readonly ConcurrentDictionary<string, (int Start, int End)> _loops = new(StringComparer.OrdinalIgnoreCase);
    readonly RomBankIndex _index;
    long _cachedFrames;

    /// <summary>Frames held before the decoded cache is dropped and started again.</summary>
    const long CacheFrameLimit = 268_435_456L;

    Pa800RomBank(string folder, RomBankIndex index)
    {
        Folder = folder;
        _index = index;
    }

    public string Folder { get; }
    public int SoundCount => _index.SoundCount;
    public int SampleCount => _index.SampleCount;

    /// <summary>Beside the other soundfonts, under the set's own model name.</summary>
    public static string DefaultFolder => Path.Combine(AppSettings.DataRoot(Environment.SpecialFolder.ApplicationData), "SoundFonts", ModelPrefix + "_Factory_ROM");
    public static Pa800RomBank? Instance
    {
        get
        {
            lock (Sync)
            {
                var folder = DefaultFolder;
                // Keyed by folder, so a change of model family loads its own bank while the old
                // one stays cached.
                if (!FactoryBanks.TryGetValue(folder, out var bank)) FactoryBanks[folder] = bank = TryLoad(folder);
                return bank;
            }
        }
    }
    static readonly Dictionary<string, Pa800RomBank?> FactoryBanks = new(StringComparer.OrdinalIgnoreCase);
    public static void Reload()
    {
        // The next Instance or ForSet reads from disk again.
        lock (Sync) { FactoryBanks.Clear(); UserBanks.Clear(); }
    }

    public static Pa800RomBank? TryLoad(string folder)
    {
        // Unlike user banks, a factory folder without a manifest falls back to a legacy import.
        var manifest = RomBankManifest.TryLoad(folder) ?? RomLegacyImport.FromFolder(folder);
        manifest?.AdoptUnlistedRecordings(folder);
        return manifest != null && manifest.Sounds.Count != 0 ? new Pa800RomBank(folder, new RomBankIndex(manifest, false)) : null;
    }

    public bool Has(bool drum, int msb, int lsb, int prog) => _index.Contains(drum, msb, lsb, prog);

    /// <summary>The voice for this note: an empty list when the hit has no sample, <c>null</c> when nothing
    /// plays it. A detected loop is used only where the extract carries none.</summary>
    public IReadOnlyList<VoiceSource>? Resolve(bool drum, int msb, int lsb, int prog, int key, int velocity)
    {
        var hit = _index.Find(drum, msb, lsb, prog, key, velocity);
        if (hit == null) return null;
        // Empty means the hit exists but is silent; null means nothing plays the note.
        if (hit.Sample == null) return Array.Empty<VoiceSource>();
        var pcm = Load(hit.Sample.File);
        if (pcm == null) return null;
        // Drum pads are one-shot.
        var oneShot = drum || msb is 120;
        var loopStart = hit.Sample.LoopStart;
        int loopEnd;
        // A negative LoopStart means the extract carries no loop.
        if (!oneShot && loopStart < 0)
        {
            (loopStart, loopEnd) = LegacyLoop(hit.Sample.File, pcm.Value);
        }
        else loopEnd = hit.Sample.LoopEnd;
        // A loop is used only if it is non-empty and inside the sample. Otherwise the voice gets
        // start -1 and length 0.
        var loops = !oneShot && loopStart >= 0 && loopEnd > loopStart && loopEnd <= pcm.Value.Left.Length;
        return new[]
        {
            new VoiceSource(pcm.Value.Left, pcm.Value.Rate, hit.Semitones,
                loops ? loopStart : -1, loops ? loopEnd - loopStart : 0, hit.Gain,
                OneShot: oneShot, FromSet: false, Right: pcm.Value.Right),
        };
    }

    /// <summary>Cached per extract path.</summary>
    (int Start, int End) LegacyLoop(string file, (short[] Left, short[] Right, int Rate) pcm) =>
        _loops.GetOrAdd(file, _ => SampleLoop.Find(pcm.Left, pcm.Right, pcm.Rate, pcm.Left.Length - pcm.Rate * 6 / 10) ?? (-1, -1));

    (short[] Left, short[] Right, int Rate)? Load(string relative)
    {
        // Failed decodes are stored as null, so a bad file is not retried until the bank is
        // reloaded.
        if (_pcm.TryGetValue(relative, out var existing)) return existing;
        (short[] Left, short[] Right, int Rate)? decoded = null;
        try { decoded = WavFile.TryRead(Path.Combine(Folder, relative), out var l, out var r, out var rate) && l.Length != 0 ? (l, r, rate) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { decoded = null; /* stays unplayable for this run */ }
        // The limit is 268,435,456 frames × 2 channels × 2 bytes, which is 1 GiB. Once past it,
        // everything is dropped and the count restarts at this sample. Detected loops are kept.
        if (decoded != null && Interlocked.Add(ref _cachedFrames, decoded.Value.Left.Length) > CacheFrameLimit)
        {
            _pcm.Clear();
            Interlocked.Exchange(ref _cachedFrames, decoded.Value.Left.Length);
        }
        _pcm[relative] = decoded;
        return decoded;
    }

}
