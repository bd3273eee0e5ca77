namespace TORLEVEX.Core.Sampling;

/// <summary>
/// Abstract instrument preset selection/control (e.g. <see cref="OasysExecutableInstrumentSource"/>). Does not
/// connect hardware; accepting a compact send-only implementation, not evidence of a working transport.
/// </summary>
public interface IInstrumentSource : IDisposable
{
    void Select(FactoryPreset preset);
    void ResetControllers(IReadOnlyDictionary<int, int> controllers);
    void NoteOn(int note, int velocity);
    void NoteOff(int note, int velocity);
    void Panic();
}

/// <summary>
/// Gated factory-sound families for audio capture. String/Pad/Sweep are not in the user-approved catalog;
/// <see cref="LongEffect"/>-class rows are separate protected entries only
/// (<see cref="RomCaptureCatalog.Munich7LongEffectCandidates"/>). <see cref="StringsFluteBrassChoir"/> is the
/// separate strings/flute/brass/choir row.
/// </summary>
public enum RomCaptureFamily
{
    PianoGuitarPlucked,
    StringsFluteBrassChoir,
    /// <summary>
    /// PadOrganSimpleSynth is distinct from EvolvingPad, which is outside the approved capture
    /// catalog.
    /// </summary>
    PadOrganSimpleSynth,
    /// <summary>
    /// NoiseEffect is a family of its own, apart from the opt-in LongEffect rows.
    /// </summary>
    NoiseEffect,
    /// <summary>Harmonia (3B) + Any E.Piano — approved <c>ElectricPiano</c> row (32). Separate family from organ/pads.</summary>
    ElectricPiano,
    /// <summary>Separate from other gated families; not a substitute for them. Not in the approved capture catalog.</summary>
    EvolvingPad,
    /// <summary>
    /// Factory long-effect source — gated from normal facts / mapping / OC31-PCG corpora
    /// (<c>Docs/SOUND_EVENT_DATABASE.md</c>). Opt-in only.
    /// </summary>
    LongEffect
}

/// <summary>Source kind; only melodic and drum calibration rows will capture.</summary>
public enum PresetKind
{
    Melodic,
    Drum,
    /// <summary>
    /// Special rows can be listed but do not capture; only Melodic and Drum calibration rows do.
    /// </summary>
    Special
}
