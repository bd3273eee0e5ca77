namespace TORLEVEX.Engine;

/// <summary>Where a save put the SET, the report written for it, and how many files and bytes it holds.</summary>
public sealed record SaveSetResult(string SavedRoot, string? ReportPath, int Files, long Bytes);
