using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Engine;

/// <summary>
/// The destination rules every write shares: nothing is written inside a SET, and nothing lands
/// inside the SETs being read.
/// </summary>
public static class WriteGuard
{
    /// <summary>Why nothing may be written into <paramref name="folder"/> because it, or a folder
    /// above it, is a SET; null when it is not inside any SET.</summary>
    public static string? InsideSetRefusal(string folder)
    {
        string? dir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrEmpty(dir)) dir = Path.GetFullPath(folder);
        for (; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            string ext = Path.GetExtension(dir);
            bool setName = ext.Equals(".SET", StringComparison.OrdinalIgnoreCase)
                           || ext.Equals(".SOLMEREX", StringComparison.OrdinalIgnoreCase);
            if (setName || (Directory.Exists(dir) && SetCatalog.LooksLikeSetRoot(dir)))
                return $"This folder is inside the SET {dir}. Nothing is written inside a SET: choose a folder outside it.";
        }
        return null;
    }

    /// <summary>
    /// Run a write that makes a new SET in <paramref name="outputParent"/>, after the licence
    /// check and the destination rules: the parent may be neither inside a SET being read nor
    /// inside any other SET.
    /// </summary>
    public static CopyResult Run(Func<OutputOptions, SetEditResult> apply, string outputParent,
        string? outputName, IEnumerable<string> readRoots)
    {
        LicenceGate.EnsureLicensed();
        ArgumentNullException.ThrowIfNull(apply);
        string outParent = Path.GetFullPath(outputParent);
        // Defense in depth behind the UI's checks: a write must never land in a SET it is reading from.
        if (readRoots.Any(r => SetEditSession.IsInside(outParent, r)))
            throw new InvalidOperationException("The output folder must not be inside a SET that is being read.");
        // A non-null refusal text becomes the exception message unchanged.
        if (InsideSetRefusal(outParent) is { } refusal)
            throw new InvalidOperationException(refusal);
        var result = apply(new OutputOptions(OutputMode.NewFolder, outParent, outputName));
        return new CopyResult(result.Success, result.OutputRoot, result.ReportPath, result.ChangedFiles, result.Issues);
    }
}
