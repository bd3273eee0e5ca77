/*
 * Indexes a manifest's recorded sounds by bank address and, for a played note, picks the sample
 * closest in velocity layer and key. Kit addresses fold to one key with MSB 120 and, below LSB 64,
 * the canonical kit program, so duplicate kits resolve to one recording. Addresses with LSB 64 or
 * above are looked up only when the index was built for user sounds. Find returns the chosen
 * sample with a semitone shift for melodic sounds and a gain that undoes the recorded layer's
 * velocity curve.
 */
namespace TORLEVEX.Core.FactoryRom;

/// <summary>The sample chosen for one note: the sound it belongs to, the recorded sample (null
/// for a key the kit leaves silent), the pitch shift in semitones and the level correction.</summary>
public sealed record RomHit(RomSound Sound, RomSample Sample, double Semitones, double Gain);

public sealed class RomBankIndex
{
    readonly bool _user;
    /// <summary>
    /// Keyed by Key(), so a later manifest sound with the same folded address replaces an earlier
    /// one.
    /// </summary>
    readonly Dictionary<(int, int, int), RomSound> _sounds = new();

    public RomBankIndex(RomBankManifest manifest, bool userSounds = false)
    {
        _user = userSounds;
        Manifest = manifest;
        foreach (var sound in manifest.Sounds)
            _sounds[Key(sound.Drum, sound.Msb, sound.Lsb, sound.Program)] = sound;
    }

    public RomBankManifest Manifest { get; }

    public int SoundCount => _sounds.Count;

    public int SampleCount => Manifest.Sounds.Sum(s => s.Samples.Count);

    /// <summary>Relative level of a velocity, 1..127 mapped to (v/127)^1.5.</summary>
    public static double Curve(int velocity)
    {
        // Example: velocity 64 gives v ≈ 0.504 and a level of about 0.358; 0 and 200 are clamped
        // to 1 and 127 first.
        double v = Math.Clamp(velocity, 1, 127) / 127d;
        return Math.Sqrt(v) * v;
    }

    public bool Contains(bool drum, int msb, int lsb, int program)
    {
        if (lsb < 64 || _user)
        {
            if (_sounds.TryGetValue(Key(drum, msb, lsb, program), out var sound))
                return sound.Samples.Count > 0;
        }
        return false;
    }

    static (int, int, int) Key(bool drum, int msb, int lsb, int program)
    {
        if (!drum && msb != 120)
            return (msb, lsb, program);
        // The drum flag is dropped from the key, so drum and MSB 120 requests share entries.
        return (120, lsb, lsb < 64 ? RomHarvestPlan.CanonicalKit(program) : program);
    }

    public RomHit Find(bool drum, int msb, int lsb, int program, int key, int velocity)
    {
        if (lsb >= 64 && !_user)
            return null;
        bool isKit = drum || msb == 120;
        if (!_sounds.TryGetValue(Key(drum, msb, lsb, program), out var sound) || sound.Samples.Count == 0)
            return null;
        // Kits need a sample recorded on exactly this key; melodic sounds may use any sample and
        // transpose it.
        var candidates = isKit ? sound.Samples.Where(s => s.Key == key).ToList() : sound.Samples;
        if (candidates.Count == 0)
        {
            if (!isKit || !sound.SilentKeys.Contains(key))
                return null;
            // A key the kit deliberately leaves silent is a hit with no sample and zero gain,
            // unlike an unknown key, which returns null.
            return new RomHit(sound, null, 0d, 0d);
        }
        int layer = candidates.Select(s => s.Velocity).Distinct()
            .OrderBy(v => Math.Abs(v - velocity)).ThenByDescending(v => v).First();
        var sample = candidates.Where(s => s.Velocity == layer)
            .OrderBy(s => Math.Abs(s.Key - key)).ThenBy(s => s.Key).First();
        // Example: layer 60 has Curve ≈ 0.325, giving gain ≈ 3.08; layer 115 gives ≈ 1.16. Layers
        // below about velocity 50 would exceed 4 and are capped.
        double gain = Math.Min(4d, 1d / Curve(layer));
        return new RomHit(sound, sample, isKit ? 0 : key - sample.Key, gain);
    }
}
