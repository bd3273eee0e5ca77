using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.App.Audio;

/// <summary>
/// Maps a keyboard sound address to the General MIDI program or kit that stands in for it on the
/// PC. Factory sounds of the GM-compatible bank (MSB 121, LSB below 64) are variations of the GM
/// program of the same number; factory kits map by their name; user sounds are guessed from the
/// sound's name, else from the track's role.
/// </summary>
public static class StyleSoundMap
{
    // Name words and the GM program they stand for; the first match wins.
    private static readonly (string Word, int Program)[] NameWords =
    [
        ("e.piano", 4), ("epiano", 4), ("el.piano", 4), ("piano", 0), ("harpsi", 6), ("clav", 7),
        ("vibra", 11), ("marimba", 12), ("bell", 14), ("organ", 16), ("accordion", 21), ("harmonica", 22),
        ("nylon", 24), ("steel", 25), ("jazz gt", 26), ("clean", 27), ("mute", 28), ("overdrive", 29),
        ("dist", 30), ("guitar", 25), ("slap", 36), ("fretless", 35), ("synth bass", 38), ("synbass", 38),
        ("pick", 34), ("bass", 33), ("violin", 40), ("cello", 42), ("harp", 46), ("timpani", 47),
        ("string", 48), ("choir", 52), ("voice", 53), ("trumpet", 56), ("trombone", 57), ("horn", 60),
        ("brass", 61), ("sax", 65), ("oboe", 68), ("clarinet", 71), ("pan flute", 75), ("flute", 73),
        ("lead", 80), ("pad", 88), ("sitar", 104), ("banjo", 105), ("kanun", 107), ("ney", 77),
        ("oud", 105), ("bouzouki", 105), ("saz", 105), ("fiddle", 110), ("whistle", 78),
    ];

    // GM kit numbers named by a kit name's word.
    private static readonly (string Word, int Kit)[] KitWords =
    [
        ("room", 8), ("power", 16), ("rock", 16), ("electro", 24), ("dance", 24), ("analog", 25),
        ("jazz", 32), ("brush", 40), ("orchestra", 48), ("sfx", 56),
    ];

    /// <summary>The GM stand-in of a style track's sound.</summary>
    public static GmMapping Map(int track, int msb, int lsb, int program, string userSoundName, string? model,
        bool? setCarriesSound, int? orientalKit)
    {
        if (StyleTrackSound.IsDrumKit(track, msb))
            return Kit(model, msb, lsb, program, orientalKit, setCarriesSound);
        program = Math.Clamp(program, 0, 127);
        if (msb == 121 && lsb < 64)
            return new(false, program, GmSoundNames.Programs[program], GmBasis.Documented) { ListModel = model };
        if (lsb >= 64 && FromName(userSoundName) is { } named)
            return new(false, named, GmSoundNames.Programs[named], GmBasis.FromName) { ListModel = model };
        if (lsb >= 64)
        {
            // The track's role: the bass track plays a bass, the others a piano.
            var role = track == 2 ? 33 : 0;
            return new(false, role, GmSoundNames.Programs[role], GmBasis.FromTrackRole) { ListModel = model };
        }
        return new(false, program, GmSoundNames.Programs[program], GmBasis.GmProgram) { ListModel = model };
    }

    /// <summary>The GM kit of a kit program: a GM kit number stays, any other gives the standard kit.</summary>
    public static GmMapping Kit(int lsb, int program)
        => program is 0 or 8 or 16 or 24 or 25 or 32 or 40 or 48 or 56 && lsb < 64
            ? new(true, program, "Drum kit", GmBasis.GmKit)
            : new(true, 0, "Drum kit", GmBasis.KitGuessed);

    /// <summary>The GM kit of a drum address: a factory kit by its name (an Oriental kit goes to
    /// <paramref name="orientalKit"/> when the SoundFont has one), else <see cref="Kit(int, int)"/>.</summary>
    public static GmMapping Kit(string? model, int msb, int lsb, int program, int? orientalKit, bool? setCarriesSound)
    {
        if (msb == 120 && lsb < 64 && GmSoundNames.For(msb, lsb, program) is { } name)
        {
            var lower = name.ToLowerInvariant();
            if (orientalKit is { } oriental && (lower.Contains("oriental") || lower.Contains("arabic") || lower.Contains("turkish")))
                return new(true, oriental, name, GmBasis.DocumentedKit) { ListModel = model };
            var kit = KitWords.FirstOrDefault(w => lower.Contains(w.Word));
            return new(true, kit.Word is null ? 0 : kit.Kit, name, GmBasis.DocumentedKit) { ListModel = model };
        }
        return Kit(lsb, program) with { ListModel = model };
    }

    /// <summary>The program of the SoundFont's Oriental kit preset, or null when it has none.</summary>
    public static int? OrientalKitPreset(Sf2Bank? soundFont)
        => soundFont?.Presets.FirstOrDefault(p => p.Bank == 128
            && (p.Name.Contains("Oriental", StringComparison.OrdinalIgnoreCase) || p.Name.Contains("Arabic", StringComparison.OrdinalIgnoreCase)))?.Program;

    private static int? FromName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var lower = name.ToLowerInvariant();
        foreach (var (word, program) in NameWords)
            if (lower.Contains(word)) return program;
        return null;
    }
}
