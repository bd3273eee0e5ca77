using TORLEVEX.Core.SetAnalysis;

namespace TORLEVEX.Core.Explorer;

/// <summary>
/// Discovers valid KORG library content directly on the desktop ("direct desktop set" scenario).
/// </summary>
public static class DesktopSetDiscoveryService
{
    /// <summary>
    /// Scans the desktop directory and returns all directories matching the <c>*.SET</c> pattern that
    /// pass set root validation (e.g. placed directly by the user on the desktop).
    /// </summary>
    public static IReadOnlyList<ExplorerItem> DiscoverDirectDesktopSets(string? desktopPath = null)
    {
        // The desktop lookup can yield an empty path. That gives an empty list below.
        string target = desktopPath ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(target) || !Directory.Exists(target))
        {
            return Array.Empty<ExplorerItem>();
        }

        var results = new List<ExplorerItem>();

        try
        {
            var dirInfo = new DirectoryInfo(target);
            var setDirs = dirInfo.GetDirectories("*.SET", SearchOption.TopDirectoryOnly);

            foreach (var setDir in setDirs)
            {
                // Hidden folders are never offered, even when valid.
                if ((setDir.Attributes & FileAttributes.Hidden) != 0) continue;

                // Only folders that pass set-root evaluation are listed.
                var eval = SetRootResolver.EvaluateCandidate(setDir.FullName);
                if (eval.IsSuccess)
                {
                    results.Add(ExplorerItem.FromFileSystemInfo(setDir));
                }
            }
        }
        catch
        {
            // Any failure during the scan drops partial results and returns an empty list.
            return Array.Empty<ExplorerItem>();
        }

        // The result is ordered by name, ignoring case.
        return results.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
