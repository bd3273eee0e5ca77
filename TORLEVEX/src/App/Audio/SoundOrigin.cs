using TORLEVEX.Core.Catalog;

namespace TORLEVEX.App.Audio;

/// <summary>
/// Zero-based in declaration order, so inserting a member renumbers every later one.
/// </summary>
public enum SoundOrigin
{
    CapturedPreset,
    SetSamples, SetSamplesPartial, FactoryRecording, GmApproximation, GmStandIn, Silent,
    /// <summary>Exact recovered voice-22/512 source material. It is review
    /// only and NEVER becomes a playable default because three of those
    /// waveforms are themselves unmistakable stand-ins; intro fade/continuation
    /// details remain outside the certified asset.</summary>
    RomSourcePilot,
    NativeOscillatorPreview,
    /// <summary>A pilot source still under test: it plays, but is not yet verified.</summary>
    Experimental
}
