/*
 * Flattens a sound's oscillators into sample dependencies, each oscillator giving at most a high
 * and a low entry split at its velocity switch. Entries with an empty velocity range, or bank 0
 * with multisample 819, are dropped silently. Unknown banks or ROM numbers throw, unless
 * playableOnly skips them first. Bank 0 entries get a ROM source id, and bank 1 entries keep the
 * RAM id.
 */
namespace TORLEVEX.Core.Format.Sound;

public sealed record Pa700SourceDependency(int Oscillator, bool High, int Bank,
    int Multisample, string RamId, int LowKey, int HighKey, int LowVelocity,
    int HighVelocity, int LevelWord)
{
    /// <summary>
    /// Pads the multisample to three digits, so 7 gives "pa700-rom-multisample-007".
    /// </summary>
    public string? RomSourceId => Bank == 0 ? $"pa700-rom-multisample-{Multisample:D3}" : null;
}

public static class Pa700SourceDependencies
{
    public static Pa700SourceDependency[] Read(Pa700SoundParameters sound,
        bool playableOnly = false)
    {
        var result = new List<Pa700SourceDependency>();
        foreach (var oscillator in sound.Oscillators)
        {
            var basic = oscillator.Basic;
            // With bottom 1, switch 64 and top 127, the high entry spans 64–127 and the low entry
            // 1–63. A switch of 1 makes the low range 1–0, which is dropped.
            Add(true, Math.Max(basic.VelocityBottom, basic.VelocitySwitch),
                basic.VelocityTop, basic.HighBank, basic.HighMultisample,
                basic.HighRamId, oscillator.HighLevelWord);
            Add(false, basic.VelocityBottom, Math.Min(basic.VelocityTop,
                basic.VelocitySwitch - 1), basic.LowBank, basic.LowMultisample,
                basic.LowRamId, oscillator.LowLevelWord);

            void Add(bool high, int lowVelocity, int highVelocity, int bank,
                int multisample, string ram, int level)
            {
                // Raising the bottom to 1 keeps velocity 0 out of every dependency.
                lowVelocity = Math.Max(1, lowVelocity);
                if (lowVelocity > highVelocity || bank == 0 && multisample == 819)
                    return;
                // This filter runs before the throwing checks, so with playableOnly those inputs
                // are skipped instead of rejected.
                if (playableOnly && (bank is not (0 or 1) ||
                    bank == 0 && multisample > 818))
                    return;
                if (bank is not (0 or 1))
                    throw new InvalidDataException(
                        $"Unknown source bank{bank} on oscillator{basic.Number}.");
                if (bank == 0 && multisample is < 0 or > 818)
                    throw new InvalidDataException(
                        $"Unrecognized Pa700 ROM ID{multisample}.");
                // Bank 0 entries store an empty RAM id.
                result.Add(new(basic.Number, high, bank, multisample,
                    bank == 1 ? ram : "", basic.KeyBottom, basic.KeyTop,
                    lowVelocity, highVelocity, level));
            }
        }
        return result.ToArray();
    }
}
