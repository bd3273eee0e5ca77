namespace TORLEVEX.Core;

/// <summary>
/// Windows paths are folded rather than compared: users, banks and Set files keep whatever capitalisation they
/// were typed in, and "My Studio" is the same library as "MY STUDIO"; an exact match hid those and duplicates.
/// </summary>
public static class Fs
{
    /// <summary>
    /// An unreadable entry throws rather than being skipped, and hidden and system files are
    /// listed.
    /// </summary>
    public static readonly System.IO.EnumerationOptions Ci = new()
    {
        MatchCasing = System.IO.MatchCasing.CaseInsensitive,
        AttributesToSkip = System.IO.FileAttributes.None,
        IgnoreInaccessible = false,
    };
}
