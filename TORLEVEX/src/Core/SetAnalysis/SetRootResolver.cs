/*
 * Locates a .SET container root, meaning a directory that holds a subdirectory named STYLE
 * (compared case-insensitively), or the parent of a directory that is itself named STYLE. Resolve
 * tries the selected item path first and then the current directory; for each one it checks the
 * path directly with EvaluateCandidate and then walks up through its ancestors with SearchUpwards.
 * A path to an existing file is replaced by its containing directory. Filesystem exceptions are
 * caught and returned as InvalidOrInaccessible results, and every failed result carries null
 * paths.
 */
namespace TORLEVEX.Core.SetAnalysis;

/// <summary>
/// Read-only resolver to locate valid .SET container root directories.
/// </summary>
public sealed record SetRootResolutionResult(
    SetRootResolutionStatus Status,
    string? ResolvedRootPath,
    string? StyleDirectoryPath,
    string Message)
{
    /// <summary>
    /// Found with a blank root path still counts as failure.
    /// </summary>
    public bool IsSuccess => Status == SetRootResolutionStatus.Found && !string.IsNullOrWhiteSpace(ResolvedRootPath);
}

public static class SetRootResolver
{
    /// <summary>
    /// Failed results for the selected path are discarded, so when both inputs fail the caller
    /// receives only the generic NotFound message, not the specific reason such as an access error.
    /// </summary>
    public static SetRootResolutionResult Resolve(string? selectedItemPath, string? currentDirectory)
    {
        if (!string.IsNullOrWhiteSpace(selectedItemPath))
        {
            var selectedResult = EvaluateCandidate(selectedItemPath);
            if (selectedResult.IsSuccess)
                return selectedResult;

            // If the direct check failed, the start directory neither contains STYLE nor is a
            // STYLE directory with a parent, so the walk can only succeed at an ancestor.
            var searchResult = SearchUpwards(selectedItemPath);
            if (searchResult.IsSuccess)
                return searchResult;
        }

        if (!string.IsNullOrWhiteSpace(currentDirectory))
        {
            var currentResult = EvaluateCandidate(currentDirectory);
            if (currentResult.IsSuccess)
                return currentResult;

            var searchResult = SearchUpwards(currentDirectory);
            if (searchResult.IsSuccess)
                return searchResult;
        }

        return new SetRootResolutionResult(
            SetRootResolutionStatus.NotFound,
            null,
            null,
            "Не беше намерен валиден .SET контейнер със съдържание STYLE.");
    }

    public static SetRootResolutionResult EvaluateCandidate(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return new SetRootResolutionResult(SetRootResolutionStatus.InvalidOrInaccessible, null, null, "Пътят е празен.");

        try
        {
            if (!Directory.Exists(path))
            {
                if (File.Exists(path))
                {
                    var parentDir = Path.GetDirectoryName(path);
                    // An existing file recurses once on its directory, so C:\Sets\A\STYLE\x.sty
                    // evaluates C:\Sets\A\STYLE, which matches by name and yields the root
                    // C:\Sets\A.
                    return parentDir != null ? EvaluateCandidate(parentDir) : new SetRootResolutionResult(SetRootResolutionStatus.InvalidOrInaccessible, null, null, "Файлът няма родителска папка.");
                }
                return new SetRootResolutionResult(SetRootResolutionStatus.InvalidOrInaccessible, null, null, "Директорията не съществува: " + path);
            }

            var dirInfo = new DirectoryInfo(path);
            var styleDir = FindStyleDirectory(dirInfo);

            if (styleDir != null)
            {
                return new SetRootResolutionResult(
                    SetRootResolutionStatus.Found,
                    dirInfo.FullName,
                    styleDir,
                    "Намерен валиден .SET корен със STYLE поддиректория.");
            }

            // If it IS the STYLE directory itself, we can still assume its parent is the .SET container root
            if (string.Equals(dirInfo.Name, "STYLE", StringComparison.OrdinalIgnoreCase) && dirInfo.Parent != null)
            {
                return new SetRootResolutionResult(
                    SetRootResolutionStatus.Found,
                    dirInfo.Parent.FullName,
                    dirInfo.FullName,
                    "Открит .SET контейнер от вътрешна STYLE поддиректория.");
            }

            return new SetRootResolutionResult(
                SetRootResolutionStatus.NotFound,
                null,
                null,
                "Директорията '" + dirInfo.Name + "' не съдържа папка със стилове (STYLE).");
        }
        catch (Exception ex)
        {
            return new SetRootResolutionResult(SetRootResolutionStatus.InvalidOrInaccessible, null, null, "Грешка при достъп до директорията: " + ex.Message);
        }
    }

    public static SetRootResolutionResult SearchUpwards(string startPath)
    {
        if (string.IsNullOrWhiteSpace(startPath))
            return new SetRootResolutionResult(SetRootResolutionStatus.InvalidOrInaccessible, null, null, "Пътят е празен.");

        try
        {
            // A path that is neither an existing directory nor an existing file gives NotFound
            // here, whereas EvaluateCandidate reports the same input as InvalidOrInaccessible.
            var dir = Directory.Exists(startPath) ? new DirectoryInfo(startPath) : (File.Exists(startPath) ? new FileInfo(startPath).Directory : null);
            if (dir == null)
            {
                return new SetRootResolutionResult(SetRootResolutionStatus.NotFound, null, null, "Невалиден начален път.");
            }

            // Each level checks its own name before its children, so the nearest match wins; the
            // loop ends after the filesystem root, whose Parent is null.
            while (dir != null)
            {
                // A STYLE directory with no parent, such as a drive root, is not matched by name
                // and falls through to the child check.
                if (string.Equals(dir.Name, "STYLE", StringComparison.OrdinalIgnoreCase) && dir.Parent != null)
                {
                    return new SetRootResolutionResult(
                        SetRootResolutionStatus.Found,
                        dir.Parent.FullName,
                        dir.FullName,
                        "Намерен .SET корен при обхождане нагоре.");
                }

                var styleDir = FindStyleDirectory(dir);
                if (styleDir != null)
                {
                    return new SetRootResolutionResult(
                        SetRootResolutionStatus.Found,
                        dir.FullName,
                        styleDir,
                        "Намерен най-близък .SET корен със STYLE директория.");
                }

                dir = dir.Parent;
            }

            return new SetRootResolutionResult(SetRootResolutionStatus.NotFound, null, null, "Не беше открит .SET контейнер в родителските директории.");
        }
        catch (Exception ex)
        {
            return new SetRootResolutionResult(SetRootResolutionStatus.InvalidOrInaccessible, null, null, "Грешка при обхождане на директориите: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the full path of the first immediate subdirectory named STYLE, ignoring case.
    /// Enumeration errors such as denied access are swallowed and treated as no match, so an
    /// unreadable directory never aborts the upward walk.
    /// </summary>
    private static string? FindStyleDirectory(DirectoryInfo dir)
    {
        try
        {
            foreach (var sub in dir.GetDirectories())
            {
                if (string.Equals(sub.Name, "STYLE", StringComparison.OrdinalIgnoreCase))
                    return sub.FullName;
            }
        }
        catch { }

        return null;
    }
}
