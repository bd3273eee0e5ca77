namespace TORLEVEX.Core.Explorer;

/// <summary>
/// Resolves available destination pane actions when a file or directory is dropped via Explorer drag-and-drop.
/// </summary>
public static class DragDropValidator
{
    /// <summary>
    /// Validates a physical OS file path or directory path that was dropped.
    /// </summary>
    public static DropValidationResult ValidatePath(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            // A failed result with an empty path, so callers always get a result object.
            return new DropValidationResult(string.Empty, DropActionType.InvalidOrMissing, "The dropped path is empty or invalid.", false);
        }

        // Surrounding whitespace is trimmed first and then quote marks, so '"My.SET"' becomes
        // My.SET. Whitespace inside the quotes remains.
        string path = rawPath.Trim().Trim('"', '\'');

        try
        {
            // Directories are checked first, so a folder named *.STY is opened, not inspected.
            if (Directory.Exists(path))
            {
                // The .SET suffix changes only the message. The action is OpenFolder either way.
                string typeSuffix = path.EndsWith(".SET", StringComparison.OrdinalIgnoreCase) ? "KORG SET Folder" : "Folder";
                return new DropValidationResult(path, DropActionType.OpenFolder, $"Valid {typeSuffix}: Open directory in explorer.", true);
            }

            if (File.Exists(path))
            {
                string extension = Path.GetExtension(path);
                // Only .STY files are inspected. Every other existing file, KORG or not, is just
                // selected.
                if (extension.Equals(".STY", StringComparison.OrdinalIgnoreCase))
                {
                    return new DropValidationResult(path, DropActionType.InspectSty, "Valid KORG Style (.STY) file: Inspect structure.", true);
                }
                return new DropValidationResult(path, DropActionType.SelectFile, $"Valid file ({extension}): Select file in parent folder.", true);
            }

            return new DropValidationResult(path, DropActionType.InvalidOrMissing, $"Path does not exist on disk: {path}", false);
        }
        catch (Exception ex)
        {
            // Exceptions become a failed result instead of propagating to the drop handler.
            return new DropValidationResult(path, DropActionType.InvalidOrMissing, $"Error validating dropped path: {ex.Message}", false);
        }
    }

    /// <summary>
    /// Validates a collection of paths and returns valid read-only actions.
    /// </summary>
    public static IReadOnlyList<DropValidationResult> ValidatePaths(IEnumerable<string>? paths)
    {
        if (paths == null)
        {
            // A null sequence gives an empty list rather than throwing.
            return Array.Empty<DropValidationResult>();
        }

        // One result per input, in input order, failures included. ToList validates every path
        // now, not on each enumeration.
        return paths.Select(ValidatePath).ToList().AsReadOnly();
    }
}
