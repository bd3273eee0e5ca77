using TORLEVEX.Core.KeyboardModel;

namespace TORLEVEX.Core.StyleManager;

/// <summary>
/// Side of a style transfer operation, carrying the selected keyboard model.
/// When <see cref="Profile"/> is null, the side represents "model not selected".
/// </summary>
public sealed record TransferSetSide(
    StyleManagerModel? Model,
    KeyboardModelProfile? Profile,
    TransferModelSource ModelSource)
{
    /// <summary>True only when a profile is set and its source is not <see cref="TransferModelSource.Unknown"/>.</summary>
    public bool HasExplicitModel => Profile is not null && ModelSource != TransferModelSource.Unknown;
}

/// <summary>
/// A flat representation of a single STY style slot combining the source bank context with
/// the resolved slot metadata.
/// </summary>
public sealed record StyleTransferItem(
    string BankKey,
    string BankDisplayName,
    int SlotIndex,
    string StyleName,
    StyleSlotConfidence Confidence)
{
    /// <summary>
    /// Slots are grouped eight to a page, and both numbers are one-based for display, so SlotIndex
    /// 13 gives page 2, slot 6.
    /// </summary>
    public int PageNumber => (SlotIndex / StyleBank.SlotsPerPage) + 1;
    /// <summary>
    /// SlotIndex is expected to be zero-based and non-negative, because C# division and remainder
    /// truncate toward zero and would misplace negative values.
    /// </summary>
    public int PageSlotNumber => (SlotIndex % StyleBank.SlotsPerPage) + 1;

    /// <summary>
    /// Human-readable slot label suitable for the UI / logs (P1 #1, etc.).
    /// </summary>
    public string PositionLabel => $"{BankDisplayName} P{PageNumber} #{PageSlotNumber}";

    /// <summary>
    /// Builds a transfer item from a <see cref="StyleSlot"/> plus its parent bank.
    /// </summary>
    /// <param name="bank">Source bank.</param>
    /// <param name="slot">Slot inside the bank.</param>
    public static StyleTransferItem FromSlot(StyleBank bank, StyleSlot slot)
        => new(bank.BankKey, bank.DisplayName, slot.GlobalIndex, slot.StyleName, slot.Confidence);
}
