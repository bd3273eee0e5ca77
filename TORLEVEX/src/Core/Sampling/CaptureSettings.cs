/*
 * Holds the settings for sampling presets over MIDI: output format, note range or explicit note
 * list, velocity layers, timing limits, silence detection and controller values, each with an
 * init-only default. Validate checks every field against fixed ranges and throws the same
 * InvalidDataException message for any failure. HoldFor and NotesFor then derive a preset's hold
 * time and note list from these settings and the preset's OneShot flag and Category. NotesFor
 * takes a modulus by Step, so Validate should run first: a Step of 0 would throw
 * DivideByZeroException.
 */
using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Sampling;

public sealed record CaptureSettings
{
    public CaptureFormat Format { get; init; } = new(48000, 24, 2);
    public int LowNote { get; init; } = 24;
    public int HighNote { get; init; } = 108;
    public int Step { get; init; } = 3;
    /// <summary>
    /// When this array is empty, NotesFor falls back to the LowNote..HighNote range thinned by
    /// Step; when it is not empty, it replaces that range for presets that are not one-shot.
    /// </summary>
    public int[] ExplicitNotes { get; init; } = [];
    public int[] Velocities { get; init; } = [32, 64, 96, 127];
    public int Repetitions { get; init; } = 1;
    public int MidiChannel { get; init; } = 0;
    public int NoteOffVelocity { get; init; } = 0;
    public int ProgramDelayMs { get; init; } = 500;
    public int PreRollMs { get; init; } = 200;
    public int HoldMs { get; init; } = 4000;
    public int PadHoldMs { get; init; } = 8000;
    public int DrumHoldMs { get; init; } = 100;
    public int MinReleaseMs { get; init; } = 500;
    public int MaxReleaseMs { get; init; } = 8000;
    public int SilenceWindowMs { get; init; } = 500;
    public int GapMs { get; init; } = 250;
    public double SilenceDb { get; init; } = -60;
    public int Retries { get; init; } = 1;
    public int MaxConsecutiveSilent { get; init; } = 24;
    /// <summary>
    /// With WhenWritingDefault, each of these flags is left out of serialized JSON while it is
    /// false, so only flags that are switched on appear in the output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool EndHeldNoteWhenSilent { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool KeepFullHoldOnSilenceTimeout { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool EndHeldNoteOnStableTail { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RetainHeldTailForReview { get; init; }
    /// <summary>
    /// Keys are controller numbers and values are the levels to send. Validate limits keys to
    /// 1..119, excluding 32, and values to 0..127.
    /// </summary>
    public Dictionary<int,int> Controllers { get; init; } = new() { [1]=0,[7]=127,[11]=127,[64]=0,[66]=0,[67]=0 };
    public void Validate()
    {
        // The format is checked before any other rule, so a bad format is reported even when other
        // fields are also invalid.
        Format.Validate();
        if (LowNote is < 0 or > 127 || HighNote is < 0 or > 127 || LowNote > HighNote) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (Step < 1 || Step > 12) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        // Duplicates are found by comparing the distinct count with the length. For example, [60,
        // 60] gives 1 against 2 and is rejected.
        if (ExplicitNotes.Any(n => n is < 0 or > 127) || ExplicitNotes.Distinct().Count() != ExplicitNotes.Length) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (Velocities.Length is < 1 or > 16) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        // Zero is excluded because a MIDI note-on with velocity 0 acts as a note-off.
        if (Velocities.Any(v => v is < 1 or > 127) || Velocities.Distinct().Count() != Velocities.Length) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (Repetitions is < 1 or > 16) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (MidiChannel is < 0 or > 15) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (NoteOffVelocity is < 0 or > 127) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (ProgramDelayMs is < 50 or > 10000) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (PreRollMs is < 50 or > 5000) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (HoldMs is < 50 or > 120000) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (PadHoldMs is < 50 or > 120000) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (DrumHoldMs is < 10 or > 10000) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (MinReleaseMs < 0 || MaxReleaseMs < MinReleaseMs || MaxReleaseMs > 120000) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (SilenceWindowMs is < 100 or > 10000) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (GapMs is < 0 or > 10000) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        // The IsFinite check is needed because NaN fails both range comparisons and would
        // otherwise pass.
        if (!double.IsFinite(SilenceDb) || SilenceDb is < -100 or > -20) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (Retries is < 0 or > 3) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (MaxConsecutiveSilent is < 1 or > 1024) throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
        if (Controllers.Any(c => c.Key is < 1 or > 119 || c.Key == 32 || c.Value is < 0 or > 127))
            throw new InvalidDataException("Invalid capture settings. Check MIDI values, note range, velocities and timing limits.");
    }
    /// <summary>
    /// OneShot is tested first, so a one-shot preset whose category contains "Pad" still gets
    /// DrumHoldMs. The "Pad" match ignores case and can sit anywhere in the category.
    /// </summary>
    public int HoldFor(FactoryPreset preset) => preset.OneShot ? DrumHoldMs : preset.Category.Contains("Pad", StringComparison.OrdinalIgnoreCase) ? PadHoldMs : HoldMs;
    public int[] NotesFor(FactoryPreset preset)
    {
        // One-shot presets always get all 128 notes, whatever the range or explicit list says.
        if (preset.OneShot) return Enumerable.Range(0,128).ToArray();
        if (ExplicitNotes.Length > 0) return ExplicitNotes.Order().ToArray();
        // Walking from LowNote keeps every Step-th note, then HighNote is appended so the top note
        // is always sampled. With 24..108 and Step 5 the result is 24, 29, …, 104, 108. With Step
        // 3, 108 is already in the list, and Distinct drops the appended copy.
        return Enumerable.Range(LowNote, HighNote-LowNote+1).Where(n=>(n-LowNote)%Step==0).Append(HighNote).Distinct().ToArray();
    }
}
/// <summary>
/// The arrays are held by reference, so changing them after construction also changes this record's
/// contents.
/// </summary>
public sealed record PresetCaptureGrid(string PresetId, int[] Roots, int[] Velocities);
