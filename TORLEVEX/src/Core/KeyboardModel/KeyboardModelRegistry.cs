/*
 * Holds the list of supported keyboard models, each with the sample-memory sizes a user can pick,
 * and resolves a typed model code or name to one of them. SampleRamOption formats one memory
 * choice as text from its size in MB, an optional condition and an optional linear-equivalent
 * size. FindProfile tries the family code first, then the full display name, then single words of
 * the display name, and returns the first match in list order. GetProfileOrDefault falls back to
 * the PA800 entry.
 */
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.KeyboardModel;

/// <summary>
/// One selectable sample-memory size in MB. Condition is a text template for when the size applies.
/// LinearMb is the equivalent size when samples are stored uncompressed. IsDefault marks the option
/// that is preselected.
/// </summary>
public sealed record SampleRamOption(
    int Mb, string? Condition = null, int? LinearMb = null, bool IsDefault = false)
{
    /// <summary>
    /// Below 1024 the value is shown in MB. From 1024 up it is divided by 1024.0 and shown in GB
    /// with at most one decimal digit, so 1536 gives 1.5 and 4096 gives 4.
    /// </summary>
    public static string Size(int mb) => mb < 1024 ? Loc.T("{0} MB", mb) : Loc.T("{0:0.#} GB", mb / 1024.0);

    /// <summary>
    /// Builds the text from up to three parts joined by " · ": the size, the condition, and the
    /// linear size.
    /// </summary>
    public string Describe()
    {
        var parts = new List<string> { Size(Mb) };
        // A null or empty condition adds no part, so an option with only a size yields a single
        // part.
        if (!string.IsNullOrEmpty(Condition)) parts.Add(Loc.T(Condition));
        // The linear part is added only when LinearMb is set and differs from Mb. For PA4X's 1536
        // option with LinearMb 3072, the parts come from Size(1536) = 1.5 GB, its OS condition,
        // and Size(3072) = 3 GB.
        if (LinearMb is { } linear && linear != Mb) parts.Add(Loc.T("sıkıştırmayla ≈{0}", Size(linear)));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Lets a list control or string interpolation show the same text as Describe.
    /// </summary>
    public override string ToString() => Describe();
}

/// <summary>
/// Central list of the supported keyboard models. PA800 is the default entry for
/// legacy saves that recorded no model. Values describe the selected keyboard model,
/// not proof that a memory upgrade is installed.
/// </summary>
public static class KeyboardModelRegistry
{
    /// <summary>
    /// Order matters, because FindProfile returns the first match in each pass. PA50, PA80 and
    /// PA500 set no RamChoices in their initializers, unlike the other entries.
    /// </summary>
    public static readonly IReadOnlyList<KeyboardModelProfile> AllProfiles = new List<KeyboardModelProfile>
        {
            new("PA50", "PA50 / PA60 / microArranger", null, null, null, null, null,
                KeyboardRamKind.NoneOrUnknown, "No user sample RAM (factory ROM only); not checked in a manual",
                ProfileVerificationConfidence.UnverifiedOrUnknown, null, "Pa-Legacy", "Legacy 16-track style architecture", null,
                null, false, null),
            new("PA80", "PA80", null, 8, null, null,
                new[] { "ROM only", "Optional FMC-8MB flash card" },
                KeyboardRamKind.NoneOrUnknown, "No user sample RAM; an optional FMC-8MB flash card holds sound data (not checked in a manual)",
                ProfileVerificationConfidence.UnverifiedOrUnknown, null, "Pa-Legacy", "ROM only; optional FMC-8MB flash card", null,
                null, false, null),
            new("PA1X", "PA1X / PA1X Pro / PA1X Pro Elite", 16, 32, null, null,
                new[] { "16 MB", "32 MB (16 MB SIMM)" }, KeyboardRamKind.Expandable, "Pa1X manual (manualslib p.403/418): 16 MB, up to 32 MB with a 16 MB SIMM; linear samples",
                ProfileVerificationConfidence.OfficialDocumented, null, "Pa1X", "First generation Pa series with RX Technology", null,
                null, false, null)
            {
                // Each RamChoices list in this registry marks exactly one option with IsDefault,
                // so a selection always has a preset size.
                RamChoices = new[] {
                            new SampleRamOption(16, IsDefault: true),
                            new SampleRamOption(32, Condition: "16 MB SIMM ile")
                        },
            },
            new("PA2X", "PA2X / PA2X Pro", 128, 256, null, null,
                new[] { "128 MB", "256 MB (EXB-M256)" }, KeyboardRamKind.Expandable, "Dealer (bax-shop EXB-M256): 128 MB, 256 MB with EXB-M256; some spec lists say 256 MB standard; linear samples",
                ProfileVerificationConfidence.CommunityObserved, null, "Pa2X", "EDS sound synthesis engine", null,
                null, false, null)
            {
                RamChoices = new[] {
                            new SampleRamOption(128, IsDefault: true),
                            new SampleRamOption(256, Condition: "EXB-M256 kartıyla")
                        },
            },
            new(DefaultFamilyCode, DefaultFamilyCode, 64, 256, null, null,
                new[] { "64 MB", "256 MB (EXB-M256, buyer report)" }, KeyboardRamKind.StandardOnboard, "Pa800 manual (manualslib p.304): 64 MB; a buyer reports that an EXB-M256 works, and KPM supports 256 MB Pa800/Pa2X SETs",
                ProfileVerificationConfidence.OfficialDocumented, null, "Pa2X", "64 MB onboard; 256 MB only with an EXB-M256 (forum)", null,
                null, false, null)
            {
                // The 256 MB option keeps its condition text, so the described choice shows it
                // rests on a forum report, as the profile's notes say.
                RamChoices = new[] {
                            new SampleRamOption(64, IsDefault: true),
                            new SampleRamOption(256, Condition: "EXB-M256 kartıyla (forum bilgisi)"),
                        },
            },
            new("PA500", "PA500 / PA588", null, null, null, null, null,
                KeyboardRamKind.NoneOrUnknown, "Pa500 manual (manualslib p.286): 128 user sounds / 64 drum kits; no sample RAM figure found",
                ProfileVerificationConfidence.UnverifiedOrUnknown, null, "Pa500", "Compact EDS synthesis line", null,
                null, false, null),
            new("PA3X", "PA3X", 128, 256, 128, 256,
                new[] { "128 MB (256 MB linear)", "256 MB with EXB-M256 (512 MB linear)" },
                KeyboardRamKind.CompressedCapable, "korg.com Pa3X page 3 / demodb: 128 MB (256 MB linear equivalent), 256 MB (512 MB) with EXB-M256",
                ProfileVerificationConfidence.OfficialDocumented, null, "Pa3X", "Enhanced RX & DNC sound engine", null,
                null, false, null)
            {
                // Here LinearMb is twice Mb, so Describe adds the uncompressed size: 128 is shown
                // with ≈256 MB, and 256 with ≈512 MB.
                RamChoices = new[] {
                            new SampleRamOption(128, IsDefault: true, LinearMb: 256),
                            new SampleRamOption(256, Condition: "EXB-M256 kartıyla", LinearMb: 512),
                        },
            },
            new("PA600", "PA600", 96, 96, 96, null,
                new[] { "96 MB" }, KeyboardRamKind.CompressedCapable, "korg.com Pa600 page 3: 96 MB, compressed samples; 256 user sounds / 128 drum kits",
                ProfileVerificationConfidence.OfficialDocumented, null, "Pa600", "96 MB user PCM", null,
                null, false, null)
            {
                // A single option that is also the default, so no other size can be chosen for
                // this model.
                RamChoices = new[] {
                            new SampleRamOption(96, IsDefault: true),
                        },
            },
            new("PA900", "PA900", 192, 192, 192, null,
                new[] { "192 MB" }, KeyboardRamKind.CompressedCapable, "korg.com Pa900: 192 MB, compressed samples; 512 user sounds / 128 drum kits",
                ProfileVerificationConfidence.OfficialDocumented, null, "Pa900", "192 MB user PCM", null,
                null, false, null)
            {
                RamChoices = new[] {
                            new SampleRamOption(192, IsDefault: true),
                        },
            },
            new("PA300", "PA300", 32, 32, null, null,
                new[] { "32 MB" }, KeyboardRamKind.StandardOnboard, "demodb Pa300: 32 MB; 256 user sounds / 128 drum kits (not checked in the manual)",
                ProfileVerificationConfidence.CommunityObserved, null, "Pa300", "Entry-level Pa series arrangement", null,
                null, false, null)
            {
                RamChoices = new[] {
                            new SampleRamOption(32, IsDefault: true),
                        },
            },
            new("PA3XLe", "PA3X Le", 192, 192, 192, null,
                new[] { "192 MB" }, KeyboardRamKind.CompressedCapable, "korg.com Pa3X Le page 3: 192 MB, compressed samples",
                ProfileVerificationConfidence.OfficialDocumented, null, "Pa3X", "Streamlined Pa3X architecture", null,
                null, false, null)
            {
                RamChoices = new[] {
                            new SampleRamOption(192, IsDefault: true),
                        },
            },
            new("PA4X", "PA4X", 400, 1536, 400, 800,
                new[] { "400 MB (800 MB with compression)", "1.5 GB with OS 3.0 (3 GB with compression)" },
                KeyboardRamKind.CompressedCapable, "Pa4X manual p.485 + korg.com pa4x/v3: 400 MB (about 800 MB compressed) at launch; OS 2.2 more user samples; OS 3.0 NEXT 1.5 GB (3 GB compressed); OS 3.1 more room for Local samples and drum kits. One sample is at most 1,048,576 frames",
                ProfileVerificationConfidence.OfficialDocumented, "OS 3.0", "Pa4X", "EDS-X; 1.5 GB of user sample memory since OS 3.0 NEXT (2019)", null,
                null, false, null)
            {
                // The default is the second option (OS 3.0 and up), not the first. Code that picks
                // a default must look at IsDefault rather than at the list order.
                RamChoices = new[] {
                            new SampleRamOption(400, Condition: "OS 2.x", LinearMb: 800),
                            new SampleRamOption(1536, IsDefault: true, Condition: "OS 3.0 ve üstü", LinearMb: 3072),
                        },
            },
            new("PA700", "PA700", 128, 128, 128, 256,
                new[] { "128 MB (256 MB linear)" }, KeyboardRamKind.CompressedCapable,
                "korg.com Pa700 specifications: 128 MB compressed (256 MB linear data); OS 1.4/1.5 list no memory increase. The 960 MB internal flash is storage, not sample RAM",
                ProfileVerificationConfidence.OfficialDocumented, null, "Pa700", "EDS-X; 512 user sounds / 256 drum kits", null,
                null, false, null)
            {
                RamChoices = new[] {
                    new SampleRamOption(128, IsDefault: true, LinearMb: 256),
                },
            },
            new("PA1000", "PA1000", 300, 480, 300, 600,
                new[] { "300 MB (600 MB linear)", "480 MB with OS 1.5.1 (960 MB linear)" }, KeyboardRamKind.CompressedCapable,
                "korg.com Pa1000 specifications: 300 MB compressed (600 MB linear) at launch; OS 1.5.1 gives 60 % more: 480 MB, up to 960 MB of samples compressed",
                ProfileVerificationConfidence.OfficialDocumented, "OS 1.5.1", "Pa1000", "EDS-X; 480 MB of user sample memory since OS 1.5.1", null,
                null, false, null)
            {
                // As with PA4X, the later OS option (480 MB) is the default, and the earlier one
                // comes first in the list.
                RamChoices = new[] {
                            new SampleRamOption(300, Condition: "OS 1.5.0 ve öncesi", LinearMb: 600),
                            new SampleRamOption(480, IsDefault: true, Condition: "OS 1.5.1 ve üstü", LinearMb: 960),
                        },
            },
            new("PA5X", "PA5X", 4096, 4096, 4096, 8192,
                new[] { "4 GB (8 GB with compression)" }, KeyboardRamKind.CompressedCapable,
                "korg.com Pa5X (new OS page) + spec tables: 4 GB, 8 GB of samples compressed; OS 1.3.0 doubled user sound / drum kit space and raised samples from about 30,000 to 53,000",
                ProfileVerificationConfidence.OfficialDocumented, null, "Pa5X", "EDS-DPM; 4 GB user PCM", null,
                null, false, null)
            {
                // The only option, at 4096 MB, is described as 4 GB with ≈8 GB linear.
                RamChoices = new[] {
                            new SampleRamOption(4096, IsDefault: true, LinearMb: 8192),
                        },
            },
        };

    /// <summary>Family code of the default profile.</summary>
    public const string DefaultFamilyCode = "PA800";

    /// <summary>
    /// Resolve a family code (PA3X, PA1X, PA800, PA2X, PA1000, PA5X, …) or a display name
    /// to a profile.
    /// </summary>
    public static KeyboardModelProfile? FindProfile(string? modelCodeOrName)
    {
        // Null, empty or whitespace input matches nothing and returns null, so GetProfileOrDefault
        // then gives the PA800 entry.
        if (string.IsNullOrWhiteSpace(modelCodeOrName)) return null;
        // Trimming lets " pa3x " match the same way "PA3X" does.
        var token = modelCodeOrName.Trim();
        // Three passes, in this order of priority: exact family code, exact full display name,
        // then any single word of the display name. All comparisons ignore case. The third pass
        // resolves "PA588" to PA500 and "microArranger" to PA50. A shared word such as "Pro"
        // occurs in both PA1X and PA2X, so it resolves to PA1X because that entry comes first.
        // Splitting " / " yields empty words, but these never match because the token is not
        // blank.
        return AllProfiles.FirstOrDefault(p => string.Equals(p.FamilyCode, token, StringComparison.OrdinalIgnoreCase))
            ?? AllProfiles.FirstOrDefault(p => string.Equals(p.DisplayName, token, StringComparison.OrdinalIgnoreCase))
            // any profile whose display name contains the token as one of its words
            ?? AllProfiles.FirstOrDefault(p => p.DisplayName.Split('/', ' ')
                                               .Any(w => string.Equals(w, token, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// First throws if no entry has the PA800 code. The list builds one from DefaultFamilyCode, so
    /// the lookup succeeds. Because this is an expression-bodied property, each access scans the
    /// list again.
    /// </summary>
    public static KeyboardModelProfile Default => AllProfiles.First(p => p.FamilyCode == DefaultFamilyCode);

    /// <summary>Unknown → PA800. Reserved for legacy saves that recorded NO model.</summary>
    public static KeyboardModelProfile GetProfileOrDefault(string? modelCodeOrName)
        => FindProfile(modelCodeOrName) ?? Default;
}
