using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// What <see cref="SampleCompress.Analyze"/> measured in a SET's samples. <see cref="Refused"/> says why the
/// unused samples cannot be removed; the table's figures stay zero when it could not be read at all, while
/// <see cref="PcmBytes"/> is measured in every case.
/// </summary>
public sealed record SampleCompressPlan
{
    /// <summary>The SET folder measured.</summary>
    public string Root { get; init; } = "";

    /// <summary>Why nothing may be removed, or null when the table is the verified one.</summary>
    public string? Refused { get; init; }

    /// <summary>Primary sample rows of the table.</summary>
    public int Samples { get; init; }

    /// <summary>Rows whose audio is stored compressed.</summary>
    public int CompressedSamples { get; init; }

    /// <summary>Bytes of the compressed audio those rows play.</summary>
    public long CompressedBytes { get; init; }

    /// <summary>All PCM data of the SET, in bytes.</summary>
    public long PcmBytes { get; init; }

    /// <summary>Bytes of the audio that only unused rows play.</summary>
    public long UnusedBytes { get; init; }

    /// <summary>Rows that no zone and no drum sample refers to.</summary>
    public IReadOnlyList<KmpPrimarySample> Unused { get; init; } = Array.Empty<KmpPrimarySample>();

    /// <summary>True when rows share audio, so removing the unused ones frees at most <see cref="UnusedBytes"/>.</summary>
    public bool UnusedIsUpperBound { get; init; }

    /// <summary>True when the table is not in the verified layout: the figures are shown for information only.</summary>
    public bool UnverifiedLayout { get; init; }
}
