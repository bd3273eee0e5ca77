namespace TORLEVEX.Core.Editing;

public sealed record EntryBatchChange( EntryAddress Source, EntryAddress? Target, string Name, string? SwapsWith );

/// <summary>
/// Mengemas seluruh rencana batch: daftar perubahan, eror, peringatan, dan
/// data yang dibutuhkan oleh fase apply (snapshot file asal, state bank, file
/// sibling). Dibangun oleh fase plan pada <see cref="EntryBatch"/> dan tidak
/// berguna di luar pasangan plan+apply.
/// </summary>
public sealed class EntryBatchPlan
{
    internal EntryBatchPlan( string root, TORLEVEX.Core.Catalog.SetCategory category, EntryBatchMode mode )
    {
        Root = root;
        Category = category;
        Mode = mode;
        // AsReadOnly wraps the live lists rather than copying them, so entries the plan phase adds
        // later still appear here, while outside callers cannot change them.
        Changes = ChangeList.AsReadOnly();
        Errors = ErrorList.AsReadOnly();
        Warnings = WarningList.AsReadOnly();
    }

    public string Root { get; }
    public TORLEVEX.Core.Catalog.SetCategory Category { get; }
    public EntryBatchMode Mode { get; }

    internal List<EntryBatchChange> ChangeList { get; } = new();
    internal List<string> ErrorList { get; } = new();
    internal List<string> WarningList { get; } = new();
    /// <summary>
    /// Notes has no public read-only view.
    /// </summary>
    internal List<string> Notes { get; } = new();

    public IReadOnlyList<EntryBatchChange> Changes { get; }
    public IReadOnlyList<string> Errors { get; }
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>
    /// Urutan operasi pada set, (source, target), sesuai urutan pemanggilan
    /// sehingga Apply dapat mensimulasi swap dan memperkirakan SwapsWith.
    /// </summary>
    internal List<(EntryAddress Source, EntryAddress? Target)> Operations { get; } = new();

    /// <summary>Map pakPathKecilCase → byte PAK sebelum diubah.</summary>
    internal Dictionary<string, byte[]> Snapshots { get; } = new( StringComparer.OrdinalIgnoreCase );

    /// <summary>Map pakPathKecilCase → state bank yang sudah dimutasi.</summary>
    internal Dictionary<string, EntryBatch.BankState> Banks { get; } = new( StringComparer.OrdinalIgnoreCase );

    /// <summary>Map PAK dasar (lower-case) → daftar lowercase nama file sibling.</summary>
    internal Dictionary<string, string[]> SiblingFiles { get; } = new( StringComparer.OrdinalIgnoreCase );

    /// <summary>
    /// Warnings never block applying; any error does. A plan with no changes also cannot be
    /// applied, so an empty batch is refused rather than applied as a no-op.
    /// </summary>
    public bool CanApply => ErrorList.Count == 0 && ChangeList.Count > 0;
}
