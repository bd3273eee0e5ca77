/*
 * Records for a versioned proof of a hashed plan, with each branch's left and right levels and
 * spectrum similarity.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TORLEVEX.App.Sampling;

public sealed record SelectorComparison(double LeftDb,double RightDb,double SpectrumSimilarity);
public sealed record PackedSelectorProof(int Version,string PlanHash,DateTimeOffset CheckedUtc,
 SelectorComparison[] Branches);
