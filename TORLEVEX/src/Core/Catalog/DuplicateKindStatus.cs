namespace TORLEVEX.Core.Catalog;

// Counts for one category. NotChecked is true when the category has entries but none of
// them could be hashed, so no content comparison ran for it.
public sealed record DuplicateKindStatus(SetCategory Category, int Total, int Compared, int NotRead)
{
    /// <summary>
    /// An empty category gives false, so it is never reported as unchecked.
    /// </summary>
    public bool NotChecked => Total > 0 && Compared == 0;
}
