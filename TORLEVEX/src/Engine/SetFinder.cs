namespace TORLEVEX.Engine;

/// <summary>
/// Searches a volume for SETs (Pa4X/Pa5X) for the picker: goes down the directory tree until it finds each one.
/// Cancellable at every step and bounded; ignores Windows, hidden folders and known junk.
/// </summary>
public static class SetFinder
{
    /// <summary>Depth ~4 covers external drives with several levels.</summary>
    public const int DefaultDepth = 4;
    /// <summary>A reasonable number of SETs on an external drive.</summary>
    public const int DefaultMax = 500;

    private static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "AppData",
        "System Volume Information", "node_modules", "$Recycle.Bin",
    };

    /// <summary>True when the path denotes a SOLMEREX set folder (a folder whose name ends in ".SOLMEREX").</summary>
    public static bool IsSolmerex(string path) =>
        path.TrimEnd('\\', '/').EndsWith(".SOLMEREX", StringComparison.OrdinalIgnoreCase);

    /// <summary>Name ending in .SET or .SOLMEREX, or a folder with STYLE plus PCM or SOUND (several copies of one set on a drive
    /// come out as several entries, each one openable).</summary>
    public static bool IsSetFolder(string dir)
    {
        // Trailing separators are trimmed so "Show.SET\" still matches by name.
        string trimmedPath = dir.TrimEnd('\\', '/');
        if (trimmedPath.EndsWith(".SET", StringComparison.OrdinalIgnoreCase))
            return true;

        if (IsSolmerex(trimmedPath))
            return true;

        return Directory.Exists(Path.Combine(dir, "STYLE"))
            && (Directory.Exists(Path.Combine(dir, "PCM")) /* Pa5X */
                || Directory.Exists(Path.Combine(dir, "SOUND")) /* Pa4X */);
    }

    /// <summary>Looks for SETs under <paramref name="root"/> and calls <paramref name="found"/> for each one.</summary>
    public static void Find(string root, Action<string> found, CancellationToken ct,
        int maxDepth = DefaultDepth, int maxResults = DefaultMax)
    {
        int count = 0;

        void Walk(string dir, int depth)
        {
            List<string> subdirs;
            try
            {
                // Enumeration order is not fixed by the file system, so sorting keeps results in
                // the same order on every run.
                subdirs = Directory.EnumerateDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder is skipped and the rest of the walk goes on.
                return;
            }

            foreach (string d in subdirs)
            {
                // Cancellation throws OperationCanceledException out of Find and the whole
                // recursion.
                ct.ThrowIfCancellationRequested();
                // Returning leaves only this level, but every outer level checks the same count
                // before its next entry, so the walk stops everywhere.
                if (count >= maxResults)
                    return;
                string name = Path.GetFileName(d);
                if (name.StartsWith('$') || name.StartsWith('.') || Skip.Contains(name))
                    continue;

                // A set folder is reported and not entered, so sets nested inside a set are never
                // found.
                if (IsSetFolder(d))
                {
                    count++;
                    found(d);
                }
                else if (depth + 1 < maxDepth)
                {
                    Walk(d, depth + 1);
                }
            }
        }

        Walk(root, 0);
    }
}
