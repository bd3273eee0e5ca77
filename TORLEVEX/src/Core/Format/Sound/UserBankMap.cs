/*
 * Describes the user .PCG files in a set's SOUND folder. Names are reduced to upper-case file
 * names, de-duplicated and sorted ordinally. The set of names is then classed as empty, the fixed
 * three-file layout, an extended USERnn/USERDKnn layout, or unknown. FileFor turns a bank MSB/LSB
 * pair into the file name it selects.
 */
using System.Text.RegularExpressions;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// The user sound bank files (.PCG) a set's SOUND folder holds, the layout they
/// form, and which file a bank selection points at.
/// </summary>
public sealed class UserBankMap
{
    UserBankMap(SoundBankLayout layout, IReadOnlyCollection<string> files)
    {
        Layout = layout;
        Files = files;
    }

    public SoundBankLayout Layout { get; }

    public IReadOnlyCollection<string> Files { get; }

    /// <summary>
    /// True only for the two layouts FileFor's naming scheme covers.
    /// </summary>
    public bool IsKnownLayout =>
        Layout is SoundBankLayout.Pa800 or SoundBankLayout.Extended;

    public string LayoutText => Layout switch
    {
        SoundBankLayout.Pa800 => Loc.T("Pa800 düzeni (USER01, USER02, USERDK)"),
        SoundBankLayout.Extended => Loc.T("genişletilmiş düzen ({0})",
            string.Join(", ", Files.Select(Path.GetFileNameWithoutExtension))),
        SoundBankLayout.None => Loc.T("SET'te ses bankı yok"),
        _ => Loc.T("bilinmeyen düzen ({0})", string.Join(", ", Files.Select(Path.GetFileNameWithoutExtension))),
    };

    /// <summary>
    /// Files holds upper-case bare names compared case-sensitively, so the argument is upper-cased;
    /// a path with folders will not match.
    /// </summary>
    public bool Contains(string pcgFile) => Files.Contains(pcgFile.ToUpperInvariant());

    public static UserBankMap For(string setRoot)
    {
        string sound = Path.Combine(setRoot, "SOUND");
        // A missing SOUND folder yields no files and so the None layout.
        var files = Directory.Exists(sound)
            ? Directory.GetFiles(sound, "*.PCG", Fs.Ci)
                .Select(f => Path.GetFileName(f).ToUpperInvariant())
            : Enumerable.Empty<string>();
        return FromFiles(files);
    }

    public static UserBankMap FromFiles(IEnumerable<string> pcgFileNames)
    {
        var files = pcgFileNames.Select(f => Path.GetFileName(f).ToUpperInvariant())
            .Distinct().OrderBy(f => f, StringComparer.Ordinal).ToList();
        // The fixed three-name check must come first, because USER01, USER02 and USERDK also match
        // the extended patterns.
        SoundBankLayout layout = files.Count == 0 ? SoundBankLayout.None
            : files.All(Pa800Files.Contains) ? SoundBankLayout.Pa800
            : files.All(f => UserFile.IsMatch(f) || DrumFile.IsMatch(f))
                ? SoundBankLayout.Extended : SoundBankLayout.Unknown;
        return new UserBankMap(layout, files);
    }

    static readonly Regex UserFile = new(@"^USER(\d{2})\.PCG$", RegexOptions.IgnoreCase);

    static readonly Regex DrumFile = new(@"^USERDK(\d{2})?\.PCG$", RegexOptions.IgnoreCase);

    static readonly HashSet<string> Pa800Files = new(StringComparer.OrdinalIgnoreCase)
    {
        "USER01.PCG",
        "USER02.PCG",
        "USERDK.PCG",
    };

    /// <summary>The user-sound file a bank MSB/LSB selection points at: LSB 64..72
    /// is slot 1..9; MSB 0x79 picks the USERnn banks, MSB 0x78 the USERDK drum banks.</summary>
    public string? FileFor(byte msb, byte lsb)
    {
        // For example, LSB 64 gives n = 1 and LSB 72 gives n = 9; MSB 0x79 with LSB 66 gives
        // USER03.PCG. Other MSB values give null.
        if (lsb < 64 || lsb > 72) return null;
        int n = lsb - 63;
        if (msb == 0x79) return $"USER{n:D2}.PCG";
        if (msb == 0x78)
        {
            // Slot 1 of the drum banks may be named either USERDK.PCG or USERDK01.PCG. USERDK01 is
            // chosen only when it exists and USERDK does not.
            if (n == 1)
                return !Files.Contains("USERDK.PCG") && Files.Contains("USERDK01.PCG")
                    ? "USERDK01.PCG" : "USERDK.PCG";
            return $"USERDK{n:D2}.PCG";
        }
        return null;
    }

    /// <summary>
    /// The prefix test covers both USERDK.PCG and USERDKnn.PCG, and the directory part is dropped
    /// first.
    /// </summary>
    public static bool IsDrumFile(string pcgFile) =>
        Path.GetFileName(pcgFile).StartsWith("USERDK", StringComparison.OrdinalIgnoreCase);
}
