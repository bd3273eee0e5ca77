/*
 * Two enums for keyboard model profiles: how well a profile fact is backed by evidence, and what
 * kind of RAM a model has.
 */
namespace TORLEVEX.Core.KeyboardModel;

/// <summary>Evidence confidence for profile facts.</summary>
public enum ProfileVerificationConfidence
{
    UnverifiedOrUnknown,
    CommunityObserved,
    OfficialDocumented,
    DisputedConflictNoted
}

public enum KeyboardRamKind
{
    NoneOrUnknown,
    StandardOnboard,
    Expandable,
    CompressedCapable
}
