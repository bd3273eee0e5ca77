/*
 * Immutable records that carry root-sample choices, held-out note comparisons against roots, and
 * loop-point candidates with their error measures.
 */
using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Sampling;

public sealed record RomRootChoice(int[] Retained, int[] Removed, string Evidence);
public sealed record RomHoldoutComparison(int Note, int Root, RomSimilarity Result);
public sealed record RomHoldoutResult(bool Accepted, int[] MissingNotes, RomHoldoutComparison[] Comparisons,
    string Scope = "Measured held-out keys only; not original ROM metadata");
/// <summary>
/// The Status default labels every loop as unconfirmed unless a caller passes another value.
/// </summary>
public sealed record RomLoopCandidate(int Start, int End, int ContextFrames, double RelativeError, double LevelDriftDb,
    string Status = "Candidate only — listening and long-hold validation required");
