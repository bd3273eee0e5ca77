/*
 * Loads two JSON indexes, dry and ambience, that map drum source IDs to capture receipts and WAV
 * files. It then turns a drum kit item plus a key and velocity into VoiceSource layers.
 * ResolveRomKey parses each kit once and caches it, or marks it unsupported, and picks the layer
 * whose key and velocity range match. It builds either one user-RAM voice or up to two ROM voices,
 * dry and ambience. Read loads ROM PCM lazily: it re-verifies the receipt and plan, trims the
 * recording around its detected signal, and caches the stereo samples, all while ResolveRomKey
 * holds _gate.
 */
using System.Buffers.Binary;
using System.Text.Json;
using TORLEVEX.App.Audio;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

/// <summary>Hash-bound receipt/WAV library for PA700 drum sources 0..1657 (dry and ambience radios).</summary>
internal sealed class Pa700DrumLibrary
{
    private sealed record Entry(int Id, string Receipt, string Wav, string Sha, bool HasDetectedSignal, double SessionGain);
    /// <summary>
    /// Keyed by the ambience flag plus the source ID, so the same ID can exist once in each index.
    /// </summary>
    private readonly Dictionary<(bool Amb, int Id), Entry> _entries = [];
    private readonly Dictionary<(bool Amb, int Id), (short[] Left, short[] Right, int SampleRate)> _pcm = [];
    private readonly object _gate = new();
    /// <summary>
    /// Parsed kits are cached by KorfItem identity/equality, together with their decoded bytes and
    /// profile.
    /// </summary>
    private readonly Dictionary<KorfItem, (byte[] Decoded, Pa700ProgramProfile Profile)> _kits = [];
    private readonly HashSet<KorfItem> _unsupported = [];

