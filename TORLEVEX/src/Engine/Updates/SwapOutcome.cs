namespace TORLEVEX.Engine.Updates;

/// <summary>How a download-and-swap ended.</summary>
public enum SwapOutcome
{
    /// <summary>
    /// RolledBack is kept apart from NotChanged, so callers can tell those two endings apart.
    /// </summary>
    Updated,
    RolledBack,
    NotChanged
}
