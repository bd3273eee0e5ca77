/*
 * Immutable record holding a style transfer's source and target sides, items, collisions,
 * compatibility, dependencies, blockers and warnings; Status defaults to ValidationFailed unless
 * set.
 */
using TORLEVEX.Core.KeyboardModel;

namespace TORLEVEX.Core.StyleManager;

public sealed record StyleTransferPlan(
  TransferSetSide Source,
  TransferSetSide Target,
  IReadOnlyList<StyleTransferItem> Items,
  IReadOnlyList<StyleCollision> Collisions,
  ModelCompatibilityResult Compatibility,
  TransferDependencyPreview Dependencies,
  IReadOnlyList<string> Blockers,
  IReadOnlyList<string> Warnings,
  StyleTransferStatus Status = StyleTransferStatus.ValidationFailed) {
  /// <summary>
  /// True only with zero blockers and ReadyToMerge status; warnings never prevent execution.
  /// </summary>
  public bool CanExecute => Blockers.Count is 0 && Status is StyleTransferStatus.ReadyToMerge;
}
