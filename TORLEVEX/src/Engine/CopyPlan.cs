/*
 * Describes a request to copy slots from a bank in one opened set into another, and the dry-run
 * plan built from it. A plan holds per-slot lines, warnings, errors and a deferred apply delegate.
 * With returns a new plan carrying the model-compatibility verdict, and Run applies the plan with
 * chosen output options.
 */
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;

namespace TORLEVEX.Engine;

public sealed record CopyRequest(
    OpenedSet Source, SetCategory Category, string SourceBankRel,
    IReadOnlyList<int> Slots,
    OpenedSet Target, string TargetBankRel,
    int StartSlot,
    bool BringSounds = true,
    bool Overwrite = false);

public sealed record CopyLine(
    int SourceSlot, string Name, int TargetSlot, string? Overwrites,
    IReadOnlyList<string> Notes);

public sealed record CopyResult(
    bool Success, string? OutputRoot, string? ReportPath,
    IReadOnlyList<string> ChangedFiles, IReadOnlyList<string> Issues);

/// <summary>Cross-model compatibility: a refusal or a warning for the copy.</summary>
public sealed record CopyCompatibility(
    CopyModelMatch Match, string? Refusal, string? Warning);

/// <summary>A dry-run copy. The lines are the plan; <see cref="Run"/> applies it.</summary>
public sealed class CopyPlan
{
    /// <summary>
    /// Captured at construction and kept unchanged by With, so every derived plan applies the same
    /// work.
    /// </summary>
    private readonly Func<OutputOptions, SetEditResult> _apply;

    internal CopyPlan(string pipeline, string? sourceRoot, string? targetRoot,
        IReadOnlyList<CopyLine> lines, IReadOnlyList<string> warnings,
        IReadOnlyList<string> errors, bool includesSamples,
        long? newSampleBytes, Func<OutputOptions, SetEditResult> apply)
    {
        Pipeline = pipeline;
        SourceRoot = sourceRoot;
        TargetRoot = targetRoot;
        Lines = lines;
        Warnings = warnings;
        Errors = errors;
        IncludesSamples = includesSamples;
        NewSampleBytes = newSampleBytes;
        _apply = apply;
    }

    public string Pipeline { get; }
    public string? SourceRoot { get; }
    public string? TargetRoot { get; }
    public IReadOnlyList<CopyLine> Lines { get; }
    public IReadOnlyList<string> Warnings { get; }
    public IReadOnlyList<string> Errors { get; }
    public bool IncludesSamples { get; }
    public long? NewSampleBytes { get; }
    public CopyModelMatch ModelMatch { get; private init; }

    /// <summary>
    /// Builds a new plan and leaves this one unchanged; a refusal or warning is put ahead of the
    /// existing entries, so it is listed first.
    /// </summary>
    internal CopyPlan With(CopyCompatibility c) => new(
        Pipeline, SourceRoot, TargetRoot, Lines,
        c.Warning is null ? Warnings : [c.Warning, .. Warnings],
        c.Refusal is null ? Errors : [c.Refusal, .. Errors],
        IncludesSamples, NewSampleBytes, _apply)
    { ModelMatch = c.Match };

    /// <summary>
    /// One refusal added by With is enough to make this false, and so is a plan with no lines, even
    /// if it has no errors.
    /// </summary>
    public bool CanApply => Errors.Count == 0 && Lines.Count > 0;

    /// <summary>
    /// Passes the options straight to the stored delegate without consulting CanApply.
    /// </summary>
    internal SetEditResult Run(OutputOptions options) => _apply(options);
}
