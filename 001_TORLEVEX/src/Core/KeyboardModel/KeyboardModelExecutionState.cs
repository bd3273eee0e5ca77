namespace TORLEVEX.Core.KeyboardModel;

public enum ModelOperationKind
{
    ModelSelection,
    DirectLoad,
    TransferOrMerge,
    FormatConversion,
    DocumentedImportConversion
}

/// <summary>
/// UserSelected records a user's choice, kept apart from a reliable detection.
/// </summary>
public enum KeyboardModelDetectionStatus
{
    ReliablyDetected,
    Undetermined,
    UserSelected
}
