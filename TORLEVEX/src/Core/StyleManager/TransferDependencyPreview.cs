/*
 * Holds, as one immutable positional record, a transfer preview: the source sound inventory, a
 * multisample file count, nullable required counts and byte totals, two capacity strings, and
 * optional lists that split references at each level (sound, multisample, KMP to KSF, KSF to PCM)
 * into referenced, resolved and unresolved sets.
 */
using TORLEVEX.Core.SoundMemory;

namespace TORLEVEX.Core.StyleManager;

/// <summary>
/// Only the first nine parameters are required; every later one defaults to null, so readers must
/// handle a null list rather than assume an empty one. The nullable counts likewise keep null apart
/// from zero. Record equality compares the list members by reference, so two previews built from
/// separate lists with identical contents are not equal.
/// </summary>
public sealed record TransferDependencyPreview(
    SoundMemoryReport SourceInventory,
    int SourceMultisampleFileCount,
    int? UserSoundsRequired,
    int? DrumKitsRequired,
    int? MultisamplesRequired,
    int? KmpZonesRequired,
    long? PcmBytesRequired,
    int? DeduplicatedCount,
    string TargetDocumentedCapacity,
    string TargetDocumentationConflict,
    IReadOnlyList<string>? MissingDependencies = null,
    IReadOnlyList<string>? DeduplicatedCandidateFiles = null,
    IReadOnlyList<string>? UnresolvedDetails = null,
    string? DependencyChainStatus = null,
    IReadOnlyList<string>? ObservedSoundFiles = null,
    IReadOnlyList<StyleSoundReference>? ReferencedSounds = null,
    IReadOnlyList<StyleSoundReference>? ResolvedSounds = null,
    IReadOnlyList<StyleSoundReference>? UnresolvedReferences = null,
    IReadOnlyList<string>? Sha256IdenticalFiles = null,
    IReadOnlyList<string>? SameSizeDifferentContentFiles = null,
    IReadOnlyList<string>? ObservedKmpFiles = null,
    IReadOnlyList<string>? ObservedKsfFiles = null,
    IReadOnlyList<SoundMultisampleReference>? ReferencedMultisamples = null,
    IReadOnlyList<SoundMultisampleReference>? ResolvedMultisamples = null,
    IReadOnlyList<SoundMultisampleReference>? UnresolvedMultisamples = null,
    IReadOnlyList<string>? MissingMultisampleFiles = null,
    IReadOnlyList<string>? ObservedPcmFiles = null,
    IReadOnlyList<KmpKsfReference>? ReferencedKmpSamples = null,
    IReadOnlyList<KmpKsfReference>? ResolvedKmpSamples = null,
    IReadOnlyList<KmpKsfReference>? UnresolvedKmpSamples = null,
    IReadOnlyList<string>? MissingKsfFiles = null,
    IReadOnlyList<KsfPcmReference>? ReferencedPcmWaves = null,
    IReadOnlyList<KsfPcmReference>? ResolvedPcmWaves = null,
    IReadOnlyList<KsfPcmReference>? UnresolvedPcmWaves = null,
    IReadOnlyList<string>? MissingPcmFiles = null,
    long? VerifiedWaveformBytes = null);
