using System.Collections.Generic;

namespace TORLEVEX.Desktop;

/// <summary>
/// The user's choices kept between runs (settings.json beside the recent list). Every change is
/// saved at once.
/// </summary>
public static class UserSettings
{
    private const string FileName = "settings.json";

    /// <summary>The stored form.</summary>
    private sealed class Data
    {
        public string? Theme { get; set; }
        public string? Language { get; set; }
        public string? OutputFolder { get; set; }
        public string? RamModel { get; set; }
        public Dictionary<string, int> RamChoices { get; set; } = new();
    }

    private static Data? _data;
    private static Data Current => _data ??= AppFiles.Read<Data>(FileName) ?? new Data();

    private static void Save() => AppFiles.Write(FileName, Current);

    /// <summary>"dark" or "light".</summary>
    public static string? Theme { get => Current.Theme; set { Current.Theme = value; Save(); } }

    /// <summary>The language code chosen in the main window; normalised when read at start.</summary>
    public static string? Language { get => Current.Language; set { Current.Language = value; Save(); } }

    /// <summary>The folder a SET was last saved into, or null.</summary>
    public static string? OutputFolder { get => Current.OutputFolder; set { Current.OutputFolder = value; Save(); } }

    /// <summary>The display name of the keyboard model last chosen for the memory bar.</summary>
    public static string? RamModel { get => Current.RamModel; set { Current.RamModel = value; Save(); } }

    /// <summary>The sample memory (MB) chosen for a model family, or null for the model's default.</summary>
    public static int? RamChoiceMb(string familyCode) =>
        Current.RamChoices.TryGetValue(familyCode, out var mb) ? mb : null;

    /// <summary>Keeps the sample memory chosen for a model family; null goes back to the default.</summary>
    public static void SetRamChoiceMb(string familyCode, int? mb)
    {
        if (mb is { } value) Current.RamChoices[familyCode] = value;
        else Current.RamChoices.Remove(familyCode);
        Save();
    }
}
