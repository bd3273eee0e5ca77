using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TORLEVEX.Core.Catalog;

namespace TORLEVEX.Core.Explorer;

/// <summary>
/// Bounded, read-only enumeration of on-disk SET / SOLMEREX folders from a chosen
/// library root — the Explorer's SET and SOLMEREX toggles. A deep/wide library is cut
/// off by explicit depth and count limits (with a truncation flag) instead of
/// silently growing without bound.
/// </summary>
public static class SetFolderScanner
{
    /// <summary>
    /// Depth 1 lists only the root's direct children. Depth 2 also looks inside those children that
    /// are not SET/SOLMEREX folders.
    /// </summary>
    public const int DefaultMaxDepth = 2;
    public const int DefaultMaxFolders = 400;
    public const int DefaultMaxItems = 500;

    /// <summary>
    /// Classify a folder name without touching the disk. Returns false for any
    /// name that is not a SET or SOLMEREX folder (by suffix, case-insensitively).
    /// </summary>
    public static bool TryGetKind(string name, out SetFolderKind kind)
    {
        // Set is the value left in kind whenever false is returned.
        kind = SetFolderKind.Set;
        if (string.IsNullOrEmpty(name))
            return false;
        if (name.EndsWith(".SET", StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.EndsWith(".SOLMEREX", StringComparison.OrdinalIgnoreCase))
        {
            kind = SetFolderKind.Solmerex;
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when <paramref name="path"/> should be treated as ONE library folder
    /// rather than a category to scan into: its own name is a .SET/.SOLMEREX folder
    /// (e.g. drilled down to itself), or, when it is not a drive root,
    /// <see cref="SetCatalog.LooksLikeSetRoot"/> accepts it.
    /// </summary>
    public static bool IsLibraryFolder(string path)
    {
        // Trailing separators are trimmed first, because GetFileName of a path ending in a
        // separator returns an empty name and the suffix test would fail.
        if (TryGetKind(Path.GetFileName(path.TrimEnd('\\', '/')), out _))
            return true;

        // Drive roots are never passed to LooksLikeSetRoot, so a root is always scanned as a
        // category.
        return !IsDriveRoot(path) && SetCatalog.LooksLikeSetRoot(path);
    }

    /// <summary>True when <paramref name="path"/> is a filesystem root (C:\).</summary>
    public static bool IsDriveRoot(string path)
    {
        try
        {
            // A path counts as a root only when it equals its own root after resolving, e.g. "C:\"
            // but not "C:\Lib".
            string full = Path.GetFullPath(path);
            return string.Equals(
                Path.GetPathRoot(full), full, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed path is treated as not a root.
            return false;
        }
    }

    /// <summary>
    /// Scan <paramref name="folder"/> for SET/SOLMEREX folders up to
    /// <paramref name="maxDepth"/> sub-levels deep (default 2, default budgets
    /// 400 folders / 500 items), returning them in enumeration order with a
    /// truncation flag. Unreadable directories are skipped, never
    /// thrown. Folders without a .SET/.SOLMEREX suffix are only recursed into while
    /// below the depth limit; reparse points (junctions/symlinks) are not
    /// followed, so circular links cannot loop the scan.
    /// </summary>
    public static SetScanResult Scan(
        string folder, CancellationToken ct = default,
        int maxDepth = DefaultMaxDepth,
        int maxFolders = DefaultMaxFolders,
        int maxItems = DefaultMaxItems) =>
        Scan(folder, OpenChildren, ct, maxDepth, maxFolders, maxItems);

    /// <summary>
    /// Hidden and System folders are skipped and inaccessible entries are ignored. Recursion is
    /// done by Scan one level at a time, not by the enumerator.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        ReturnSpecialDirectories = false,
    };

    private static IEnumerable<DirectoryInfo> OpenChildren(string dir) =>
        new DirectoryInfo(dir).EnumerateDirectories("*", Options);

    /// <summary>
    /// Scanner with an injected child enumerator, so a slow or failing network
    /// share can be simulated off-disk. A partially enumerated directory sets
    /// <see cref="SetScanResult.Truncated"/> instead of throwing.
    /// </summary>
    public static SetScanResult Scan(
        string folder,
        Func<string, IEnumerable<DirectoryInfo>> openChildren,
        CancellationToken ct = default,
        int maxDepth = DefaultMaxDepth,
        int maxFolders = DefaultMaxFolders,
        int maxItems = DefaultMaxItems)
    {
        var items = new List<ExplorerItem>();
        // A blank folder gives an empty result that is not flagged as truncated.
        if (string.IsNullOrWhiteSpace(folder))
            return new SetScanResult(items, Truncated: false, FoldersVisited: 0);

        bool truncated = false;
        int visited = 0;

        try
        {
            // A missing folder is likewise an empty, non-truncated result rather than an error.
            if (!Directory.Exists(folder))
                return new SetScanResult(items, Truncated: false, FoldersVisited: 0);
            ct.ThrowIfCancellationRequested();

            // Explicit library root, not a category to scan into: drilling into
            // one .SET/.SOLMEREX folder must show just that folder rather than an
            // empty result.
            if (IsLibraryFolder(folder))
            {
                // A library folder counts as one visited folder and is not enumerated.
                items.Add(ExplorerItem.FromFileSystemInfo(new DirectoryInfo(folder)));
                return new SetScanResult(items, Truncated: false, FoldersVisited: 1);
            }

            var frontier = new List<string> { folder };
            // Math.Max keeps at least one level, so the root's children are listed even when
            // maxDepth is 0 or negative. No subfolders are queued in that case, because depth <
            // maxDepth is false.
            for (int depth = 1; depth <= Math.Max(1, maxDepth) && frontier.Count > 0 && !truncated; depth++)
            {
                var next = new List<string>();
                foreach (string dir in frontier)
                {
                    ct.ThrowIfCancellationRequested();
                    // Both budgets are checked before a directory is opened, so FoldersVisited
                    // never passes a non-negative maxFolders.
                    if (visited >= maxFolders || items.Count >= maxItems)
                    {
                        truncated = true;
                        break;
                    }
                    visited++;

                    // An I/O error sets truncated through the callback. Items found before the
                    // error are kept, and the check after this loop ends the scan.
                    foreach (DirectoryInfo sub in EnumerateChildren(dir, openChildren, () => truncated = true))
                    {
                        ct.ThrowIfCancellationRequested();
                        // SET/SOLMEREX folders are collected but never descended into.
                        if (TryGetKind(sub.Name, out _))
                        {
                            // Checked per hit, so Items never grows beyond maxItems.
                            if (items.Count >= maxItems)
                            {
                                truncated = true;
                                break;
                            }
                            items.Add(ExplorerItem.FromFileSystemInfo(sub));
                        }
                        else if (depth < maxDepth
                                 && (sub.Attributes & FileAttributes.ReparsePoint) == 0)
                        {
                            // Reparse points are not queued, so junction or symlink cycles cannot
                            // revisit a folder.
                            next.Add(sub.FullName);
                        }
                    }
                    // Once a budget or error trips, the rest of this level and all deeper levels
                    // are abandoned.
                    if (truncated)
                        break;
                }
                frontier = next;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or ArgumentException or NotSupportedException)
        {
            // An error outside the per-directory handling keeps the items collected so far and
            // marks the result truncated. Cancellation is not caught and propagates to the caller.
            truncated = true;
        }

        return new SetScanResult(items, truncated, visited);
    }

    /// <summary>
    /// Enumerate <paramref name="dir"/>'s sub-directories lazily, converting a
    /// mid-enumeration I/O error (network share drop, permission change) into a
    /// truncated pass (<paramref name="onError"/>) so one flaky directory cannot
    /// abort the whole scan.
    /// </summary>
    private static IEnumerable<DirectoryInfo> EnumerateChildren(
        string dir,
        Func<string, IEnumerable<DirectoryInfo>> openChildren,
        Action onError)
    {
        IEnumerator<DirectoryInfo> it;
        try
        {
            // Opening is guarded on its own because C# forbids a yield return inside a try that
            // has a catch. MoveNext is wrapped step by step for the same reason.
            it = openChildren(dir).GetEnumerator();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            onError();
            yield break;
        }

        // The enumerator is disposed even when the caller stops early at a budget limit.
        using (it)
        {
            while (true)
            {
                try
                {
                    if (!it.MoveNext())
                        break;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    onError();
                    break;
                }
                yield return it.Current;
            }
        }
    }
}
