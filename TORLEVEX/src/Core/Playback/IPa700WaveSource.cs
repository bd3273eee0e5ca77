namespace TORLEVEX.Core.Playback;

/// <summary>
/// Production wave data source using <see cref="Pa700SampleResolver"/>. Keeps PCG/KMP/KSF reading
/// out of the static <see cref="KeyboardDrumKitRendering"/> pieces (implementation detail, not a rendering
/// mode selection).
/// </summary>
public interface IPa700WaveSource
{
    /// <summary>Resolve a possibly multisampled preset sample key to a playable raw-PCM source.</summary>
    OscillatorWave Resolve(TORLEVEX.Core.Format.Sound.Pa700SelectedSource source, int sourceKey);
}
