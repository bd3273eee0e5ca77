namespace TORLEVEX.Core.Explorer;

/// <summary>
/// Outcome of validating an OS drag-and-drop file or directory path drop.
/// </summary>
public record DropValidationResult(
    string Path,
    DropActionType ActionType,
    string Description,
    bool IsSuccess)
{
}
