namespace TORLEVEX.Core.Editing;

/// <summary>Which automatic bank reference repairs may touch. Explicit
/// auditable repairs use <see cref="Pad"/>; RAM --> KORF uses the graph only
/// after verified copies and rewrites only copied merged-footer refs.</summary>
[Flags]
public enum RemapScopes
{
    /// <summary>
    /// Distinct bits so scopes combine with |; a new scope takes 8 and must be added to All if All
    /// should cover it.
    /// </summary>
    None = 0,
    Style = 1,
    Performance = 2,
    Pad = 4,
    // The staging feature remaps only freshly copied RAM material;
    // a physical KORF slot already owns its registration bank and paths.
    All = Style | Performance | Pad
}
