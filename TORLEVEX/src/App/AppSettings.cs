using System.IO;

namespace TORLEVEX.App;

/// <summary>Uživatelské nastavení manažera; jedna sdílená instance pro celý proces.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// One shared instance; Use replaces it for every later Load caller.
    /// </summary>
    private static AppSettings _current = new();

    /// <summary>Aktuální nastavení; bez dosazení <see cref="Use"/> vrací výchozí.</summary>
    public static AppSettings Load() => _current;

    /// <summary>Dosadí nastavení, které <see cref="Load"/> vrací po celou dobu procesu.</summary>
    public static void Use(AppSettings settings) => _current = settings ?? throw new ArgumentNullException(nameof(settings));

    /// <summary>Adresář dat pod složkou <paramref name="folder"/>. Přebíjí ho neprázdná proměnná
    /// prostředí <c>TORLEVEX_DATA</c>, aby se dalo testovat bez ovlivnění reálného profilu.</summary>
    internal static string DataRoot(Environment.SpecialFolder folder)
    {
        // An empty value counts as unset; an override is used as given, without the
        // "KorgSetManager" subfolder.
        string? overrideRoot = Environment.GetEnvironmentVariable("TORLEVEX_DATA");
        return string.IsNullOrEmpty(overrideRoot)
            ? Path.Combine(Environment.GetFolderPath(folder), "KorgSetManager")
            : overrideRoot;
    }

    /// <summary>Velikost bufferu přehrávání ve vzorcích (frames).</summary>
    public int PlaybackBufferFrames { get; set; } = 512;
}
