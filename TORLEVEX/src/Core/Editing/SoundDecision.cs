namespace TORLEVEX.Core.Editing;

/// <summary>One final PCG/KMP action. It is also the exact receipt row:
/// source role, storage, target and whether an existing target may be kept.</summary>
public enum SoundDecision
{
    /// <summary>
    /// AlreadyInTarget is the zero value, so an unset decision reads as already satisfied.
    /// </summary>
    AlreadyInTarget,
    CopySameSlot,
    CopyNewSlot,
    UseIdenticalSlot,
    MissingInSource,
    NoFreeSlot,
    UnmappedBank,
    TargetBankMissing
}
