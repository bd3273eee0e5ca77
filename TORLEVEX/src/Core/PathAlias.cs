namespace TORLEVEX.Core;

/// <summary>
/// Path checks that see through links: a folder reached through a symbolic link or junction is
/// the folder it points at.
/// </summary>
public static class PathAlias
{
    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> or lies below it, after
    /// the links of the existing parts of both paths are followed.</summary>
    public static bool IsInsideReal(string path, string root)
        => Editing.SetEditSession.IsInside(Real(path), Real(root));

    /// <summary>Free bytes of the drive holding <paramref name="path"/>; null when they cannot be measured.</summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Real(path));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    // The full path with the deepest existing ancestor replaced by its final link target; the
    // parts below it that do not exist yet are kept as written.
    static string Real(string path)
    {
        string full = Path.GetFullPath(path);
        string? dir = full;
        var tail = new Stack<string>();
        while (dir != null && !Directory.Exists(dir) && !File.Exists(dir))
        {
            tail.Push(Path.GetFileName(dir));
            dir = Path.GetDirectoryName(dir);
        }
        if (dir == null) return full;
        string real = Resolve(dir);
        while (tail.Count > 0) real = Path.Combine(real, tail.Pop());
        return real;
    }

    // Each ancestor is resolved from the top down, so a link anywhere on the way is followed.
    static string Resolve(string existing)
    {
        string? parent = Path.GetDirectoryName(existing);
        string here = parent == null ? existing : Path.Combine(Resolve(parent), Path.GetFileName(existing));
        try
        {
            FileSystemInfo info = Directory.Exists(here) ? new DirectoryInfo(here) : new FileInfo(here);
            return info.LinkTarget != null ? info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? here : here;
        }
        catch (IOException) { return here; }
    }
}
