/*
 * Builds, ranks and persists lists of sounds to record from the instrument. Static factories build
 * targets on shared key and velocity grids, with longer holds for melodic sounds and longer tails
 * for kits. AllFactory covers every named melodic factory sound plus one target per distinct kit.
 * FromUsage and UserFromUsage rank addresses by how often they are used and stop at a limit. A
 * plan is saved and loaded as indented camelCase JSON that omits null values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.FactoryRom;

/// <summary>One sound to record: its bank address, the keys and velocities to play and how
/// long each note is held and left to ring out.</summary>
public sealed record RomTarget(int Msb, int Lsb, int Program, string Name, bool Drum, int[] Keys,
    int[] Velocities, double HoldSeconds, double TailSeconds, int Uses = 0)
{
    public string Address => $"{Msb}/{Lsb}/{Program}";

    /// <summary>
    /// Example: a default melodic target takes 25 × 2 × 3.5 = 175 s, and a default kit takes 128 ×
    /// 2 × 1.8 = 460.8 s.
    /// </summary>
    public double Seconds => Keys.Length * Velocities.Length * (HoldSeconds + TailSeconds);
}

public sealed class RomHarvestPlan
{
    public string Model { get; set; } = "PA800";

    public List<RomTarget> Targets { get; set; } = new();

    public double TotalSeconds => Targets.Sum(t => t.Seconds);

    /// <summary>
    /// Keys 24, 27, … 96: within that range, every note is at most one semitone from a recorded
    /// key.
    /// </summary>
    public static readonly int[] DefaultMelodicKeys = Enumerable.Range(0, 25).Select(i => 24 + 3 * i).ToArray();
    public static readonly int[] DefaultDrumKeys = Enumerable.Range(0, 128).ToArray();
    public static readonly int[] DefaultVelocities = { 60, 115 };

    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Unnamed addresses get their "msb/lsb/program" text as the name.
    /// </summary>
    public static RomTarget Melodic(int msb, int lsb, int program, int uses = 0)
        => new(msb, lsb, program,
            Pa800FactorySounds.Names.GetValueOrDefault((msb, lsb, program), $"{msb}/{lsb}/{program}"),
            false, DefaultMelodicKeys, DefaultVelocities, 2.5, 1d, uses);

    public static RomTarget Kit(int program, int uses = 0)
        => new(120, 0, program,
            GmSoundNames.Pa800DrumKits.GetValueOrDefault(program, $"Kit {program}"),
            true, DefaultDrumKeys, DefaultVelocities, 0.4, 1.4, uses);

    public static RomTarget User(int msb, int lsb, int program, int uses = 0)
    {
        // MSB 120 marks a user kit, which gets the full drum key range and kit timing.
        if (msb != 120)
            return new RomTarget(msb, lsb, program, $"User {msb}/{lsb}/{program}", false,
                DefaultMelodicKeys, DefaultVelocities, 2.5, 1d, uses);
        return new RomTarget(msb, lsb, program, $"User kit {msb}/{lsb}/{program}", true,
            DefaultDrumKeys, DefaultVelocities, 0.4, 1.4, uses);
    }

    public static RomHarvestPlan UserFromUsage(IReadOnlyDictionary<(int, int, int), int> uses, int limit = int.MaxValue)
    {
        var plan = new RomHarvestPlan();
        // Only user banks (LSB 64 and above) are kept, ordered by usage and then by address. Kit
        // counts are not merged here, unlike in FromUsage.
        foreach (var ((msb, lsb, program), count) in uses.Where(u => u.Key.Item2 >= 64)
                     .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Take(limit))
            plan.Targets.Add(User(msb, lsb, program, count));
        return plan;
    }

    public static RomTarget For(int msb, int lsb, int program, int uses = 0)
    {
        // Only LSB 0 kits with a known name are recordable; they map to their canonical program.
        if (msb == 120 && lsb == 0 && GmSoundNames.Pa800DrumKits.ContainsKey(program))
            return Kit(CanonicalKit(program), uses);
        // Any other MSB 120 address, and any unnamed melodic address, yields null.
        if (!Pa800FactorySounds.Names.ContainsKey((msb, lsb, program)) || msb == 120)
            return null;
        return Melodic(msb, lsb, program, uses);
    }

    /// <summary>The lowest program number carrying the same kit name, so duplicate kits share
    /// one recording.</summary>
    public static int CanonicalKit(int program)
    {
        if (!GmSoundNames.Pa800DrumKits.TryGetValue(program, out var name))
            return program;
        // If two programs carry the same kit name, both return the lower program number.
        return GmSoundNames.Pa800DrumKits.Where(k => k.Value == name).Min(k => k.Key);
    }

    public static RomHarvestPlan AllFactory()
    {
        var plan = new RomHarvestPlan();
        foreach (var (msb, lsb, program) in Pa800FactorySounds.Names.Keys.Where(k => k.Item1 != 120)
                     .OrderBy(k => k.Item1).ThenBy(k => k.Item2).ThenBy(k => k.Item3))
            plan.Targets.Add(Melodic(msb, lsb, program));
        // Canonicalising before Distinct gives one kit target per kit name.
        foreach (var kit in GmSoundNames.Pa800DrumKits.Keys.Select(CanonicalKit).Distinct().Order())
            plan.Targets.Add(Kit(kit));
        return plan;
    }

    public static RomHarvestPlan FromUsage(IReadOnlyDictionary<(int, int, int), int> uses, int limit = int.MaxValue)
    {
        var merged = new Dictionary<(int, int, int), int>();
        foreach (var ((msb, lsb, program), count) in uses)
        {
            // Duplicate kits are summed under their canonical program before ranking, so their
            // combined use decides their place.
            var key = msb == 120 && lsb == 0 ? (120, 0, CanonicalKit(program)) : (msb, lsb, program);
            merged[key] = merged.GetValueOrDefault(key) + count;
        }
        var plan = new RomHarvestPlan();
        foreach (var ((msb, lsb, program), count) in merged.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key))
        {
            // The limit counts targets actually added; addresses that For rejects do not use up a
            // slot.
            if (plan.Targets.Count >= limit)
                break;
            var target = For(msb, lsb, program, count);
            if (target != null)
                plan.Targets.Add(target);
        }
        return plan;
    }

    public void Save(string path)
    {
        // Creates the parent folder first, so saving into a new directory succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    public static RomHarvestPlan Load(string path)
        => JsonSerializer.Deserialize<RomHarvestPlan>(File.ReadAllText(path), Json)
           ?? throw new InvalidDataException("Empty plan: " + path);
}