    /// <summary>Opens the verified external component mount and validates the source-ID/hash bridge.</summary>
    public static Pa700DrumLibrary? OpenInstalled()
    {
        string root = Path.Combine(AppContext.BaseDirectory, "DrumLibrary", "Pa700");
        // A missing dry index means the component is absent; once it exists, the ambience index is
        // also required.
        if (!File.Exists(Path.Combine(root, "dry-index.json"))) return null;
        var library = new Pa700DrumLibrary();
        foreach (bool amb in new[] { false, true })
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(root,
                amb ? "ambience-index.json" : "dry-index.json")));
            var manifest = document.RootElement;
            if (manifest.GetProperty("model").GetString() != "Pa700" ||
                manifest.GetProperty("sourceKind").GetString() !=
                    (amb ? "drum-rom-ambience" : "drum-rom-dry"))
                throw new InvalidDataException("Invalid drum component identity");
            foreach (var item in manifest.GetProperty("sources").EnumerateArray())
            {
                // A missing sessionGainDb means 0 dB, a factor of 1; -6 dB gives about 0.501.
                // Values beyond ±12 dB are rejected.
                double gainDb = item.TryGetProperty("sessionGainDb", out var g) ? g.GetDouble() : 0;
                if (!double.IsFinite(gainDb) || Math.Abs(gainDb) > 12)
                    throw new InvalidDataException("Invalid drum recording session calibration");
                var entry = new Entry(item.GetProperty("id").GetInt32(),
                    item.GetProperty("receipt").GetString()!, item.GetProperty("wav").GetString()!,
                    item.GetProperty("sha256").GetString()!,
                    item.GetProperty("hasDetectedSignal").GetBoolean(), Math.Pow(10, gainDb / 20));
                // TryAdd fails on an ID repeated within one index.
                if (entry.Id is < 0 or > 1657 || !library._entries.TryAdd((amb, entry.Id), entry))
                    throw new InvalidDataException("Duplicate/invalid drum source ID");
            }
        }
        return library;
    }

    /// <summary>
    /// Decodes on every call without caching, and returns -1 when the profile cannot be read or no
    /// layer matches.
    /// </summary>
    internal static int SelectedSample(KorfItem kit, int key, int velocity)
    {
        byte[] b = kit.Decode();
        return Pa700ProgramProfile.TryRead(kit.BlockType, b, true, out var p) &&
            p.DrumLayers.FirstOrDefault(l => l.Key == key && velocity >= l.VelocityBottom &&
                velocity <= l.VelocityTop) is { } layer ? layer.SampleNumber : -1;
    }

    /// <summary>Audible layers for note/velocity; unsupported or unknown source IDs are passively silent.</summary>
    public IReadOnlyList<VoiceSource> Resolve(KorfItem kit, int key, int velocity)
        => ResolveRomKey(kit, key, velocity) ?? Array.Empty<VoiceSource>();
    /// <summary>Key precedence for the complete first-class drum-part target (including related ALT).</summary>
    internal IReadOnlyList<VoiceSource>? ResolveRomKey(KorfItem kit, int key, int velocity,
        SamplePreview? userRam = null)
    {
        // Out-of-range input yields an empty list, while null is reserved for kits that cannot be
        // parsed.
        if (key is < 0 or > 127 || velocity is < 1 or > 127) return Array.Empty<VoiceSource>();
        lock (_gate)
        {
            if (!_kits.TryGetValue(kit, out var parsed))
            {
                // Remembering unsupported kits avoids decoding them again on every note.
                if (_unsupported.Contains(kit)) return null;
                byte[] decoded = kit.Decode();
                if (!Pa700ImportedDrum.TryRead(kit.BlockType, decoded, out var imported,
                    out var profile, userRam?.Table))
                {
                    _unsupported.Add(kit);
                    return null;
                }
                // The kit is parsed with the user RAM table of the first call; later calls reuse
                // this parse whatever table they pass.
                _kits[kit] = parsed = (imported, profile);
            }
            var (kitData, kitProfile) = parsed;
            var selectedLayer = kitProfile.DrumLayers.FirstOrDefault(l => l.Key == key &&
                velocity >= l.VelocityBottom && velocity <= l.VelocityTop);
            if (selectedLayer is null) return Array.Empty<VoiceSource>();
            // The first byte of the layer record picks the source: 0 is ROM, 1 is user RAM, and
            // anything else is silent. ROM sample 1658 lies outside the 0..1657 range the indexes
            // accept.
            int source = kitData[selectedLayer.RecordOffset];
            if ((source != 0 && source != 1) || (source == 1 && userRam is null) ||
                (source == 0 && selectedLayer.SampleNumber == 1658)) return Array.Empty<VoiceSource>();
            var record = kitData.AsSpan(selectedLayer.RecordOffset, kitProfile.DrumRecordBytes);
            // Key rows start at byte 512, 20 bytes each, so key 60 starts at 1712. Bytes 2-3 hold
            // a big-endian gain, where 32767 gives 1.0, and byte 5 holds the pan.
            var keyRow = kitData.AsSpan(512 + key * 20, 20);
            double keyGain = BinaryPrimitives.ReadUInt16BigEndian(keyRow[2..]) / 32767d;
            int pan = keyRow[5];
            // In semitones: transpose 2 and 50 cents give 2.5.
            double tune = selectedLayer.Transpose + selectedLayer.TuneCents / 100d;
            if (source == 1)
            {
                if (selectedLayer.DryLevel == 0 ||
                    userRam!.RamDrumSample(selectedLayer.SampleNumber) is not { } audio)
                    return Array.Empty<VoiceSource>();
                // The user RAM voice takes its gain from dry level and key gain without velocity,
                // and passes pan as a value instead of side gains.
                return [new VoiceSource(audio.Left, audio.SampleRate, tune, -1, 0,
                    selectedLayer.DryLevel / 32768d * keyGain, true, true, audio.Right, false, -1, null,
                    false, 1, 1, pan, selectedLayer.ExclusiveGroup, -1, 0, 0,
                    selectedLayer.SingleTrigger, false, false)];
            }
            List<VoiceSource> layers = [];
            foreach (bool amb in new[] { false, true })
            {
                // The record holds the dry level at bytes 4-5 and the ambience level at bytes
                // 12-13, big-endian; a zero level, an unknown ID or a signal-less entry adds no
                // layer.
                int level = BinaryPrimitives.ReadUInt16BigEndian(record[(amb ? 12 : 4)..]);
                if (level != 0 && _entries.TryGetValue((amb, selectedLayer.SampleNumber), out var entry) &&
                    entry.HasDetectedSignal)
                {
                    var pcm = Read(entry, amb);
                    // For example, level 16384, key gain 1.0, velocity 127 and session gain 1 give
                    // 0.5. Velocity 64 gives about 0.252.
                    double gain = level / 32768d * keyGain * velocity / 127d * entry.SessionGain;
                    // Pan 64 keeps both sides at 1; pan 96 gives left 31/63, about 0.49, and pan 0
                    // gives right 0.
                    double leftGain = pan <= 64 ? 1 : (127 - pan) / 63d;
                    double rightGain = pan >= 64 ? 1 : pan / 64d;
                    layers.Add(new VoiceSource(pcm.Left, pcm.SampleRate, tune, -1, 0,
                        gain, true, true, pcm.Right, true, -1, null, false, leftGain, rightGain, 64,
                        0, -1, 0, 0,
                        false, false, true));
                }
            }
            return layers;
        }
    }
    private (short[] Left, short[] Right, int SampleRate) Read(Entry entry, bool amb)
    {
        if (_pcm.TryGetValue((amb, entry.Id), out var cached)) return cached;
        // The receipt sits one directory below the take directory, so the take directory is the
        // parent of the receipt's folder.
        string takeDir = Directory.GetParent(Path.GetDirectoryName(entry.Receipt)!)!.FullName;
        var r = CaptureReceiptReader.ReadVerified(takeDir, Path.GetFileName(entry.Receipt));
        var plan = CaptureSessionStore.ReadPlan(takeDir);
        string catalog = amb ? "drum-rom-ambience-v2" : "drum-rom-dry-v1";
        // The ID must equal program * 128 + note: program 3, note 36 gives 420. Only velocity-127
        // takes without silence, clipping, capped release or a missing channel pass.
        if (plan.Source.Model != "Pa700" || plan.Source.CatalogVersion != catalog ||
            r.PlanHash != plan.Hash || r.Sha256 != entry.Sha ||
            r.Take.Preset.Program * 128 + r.Take.Note != entry.Id || r.Take.Velocity != 127 ||
            r.Analysis.Silent || r.Analysis.ClippedSamples > 0 || r.Analysis.ReleaseCapped ||
            r.Analysis.MissingChannel || Path.GetFullPath(Path.Combine(takeDir, r.File)) !=
                Path.GetFullPath(entry.Wav))
            throw new InvalidDataException("Drum capture identity/quality differs");
        var a = r.Analysis;
        // Keeps 5 ms before the first signal, 240 frames at 48000 Hz, but never starts before
        // note-on. The end keeps 50 ms plus one frame after the last signal.
        long pre = r.Format.SampleRate / 200;
        long from = Math.Max(a.NoteOnFrame, a.FirstSignal - pre);
        long to = Math.Min(a.Frames, a.LastSignal + r.Format.SampleRate / 20 + 1);
        // Anything longer than 21 seconds of frames is rejected.
        if (to <= from || (to - from) > r.Format.SampleRate * 21L)
            throw new InvalidDataException("Invalid drum source duration");
        short[] left = new short[checked((int)(to - from))];
        short[] right = new short[left.Length];
        long i = 0;
        int at = 0;
        foreach (float[] block in PcmWave.ReadBlocks(entry.Wav))
        {
            // Blocks are treated as interleaved stereo, so j and j+1 are one frame's left and
            // right, and i counts frames.
            for (int j = 0; j < block.Length; j += 2)
            {
                if (i >= from && i < to)
                {
                    // Scales by 32768 and clamps, so a float of 1.0 becomes 32767 instead of
                    // overflowing.
                    left[at] = (short)Math.Clamp((int)Math.Round(block[j] * 32768f), -32768, 32767);
                    right[at++] = (short)Math.Clamp((int)Math.Round(block[j + 1] * 32768f), -32768, 32767);
                }
                i++;
            }
            // Stops reading once the trimmed range is filled.
            if (i >= to) break;
        }
        // Fewer frames than planned means the WAV ended before the range did.
        if (at != left.Length) throw new InvalidDataException("Truncated drum WAV");
        return _pcm[(amb, entry.Id)] = (left, right, r.Format.SampleRate);
    }
}
