/*
 * Pairs a factory definition with its binding and recordings, counting distinct bank-0
 * multisamples and reporting completeness when nothing is missing.
 */
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.App.Sampling;

public sealed record FactoryRomSound(FactoryDefinition Definition, Pa700SoundBinding Binding, RecordedRomSource[] Sources, int[] MissingRomIds)
{
    public int RequiredRomCount => Binding.Dependencies.Where(d => d.Bank == 0).Select(d => d.Multisample).Distinct().Count();
    public bool RecordingsComplete => MissingRomIds.Length == 0 && Sources.All(s => s.Complete);
}
