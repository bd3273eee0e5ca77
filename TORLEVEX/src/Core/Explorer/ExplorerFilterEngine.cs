/*
 * Narrows a sequence of explorer items with a filter predicate and a search text, then orders what
 * remains using one comparison. FilterAndSort applies the filter's Matches extension first and
 * MatchesSearch second, copies the survivors into a list, sorts that list in place and returns it
 * as a read-only view.
 */
namespace TORLEVEX.Core.Explorer;

/// <summary>
/// Computes filtered and sorted item collections based on filter, search and sort selections.
/// </summary>
public static class ExplorerFilterEngine
{
    /// <summary>
    /// Checks if an item contains the search term in name, extension, or type.
    /// </summary>
    public static bool MatchesSearch(ExplorerItem item, string? searchQuery)
    {
        // A null, empty or whitespace query matches every item; any other query is trimmed before
        // the case-insensitive substring checks.
        if (string.IsNullOrWhiteSpace(searchQuery)) return true;
        string query = searchQuery.Trim();
        return item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || item.Extension.Contains(query, StringComparison.OrdinalIgnoreCase)
            || item.TypeName.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies both search filters and sorting logic.
    /// </summary>
    public static IReadOnlyList<ExplorerItem> FilterAndSort(
        IEnumerable<ExplorerItem> items,
        string? searchQuery,
        ExplorerFilter filter,
        ExplorerSortColumn sortColumn,
        bool ascending,
        bool foldersFirst = true)
    {
        ArgumentNullException.ThrowIfNull(items);

        var filtered = items
            .Where(item => filter.Matches(item))
            .Where(item => MatchesSearch(item, searchQuery))
            .ToList();

        // This check returns before the direction is applied, so with foldersFirst directories
        // stay above files even when ascending is false.
        Comparison<ExplorerItem> comparison = (a, b) =>
        {
            if (foldersFirst && a.IsDirectory != b.IsDirectory)
            {
                return a.IsDirectory ? -1 : 1;
            }

            int result = sortColumn switch
            {
                ExplorerSortColumn.Name => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
                ExplorerSortColumn.Type => string.Compare(a.TypeName, b.TypeName, StringComparison.OrdinalIgnoreCase),
                ExplorerSortColumn.Size => a.SizeBytes.CompareTo(b.SizeBytes),
                ExplorerSortColumn.DateModified => a.LastWriteTime.CompareTo(b.LastWriteTime),
                _ => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
            };

            // Ties on type, size or date fall back to name order; for example, two 4096-byte files
            // are ordered by name, and that tiebreak is reversed too when descending.
            if (result == 0 && sortColumn != ExplorerSortColumn.Name)
            {
                result = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            }

            return ascending ? result : -result;
        };

        // List.Sort is not stable, so items equal in both the column and the name may come out in
        // any order.
        filtered.Sort(comparison);

        return filtered.AsReadOnly();
    }
}
