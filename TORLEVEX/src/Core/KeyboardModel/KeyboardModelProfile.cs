using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.KeyboardModel;

/// <summary>
/// (E1b) Klavye model/aile profili. Belgesiz alanlar <c>null</c> kalır.
/// </summary>
public sealed record KeyboardModelProfile(
    string FamilyCode,
    string DisplayName,
    int? StandardSampleRamMb,
    int? MaxSampleRamMb,
    int? CompressedPcmMb,
    int? LinearEquivalentMb,
    string[]? SupportedRamOptions = null,
    KeyboardRamKind RamKind = KeyboardRamKind.NoneOrUnknown,
    string RamSource = "Документация на модела",
    ProfileVerificationConfidence VerificationConfidence = ProfileVerificationConfidence.UnverifiedOrUnknown,
    string? RequiredOsVersion = null,
    string Generation = "",
    string Notes = "",
    string? PhysicalSampleRamNote = null,
    string? CompressedSampleCapacityNote = null,
    bool HasDocumentationConflict = false,
    string? DocumentationConflictNote = null)
{
    public override string ToString()
    {
        return DisplayName;
    }

    /// <summary>Doğrulama güveni çelişki notu içeriyorsa veya belgelerde çelişki işaretliyse true.</summary>
    public bool IsDisputedOrConflictNoted =>
        VerificationConfidence == ProfileVerificationConfidence.DisputedConflictNoted
        || HasDocumentationConflict;

    /// <summary>Standart örnek RAM; yoksa sıkıştırılmış PCM boyutu.</summary>
    public int? RamMb => StandardSampleRamMb ?? CompressedPcmMb;

    /// <summary>Bir RAM boyutu ve bilinen bir RAM tipi varsa true.</summary>
    public bool HasVerifiedRam =>
        (StandardSampleRamMb ?? CompressedPcmMb) is not null && RamKind is not KeyboardRamKind.NoneOrUnknown;

    /// <summary>Kullanıcının seçebileceği Sample RAM seçenekleri.</summary>
    public IReadOnlyList<SampleRamOption> RamChoices { get; init; } = Array.Empty<SampleRamOption>();

    /// <summary>
    /// FamilyCode is compared case-insensitively. Null means the family is not listed, so support
    /// is unknown rather than absent.
    /// </summary>
    public bool? PlaysCompressedSamples => FamilyCode.ToUpperInvariant() switch
    {
        "PA300" => false,
        "PA3X" or "PA700" or "PA1000" or "PA4X" or "PA5X" => true,
        _ => null,
    };

    /// <summary>
    /// Only these families return true. Any other or unknown family gives false.
    /// </summary>
    public bool ConvertersDecompressSamples =>
        FamilyCode.ToUpperInvariant() is "PA2X" or "PA800" or "PA300" or "PA600" or "PA900";

    /// <summary>Varsayılan Sample RAM seçeneğinin boyutu (MB); yoksa <see cref="RamMb" />.</summary>
    public int? DefaultRamMb =>
        RamChoices.FirstOrDefault(c => c.IsDefault)?.Mb ?? RamMb;

    /// <summary>Seçilen boyut desteklenen bir seçenekse onu, değilse <see cref="DefaultRamMb" /> döner.</summary>
    public int? RamMbFor(int? chosenMb) =>
        chosenMb is int mb
        && RamChoices.Any(c => c.Mb == mb)
            ? mb
            : DefaultRamMb;

    public string FormatMemorySummary()
    {
        // Without a size and a known RAM kind, no sizes or conflict note are shown.
        if (!HasVerifiedRam)
        {
            return Loc.T("Sample RAM: bilinmiyor / yok");
        }

        var parts = new List<string>();
        // RamMb is never null here, because HasVerifiedRam tested the same StandardSampleRamMb ??
        // CompressedPcmMb value. The choice matching it is shown first. If no choice matches, the
        // plain size is shown and every choice follows.
        var first = RamChoices.FirstOrDefault(c => c.Mb == RamMb);
        parts.Add("Sample RAM: " + (first?.Describe() ?? SampleRamOption.Size(RamMb!.Value)));
        foreach (var option in RamChoices.Where(c => c != first))
        {
            parts.Add(option.Describe());
        }

        if (IsDisputedOrConflictNoted)
        {
            parts.Add(Loc.T("[Belgelerde çelişki: not edildi]"));
        }

        // Example with a conflict: "Sample RAM: <default> | <other option> | [Belgelerde çelişki:
        // not edildi]".
        return string.Join(" | ", parts);
    }
}
