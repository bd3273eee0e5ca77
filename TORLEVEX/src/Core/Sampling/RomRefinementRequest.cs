/*
 * Checks a request to capture one melodic ROM at chosen root notes, one take each at velocity 127,
 * plus which roots reuse earlier takes and which recordings were too short. BuildRoots makes a
 * spaced root list for it, and Validate runs Plan's own check before its own rules.
 */
namespace TORLEVEX.Core.Sampling;

public sealed record RomRefinementRequest(int Version, RomCaptureFamily Family, bool ExplicitQualityUpgrade, int[] Roots, CapturePlan Plan, RomReusedTake[] Reused)
{
    public RomDurationGap[] Insufficient { get; init; } = Array.Empty<RomDurationGap>();
    /// <summary>
    /// Steps up from low by spacing and appends high if the steps miss it, so the last gap can be
    /// shorter: low 36, high 100, spacing 12 gives 36, 48, 60, 72, 84, 96, 100.
    /// </summary>
    public static int[] BuildRoots(int low, int high, int spacing)
    {
        if (low < 0 || high > 127 || high < low || spacing < 1 || spacing > 127) throw new ArgumentException("Choose MIDI bounds0–127 and positive spacing.");
        var values = Enumerable.Range(0, (high - low) / spacing + 1).Select(i => low + i * spacing).ToList(); if (values[^1] != high) values.Add(high);
        return values.ToArray();
    }
    public void Validate()
    {
        Plan.Validate();
        // Roots must be strictly ascending with no repeats, as they are compared with their
        // distinct sorted copy, and the plan's explicit notes and bounds must match them.
        if (Version != 1 || !Enum.IsDefined(Family) || Plan.Presets.Length != 1 || Plan.Settings.Repetitions != 1 || !Plan.Settings.Velocities.SequenceEqual(new[] { 127 }) || Plan.Grids != null || Plan.ZonePlans != null || Plan.DiscoveryRequest != null || Roots.Length == 0 || Roots.Any(n => n < 0 || n > 127) || !Roots.SequenceEqual(Roots.Distinct().Order()) || !Plan.Settings.ExplicitNotes.SequenceEqual(Roots) || Plan.Settings.LowNote != Roots[0] || Plan.Settings.HighNote != Roots[^1]) throw new InvalidDataException("One ROM, one take per note at fixed velocity127, explicit ordered roots required.");
        var preset = Plan.Presets[0];
        if (!preset.Id.StartsWith("pa700-rom-multisample-") || !int.TryParse(preset.Id[22..], out int rom) || rom is < 0 or > 818 || preset.Kind != PresetKind.Melodic) throw new InvalidDataException("An original melodic ROM ID is required; drums use a separate future workflow.");
        int ceiling = Family switch { RomCaptureFamily.PianoGuitarPlucked or RomCaptureFamily.ElectricPiano => 9, RomCaptureFamily.StringsFluteBrassChoir => 5, RomCaptureFamily.NoiseEffect or RomCaptureFamily.LongEffect => 1, _ => 2 };
        // SkipLast(1) drops the final neighbouring pair, so only the last gap, like one BuildRoots
        // shortens, may fall under 11 semitones; the upgrade flag skips both this and the count
        // ceiling.
        if (!ExplicitQualityUpgrade && (Roots.Length > ceiling || ((Family is RomCaptureFamily.PianoGuitarPlucked or RomCaptureFamily.ElectricPiano) && Roots.Zip(Roots.Skip(1)).SkipLast(1).Any(x => x.Second - x.First < 11)))) throw new InvalidDataException($"Current family ceiling is{ceiling}roots; piano/guitar/plucked spacing is at least11semitones. A later denser revision requires explicit quality-upgrade selection.");
        if (Reused.Select(r => r.Note).Distinct().Count() != Reused.Length || Reused.Any(r => !Roots.Contains(r.Note) || r.Sha256.Length != 64)) throw new InvalidDataException("Invalid reused-take references.");
        if (Insufficient.Select(r => r.Note).Distinct().Count() != Insufficient.Length || Insufficient.Any(r => !Roots.Contains(r.Note) || Reused.Any(u => u.Note == r.Note) || string.IsNullOrWhiteSpace(r.Reason))) throw new InvalidDataException("A short recording must stay listed, unused, and distinct from a reused root.");
    }
}
