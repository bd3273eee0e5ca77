namespace TORLEVEX.Core.SetAnalysis;

/// <summary>How a set root path resolved.</summary>
public enum SetRootResolutionStatus
{
    Found,
    NotFound,
    /// <summary>
    /// Ambiguous means more than one candidate root, not a failure to find one.
    /// </summary>
    Ambiguous,
    InvalidOrInaccessible
}
