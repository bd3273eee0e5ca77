namespace TORLEVEX.Engine;

/// <summary>How a detected keyboard model compares with the one the user specified.</summary>
public enum CopyModelMatch
{
    /// <summary>Detected and user-specified (new or current) values are identical</summary>
    Same,
    /// <summary>No reliable detection, so the user must be able to confirm in UI/API</summary>
    Unsure,
    /// <summary>Both sides are known and the pair is distinct</summary>
    Different
}
