/*
 * Immutable records describing a style transfer item's collision and the outcome of a merge.
 */
namespace TORLEVEX.Core.StyleManager;

public sealed record StyleCollision(
    StyleTransferItem Item,
    StyleCollisionKind Kind,
    string TargetDescription
);

/// <summary>
/// OutputFolderPath defaults to null and TransferredStyleCount to zero when a caller omits them.
/// </summary>
public sealed record StyleMergeResult(
    bool Success,
    string Message,
    string? OutputFolderPath = null,
    int TransferredStyleCount = 0
);
