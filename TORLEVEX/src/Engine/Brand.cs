namespace TORLEVEX.Engine;

/// <summary>
/// Single source of truth for the application identity. Every surface that names the
/// app — window title, about dialog, operation strings, and the per-user data folder —
/// reads these constants so the codebase is grepped in one place, not find-and-replaced
/// across dozens of strings. Not a user-facing setting; changing <see cref="DataFolder"/>
/// relocates the local data directory.
/// </summary>
public static class Brand
{
    /// <summary>Primary product name for UI and operation text.</summary>
    public const string Name = "Korg Set Manager";

    /// <summary>
    /// Folder name under <c>%LOCALAPPDATA%</c>. Stable on purpose: renaming it would strand
    /// every existing install's history, journal and settings.
    /// </summary>
    public const string DataFolder = "KorgSetManager";
}
