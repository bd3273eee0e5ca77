/*
 * Holds the checked health of one catalog entry: an overall status plus one line per dependency,
 * with counts of its missing and unknown lines.
 */
namespace TORLEVEX.Core.Catalog;

public sealed record HealthLine(string Relation, string Target, HealthStatus Status, string Note);

public sealed record EntryHealth(HealthStatus Status, IReadOnlyList<HealthLine> Lines)
{
    public int MissingCount => Lines.Count(l => l.Status == HealthStatus.Missing);

    /// <summary>Shared marker for an entry whose health was not checked.</summary>
    public static readonly EntryHealth NotChecked = new(HealthStatus.NotChecked, Array.Empty<HealthLine>());

    public int UnknownCount => Lines.Count(l => l.Status == HealthStatus.Unknown);
}
