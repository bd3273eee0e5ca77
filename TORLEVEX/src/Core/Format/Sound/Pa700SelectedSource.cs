namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// Resolved rendering data for one oscillator.</summary>
public sealed record Pa700SelectedSource(int Oscillator, bool High, int Bank,
    int Multisample, string? RamId, int LevelWord, Pa700OscillatorParameters Parameters);
