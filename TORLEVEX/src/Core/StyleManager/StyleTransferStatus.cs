using TORLEVEX.Core.Format;
using TORLEVEX.Core.Format.Codec;
using TORLEVEX.Core.Format.Graph;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Core.Inventory;
using TORLEVEX.Core.Model;

namespace TORLEVEX.Core.StyleManager;

public enum DependencyEvidenceStatus
{
    /// <summary>A known reference, closure or byte pattern proves relevance.</summary>
    Verified,
    /// <summary>Observed but not semantically resolved; ordinary inventory.</summary>
    Observed,
    /// <summary>No relationship evidence. It is not an error by itself.</summary>
    Unknown
}

/// <summary>
/// CompatibilityUnknown is a status of its own, neither ready nor failed.
/// </summary>
public enum StyleTransferStatus
{
    Ready,
    MissingDependencies,
    CompatibilityUnknown,
    ValidationFailed,
    ReadyToMerge
}

public enum StyleSlotConfidence
{
    /// <summary>
    /// Empty is first, so it is the default value (0) of an unset field.
    /// </summary>
    Empty,
    TableIndexed,
    SequentialChunk,
    Candidate
}

public enum StyleCollisionKind
{
    /// <summary>Another entry owns one or more slots of the source style.</summary>
    SlotOccupied,
    /// <summary>
    /// NameExists is a name clash, separate from the slot ownership covered by SlotOccupied.
    /// </summary>
    NameExists
}

/// <summary>Where the keyboard model used for a transfer came from.</summary>
public enum TransferModelSource
{
    /// <summary>
    /// Unknown is first, so it is the default value (0) when no source was recorded.
    /// </summary>
    Unknown,
    ReliablyDetected,
    UserSelected
}
