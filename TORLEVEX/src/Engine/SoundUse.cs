/*
 * Declares an immutable record describing one sound and where it is used.
 */
namespace TORLEVEX.Engine;

/// <summary>
/// As a positional record, equality compares all six values.
/// </summary>
public sealed record SoundUse(string Bank, int Slot, string Name, bool Missing, bool Unsure, string UsedIn);
