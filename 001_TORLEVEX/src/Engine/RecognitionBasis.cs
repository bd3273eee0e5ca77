namespace TORLEVEX.Engine;

/// <summary>
/// Provenance of a classified set family — which evidence the recognition rests on. The
/// family label alone is strength-blind (KIPS notes); this record is what keeps the
/// strength honest, displayable and pinned per handle. Persisted in session version 3
/// (energy-timemachine H3).
/// </summary>
public enum RecognitionBasis
{
    /// <summary>Not recorded — a pre-5.1.2 saved handle whose label was inferred from the name.</summary>
    None,
    /// <summary>v2 metadata request-public-value.</summary>
    InSetData,
    /// <summary>Filename token.</summary>
    FromName,
    /// <summary>Slot grammar / magic bytes.</summary>
    FromStructure
}
