namespace TORLEVEX.App.Audio;

using TORLEVEX.Core.Format.Sound;

/// <summary>
/// The GM program a style track falls back to on the audio outputs.
/// </summary>
public static class GmGuess
{
    /// <summary>
    /// The GM program for a track's sound, with no model or prestored information.
    /// </summary>
    public static int ForSound(
        int track, int msb, int lsb, int program, string userSoundName)
        => ForSound(track, msb, lsb, program, userSoundName, model: null, setCarriesSound: null);

    /// <summary>
    /// The GM program for a track's sound. A track that maps to a drum kit keeps its own program,
    /// clamped to 0..127.
    /// </summary>
    public static int ForSound(
        int track, int msb, int lsb, int program, string userSoundName,
        string? model, bool? setCarriesSound)
    {
        // No Oriental kit is passed here.
        var mapping = StyleSoundMap.Map(track, msb, lsb, program, userSoundName, model, setCarriesSound, null);
        // A drum track keeps its own program rather than the mapped one, so the kit it asked for
        // survives. The clamp keeps it a valid GM number: 130 becomes 127 and -1 becomes 0.
        return mapping.DrumKit
            ? Math.Clamp(program, 0, 127)   // Drum-track program is preserved.
            : mapping.Program;
    }

    /// <summary>
    /// The GM kit program a drum selector resolves to.
    /// </summary>
    public static int DrumKit(int lsb, int program)
        => StyleSoundMap.Kit(lsb, program).Program;

    /// <summary>
    /// The GM kit program a drum selector resolves to for a model, with an optional Oriental kit
    /// and prestored flag.
    /// </summary>
    public static int DrumKit(
        int msb, int lsb, int program, string? model = null,
        int? orientalKit = null, bool? setCarriesSound = null)
        => StyleSoundMap.Kit(model, msb, lsb, program, orientalKit, setCarriesSound).Program;

    /// <summary>
    /// The GM program names.
    /// </summary>
    public static IReadOnlyList<string> Names => GmSoundNames.Programs;
}
