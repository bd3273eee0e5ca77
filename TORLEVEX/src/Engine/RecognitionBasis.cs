namespace TORLEVEX.Engine;

/// <summary>
/// Provenance of a classified set family — which evidence the recognition rests on. The
/// family label alone does not say how sure it is; the basis is what lets the result say so
/// and ask the user to check (<see cref="SetRecognition.NeedsCheck"/>).
/// </summary>
public enum RecognitionBasis
{
    /// <summary>No evidence: the keyboard was not recognized.</summary>
    None,
    /// <summary>The model the SET's own data names.</summary>
    InSetData,
    /// <summary>Filename token.</summary>
    FromName,
    /// <summary>Slot grammar / magic bytes.</summary>
    FromStructure
}
