using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Reports;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Engine;

/// <summary>
/// Saves a working copy: the whole SET is copied under the name the user chose into a folder
/// outside every SET, each file read back and compared before the save counts.
/// </summary>
public static class SetSaveService
{
    /// <summary>The name the save dialog offers: the working copy's name without its
    /// <c>_KS_</c> stamp and extension.</summary>
    public static string SuggestedName(string workRoot) => SetEditSession.BaseName(workRoot);

    /// <summary>The folder name the saved SET gets: the trimmed name with the working copy's
    /// extension (.SOLMEREX or .SET); null, with the problem, for a name that cannot be used.</summary>
    public static string? FinalName(string workRoot, string name, out string? problem)
    {
        problem = NewSetService.NameProblem(name);
        if (problem != null) return null;
        bool solmerex = string.Equals(Path.GetExtension(workRoot.TrimEnd('\\', '/')), ".SOLMEREX", StringComparison.OrdinalIgnoreCase);
        return name.Trim() + (solmerex ? ".SOLMEREX" : ".SET");
    }

    /// <summary>Why the working copy cannot be saved as <paramref name="name"/> in
    /// <paramref name="folder"/>, or null. The folder must exist and lie in no SET, in none of
    /// <paramref name="openRoots"/> and not in the working copy; the saved SET must not exist yet.</summary>
    public static string? Refusal(string workRoot, string folder, string name, IEnumerable<string> openRoots)
    {
        if (string.IsNullOrWhiteSpace(folder)) return "Choose the folder.";
        string full;
        try { full = Path.GetFullPath(folder); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return "This folder cannot be used: " + ex.Message; }
        if (!Directory.Exists(full)) return "This folder does not exist.";
        if (WriteGuard.InsideSetRefusal(full) is { } inside) return inside;
        foreach (string root in openRoots.Append(workRoot))
            if (SetEditSession.IsInside(full, root))
                return "The folder must not be inside an open SET or the work folder: " + root;
        if (FinalName(workRoot, name, out string? problem) is not { } finalName) return problem;
        string target = Path.Combine(full, finalName);
        if (Directory.Exists(target) || File.Exists(target)) return "There is already a SET with this name: " + target;
        return null;
    }

    /// <summary>
    /// Save the working copy <paramref name="set"/> as <paramref name="name"/> in
    /// <paramref name="folder"/>, with an HTML report beside it when <paramref name="withReport"/>.
    /// Nothing is left behind when a file cannot be copied or does not read back the same.
    /// </summary>
    public static SaveSetResult Save(OpenedSet set, string folder, string name, bool withReport,
        IReadOnlyList<string> openRoots)
    {
        LicenceGate.EnsureLicensed();
        return SaveChecked(set.Root, folder, name, openRoots,
            withReport ? saved => SetContentReport.ToHtml(ReportService.Build(OpenedSet.Open(saved))) : null);
    }

    // The save behind the licence check; report gives the report's text for the saved root.
    internal static SaveSetResult SaveChecked(string workRoot, string folder, string name,
        IReadOnlyList<string> openRoots, Func<string, string>? report)
    {
        if (Refusal(workRoot, folder, name, openRoots) is { } refusal)
            throw new InvalidOperationException(refusal);
        string saved = Path.Combine(Path.GetFullPath(folder), FinalName(workRoot, name, out _)!);
        int files = 0;
        long bytes = 0;
        Directory.CreateDirectory(saved);
        try
        {
            foreach (string src in Directory.EnumerateFiles(workRoot, "*", SearchOption.AllDirectories))
            {
                string dst = Path.Combine(saved, Path.GetRelativePath(workRoot, src));
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(src, dst);
                if (SetEditSession.Sha(src) != SetEditSession.Sha(dst))
                    throw new IOException("The copy does not read back the same: " + Path.GetRelativePath(workRoot, src));
                files++;
                bytes += new FileInfo(dst).Length;
            }
            // Empty folders (banks not filled yet) are part of the SET too.
            foreach (string dir in Directory.EnumerateDirectories(workRoot, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(saved, Path.GetRelativePath(workRoot, dir)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The half-made SET goes, so a failed save leaves nothing that looks like a SET.
            try { Directory.Delete(saved, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw new IOException("The SET was not saved: " + e.Message, e);
        }
        string? reportPath = null;
        if (report != null)
        {
            // The report stands beside the SET, never inside it: it would change what it counts.
            reportPath = saved.TrimEnd('\\', '/') + "_report.html";
            File.WriteAllText(reportPath, report(saved), new System.Text.UTF8Encoding(true));
        }
        return new SaveSetResult(saved, reportPath, files, bytes);
    }

}
