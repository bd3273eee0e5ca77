using System.Linq;
using TORLEVEX.Core.Catalog;

namespace TORLEVEX.Core.Explorer;

/// <summary>
/// What the Explorer shows per SET folder: counts and size, read from its
/// <see cref="SetCatalog"/>. A count is null when one of its banks is invalid.
/// <see cref="Problem"/> is null when the SET read cleanly.
/// </summary>
public sealed record SetSummary(
    string Path,
    int? Styles,
    int? Performances,
    int? Pads,
    int? Sounds,
    int? PcmFiles,
    long? TotalBytes,
    bool IsSolmerex,
    string? Problem)
{
    /// <summary>Only the folder name survived — the bank files could not be read at all.</summary>
    public static SetSummary Unreadable(string path, string problem)
        => new(path, null, null, null, null, null, null, IsSolmerex: false, problem);

    public static SetSummary FromCatalog(SetCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        return new SetSummary(
            catalog.RootPath,
            CountOf(catalog, SetCategory.Style),
            CountOf(catalog, SetCategory.Performance),
            CountOf(catalog, SetCategory.Pad),
            CountOf(catalog, SetCategory.Sound),
            catalog.PcmFileCount,
            catalog.TotalBytes,
            catalog.IsSolmerex,
            null);
    }

    /// <summary>
    /// Any invalid bank in the category makes its count null, so a partial count never passes for
    /// the whole. A category with no banks still gets its EntryCount.
    /// </summary>
    private static int? CountOf(SetCatalog catalog, SetCategory category)
        => catalog.GetBanks(category).Any(b => !b.IsValid) ? null : catalog.EntryCount(category);

    /// <summary>Load a SET folder's catalog and summarize it, or report why it could not be read.</summary>
    public static SetSummary Read(string path, CancellationToken ct = default)
    {
        try
        {
            // Cancellation is checked before and after the load. The OperationCanceledException it
            // throws is not in the filter below, so it reaches the caller.
            ct.ThrowIfCancellationRequested();
            SetSummary summary = FromCatalog(SetCatalog.Load(path, ct));
            ct.ThrowIfCancellationRequested();
            return summary;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or InvalidDataException or ArgumentException)
        {
            // Only the listed exception types become an unreadable summary. Any other exception
            // propagates.
            return Unreadable(path, ex.Message);
        }
    }
}
