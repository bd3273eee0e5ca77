using TORLEVEX.Core.Sampling;
using System;
using System.Collections.Generic;
using System.IO;

namespace TORLEVEX.App.Sampling;

/// <summary>
/// Captured playback level for one preset of a capture session, stored beside its recordings.
/// Missing, stale (wrong plan) or out-of-range gain is unity.
/// </summary>
public sealed record CapturedLevel(string PlanHash, string PresetId, double GainDb);

public static class CapturedPlaybackLevels
{
    // Different capture sessions for the same instrument are different playback products,
    // so each session's decision is stored only in that session's
    // playback-levels.json, never in a shared "latest" file that new captures could inherit.
    static readonly object Gate = new();
    /// <summary>
    /// Once a root is read, later edits to its file on disk are not seen; only Save replaces the
    /// cached entry.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, CapturedLevel>> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    static Dictionary<string, CapturedLevel> Read(string root)
    {
        // Normalised so different spellings of the same folder share one cache entry.
        root = Path.GetFullPath(root);
        if (Cache.TryGetValue(root, out var cached)) return cached;
        var path = Path.Combine(root, "playback-levels.json");
        var result = !File.Exists(path)
            ? []
            : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, CapturedLevel>>(
                    File.ReadAllText(path), SamplerJson.Options) ?? [];
        return Cache[root] = result;
    }

    public static double GainDb(string root, string hash, string preset)
    {
        lock (Gate)
        {
            // A stored gain applies only to the plan hash it was saved for; any other hash, a
            // missing preset or an out-of-range value gives 0 dB.
            return Read(root).TryGetValue(preset, out var level)
                && level.PlanHash == hash && double.IsFinite(level.GainDb)
                && level.GainDb is >= -24 and <= 12
                    ? level.GainDb
                    : 0;
        }
    }

    /// <summary>
    /// Saving a level checks, from the measured source peak, that the gain cannot push it past
    /// the –0.05 dBFS ceiling.
    /// </summary>
    public static void Save(string root, string hash, string preset, double db, double sourcePeak)
    {
        // A zero or negative peak is rejected, so silent or unmeasured recordings can never get a
        // saved gain.
        if (!double.IsFinite(db) || db is < -24 or > 12
            || !double.IsFinite(sourcePeak) || sourcePeak <= 0)
            throw new InvalidDataException("Playback gain must be −24 to +12 dB with verified non-silent recordings.");
        if (sourcePeak * Math.Pow(10, db / 20) > Math.Pow(10, -0.05))
            throw new InvalidDataException(
                $"Gain too high. Maximum for these recordings is {20 * Math.Log10(Math.Pow(10, -0.05) / sourcePeak):F1} dB (single-note check). Lower gain; chords can require more margin.");
        lock (Gate)
        {
            // A copy is written so the cached dictionary stays untouched if the atomic write
            // throws.
            var levels = new Dictionary<string, CapturedLevel>(Read(root))
            {
                [preset] = new(hash, preset, db)
            };
            CaptureSessionStore.AtomicJson(
                Path.Combine(root, "playback-levels.json"),
                levels
            );
            // The cache is replaced only after the file write succeeds.
            Cache[Path.GetFullPath(root)] = levels;
        }
    }
}
