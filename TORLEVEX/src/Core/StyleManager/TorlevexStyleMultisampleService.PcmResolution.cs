/*
 * A record that gathers the KMP, KSF and PCM files seen in one set folder, their references split
 * into resolved and unresolved lists, the missing file names, an optional verified waveform byte
 * total and the reasons left unresolved.
 */
namespace TORLEVEX.Core.StyleManager;

public sealed record MultisamplePcmResolutionResult(
    string SetFolderPath,
    IReadOnlyList<string> ObservedKmpFiles,
    IReadOnlyList<string> ObservedKsfFiles,
    IReadOnlyList<string> ObservedPcmFiles,
    IReadOnlyList<KmpKsfReference> KmpReferences,
    IReadOnlyList<KmpKsfReference> ResolvedKmpReferences,
    IReadOnlyList<KmpKsfReference> UnresolvedKmpReferences,
    IReadOnlyList<string> MissingKsfFiles,
    IReadOnlyList<KsfPcmReference> PcmReferences,
    IReadOnlyList<KsfPcmReference> ResolvedPcmReferences,
    IReadOnlyList<KsfPcmReference> UnresolvedPcmReferences,
    IReadOnlyList<string> MissingPcmFiles,
    long? VerifiedWaveformTotalBytes,
    IReadOnlyList<string> UnresolvedReasons)
{
    /// <summary>
    /// True when at least one KMP reference resolved, even if others in UnresolvedKmpReferences did
    /// not.
    /// </summary>
    public bool HasResolvedKmpDependencies => ResolvedKmpReferences.Count > 0;

    /// <summary>
    /// Works the same way as the KMP flag: one resolved PCM reference is enough.
    /// </summary>
    public bool HasResolvedPcmDependencies => ResolvedPcmReferences.Count > 0;
}
