using System;
using System.Collections.Generic;
using System.Linq;
using TORLEVEX.Core.Catalog;

namespace TORLEVEX.Core.Explorer;

/// <summary>
/// Select SET and/or SOLMEREX folder rows from the generic Explorer list and order them
/// by name — the testable core behind the SET/SOLMEREX toggles. Network-free; the UI
/// just binds the returned items.
/// </summary>
public static class SetExplorerFilter
{
    /// <summary>
    /// Folder type from its name suffix. Anything that is not a <c>.SOLMEREX</c> folder
    /// is treated as an ordinary <c>.SET</c> folder (the conservative default).
    /// </summary>
    public static SetFolderKind KindOf(ExplorerItem item) =>
        SetFolderScanner.TryGetKind(item.Name, out SetFolderKind kind) ? kind : SetFolderKind.Set;

    /// <summary>
    /// Directories that are SET or SOLMEREX folders, optionally narrowed by
    /// <paramref name="search"/> (case-insensitive Name contains), then sorted by
    /// Name. At least one of <paramref name="includeSet"/> /
    /// <paramref name="includeSolmerex"/> should be true, or the result is always
    /// empty.
    /// </summary>
    public static IReadOnlyList<ExplorerItem> Apply(
        IEnumerable<ExplorerItem> items,
        string? search,
        bool includeSet,
        bool includeSolmerex,
        bool sortByName = true)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A null search and a whitespace-only search both mean no name filter.
        string query = search?.Trim() ?? "";
        // Only directories pass. KindOf sends every non-SOLMEREX directory, even one without a .SET
        // suffix, to the includeSet toggle.
        var list = items
            .Where(i => i.IsDirectory && (KindOf(i) == SetFolderKind.Set ? includeSet : includeSolmerex))
            .Where(i => query.Length == 0
                     || i.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (sortByName)
            list.Sort((a, b) =>
            {
                // Equal names, such as the same folder under different parents, fall back to
                // FullPath so the order is repeatable. List.Sort itself is not stable.
                int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.FullPath, b.FullPath, StringComparison.OrdinalIgnoreCase);
            });
        return list;
    }

    /// <summary>
    /// (Sets, Solmerex) folder counts from a mixed listing. Non-directories are
    /// not counted by either.
    /// </summary>
    public static (int Sets, int Solmerex) Count(IEnumerable<ExplorerItem> items)
    {
        int solmerex = items.Count(i => i.IsDirectory && KindOf(i) == SetFolderKind.Solmerex);
        // Every directory counts as a set unless it is SOLMEREX, matching KindOf's default, so plain
        // folders land in Sets.
        int sets = items.Count(i => i.IsDirectory) - solmerex;
        return (sets, solmerex);
    }
}
