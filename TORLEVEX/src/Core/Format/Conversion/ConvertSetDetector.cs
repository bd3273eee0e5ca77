/*
 * Decides whether a folder can be converted between Korg Pa4X and Pa5X, and reports the result as
 * a ConvertSetInspection with the detected kind, labels and bank counts. Inspect checks in a fixed
 * order: the path, root resolution and loading through SetCatalog, then Pa5X markers, then
 * older-model signals, and last Pa4X content. Because of this order, a Pa5X folder never reaches
 * the older-model tests, and an older-model SET is rejected before the Pa4X content test can
 * accept it. GlobalBankNames reads the name lists in a global setup file and uses them to turn
 * bank file stems into folder names.
 */
namespace TORLEVEX.Core.Format.Conversion;

using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.KeyboardModel;

/// <summary>
/// What kind of folder is it: Korg Pa4X, Pa5X, or an older model's .SET?
/// Only Pa4X ⇄ Pa5X can be converted, so an older model's SET is detected by
/// its own layout (a shipped .KME/.STPK profile and its folder name), to be
/// rejected cleanly instead of being parsed as an empty .SET.
/// </summary>
public static class ConvertSetDetector
{
    /// <summary>Older models, by their profile family codes.</summary>
    private static readonly HashSet<string> LegacyModels = new(StringComparer.OrdinalIgnoreCase)
    {
        "PA800", "PA2X", "PA3X", "PA600", "PA900", "PA500", "PA300", "PA1X"
    };

    /// <summary>
    /// Each failure goes through Reject, so a rejected result has an empty target label and all
    /// counts set to zero; only the Pa5X and Pa4X branches return counts and true.
    /// </summary>
    public static ConvertSetInspection Inspect(string path)
    {
        // A null, blank or nonexistent path stops here; the null path becomes "" so the result
        // still carries a non-null root.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return Reject(DetectedSetKind.NotAKorgSet,
                path ?? "",
                "Bilinmeyen / Unknown",
                "Geçerli bir .SET veya .SOLMEREX klasörü bulunamadı.",
                "No valid .SET or .SOLMEREX folder was found.");

        var root = SetCatalog.ResolveRoot(path);
        // A null root means ResolveRoot found no Pa4X or Pa5X structure at or around the path.
        if (root is null)
            return Reject(DetectedSetKind.NotAKorgSet,
                path,
                "Korg SET Değil / Not a Korg SET",
                "Bu klasör geçerli bir Korg Pa4X (.SET) veya Pa5X (.SOLMEREX) yapısı içermiyor.",
                "This folder does not contain a valid Korg Pa4X (.SET) or Pa5X (.SOLMEREX) structure.");

        SetCatalog cat;
        try
        {
            cat = SetCatalog.Load(root);
        }
        catch (Exception ex)
        {
            // Any load exception becomes EmptyOrCorrupt, and its message is appended to both the
            // Turkish and the English text.
            return Reject(DetectedSetKind.EmptyOrCorrupt, root,
                "Okunamayan Klasör / Unreadable",
                "Klasör okunamadı: " + ex.Message,
                "Could not read folder: " + ex.Message);
        }

        int styleBanks = cat.EntryCount(SetCategory.Style);
        int performBanks = cat.EntryCount(SetCategory.Performance);
        int padBanks = cat.EntryCount(SetCategory.Pad);
        int soundBanks = cat.EntryCount(SetCategory.Sound);
        long pcm = cat.PcmBytes;

        // A Pa5X folder is recognised by the catalog flag or by at least one .stg, .ksc or .pdc
        // file anywhere under STYLE, KEYBOARDSET or PAD.
        bool isPa5x = cat.IsSolmerex
            || HasFiles(root, "STYLE", "*.stg", recursive: true)
            || HasFiles(root, "KEYBOARDSET", "*.ksc", recursive: true)
            || HasFiles(root, "PAD", "*.pdc", recursive: true);

        if (isPa5x)
        {
            // Only bank counts are summed here, not PCM bytes, so a Pa5X folder holding only PCM
            // is rejected as empty, unlike the Pa4X branch below.
            int total = styleBanks + performBanks + padBanks + soundBanks;
            if (total == 0)
                return Reject(DetectedSetKind.EmptyOrCorrupt, root,
                    "Boş Pa5X SOLMEREX / Empty Pa5X SOLMEREX",
                    "Bu Pa5X .SOLMEREX klasöründe dönüştürülecek stil, keyboard set veya pad bulunamadı.",
                    "This Pa5X .SOLMEREX folder contains no styles, keyboard sets, or pads to convert.");

            return new ConvertSetInspection(
                DetectedSetKind.Pa5xSolmerex, true,
                root,
                "Korg Pa5X (.SOLMEREX)",
                "Korg Pa4X (.SET)",
                styleBanks, performBanks, padBanks, soundBanks, pcm,
                PadEntryBytes: 1536);
        }

        // Even one fixed-24 style bank is enough to mark the folder as an older model's layout.
        int ups24 = cat.GetBanks(SetCategory.Style)
            .Count(static b => b.Format == KorfIndexFormat.Fixed24);

        // This counts TLV-indexed banks across every category; any such bank routes the folder
        // into the Pa4X branch below.
        int tlvBanks = cat.Banks.Values.SelectMany(static b => b)
            .Count(static b => b.Format == KorfIndexFormat.Tlv);

        // Only .prf files directly inside PERFORM or PERFORMANCE count, not those in subfolders.
        bool hasPerformanceFolder = HasFiles(root, "PERFORM", "*.prf", recursive: false)
            || HasFiles(root, "PERFORMANCE", "*.prf", recursive: false);

        // Top-level .prf files in KEYBOARDSET override every older-model signal and also turn off
        // the folder-name hint.
        bool isKeyboardSetOnly = HasFiles(root, "KEYBOARDSET", "*.prf", recursive: false);

        // KME/STPK model from the shipped profiles; the folder name when none exists.
        var modelDetection = KeyboardModelDetector.DetectFromSetFolder(root);
        // A detected profile only counts when its family code is in LegacyModels, and it takes
        // precedence over the folder-name hint.
        string? modelFromProfile = modelDetection.Profile is { } p && LegacyModels.Contains(p.FamilyCode)
            ? p.FamilyCode : null;
        string? fromNames = isKeyboardSetOnly ? null : DetectLegacyNameHint(Path.GetFileName(root));
        string? modelHint = modelFromProfile ?? fromNames;

        // Performance folders, a known older model or fixed-24 style banks mark
        // an older model's SET, unless the folder holds keyboard sets.
        bool legacySetLayout = !isKeyboardSetOnly && (hasPerformanceFolder || modelHint is not null || ups24 > 0);
        // For example, a folder named "PA300_600SET" with no keyboard-set .prf files gives the
        // hint PA300 and is rejected here, even if it has no banks at all.
        if (legacySetLayout)
        {
            string lbl = modelHint is not null ? $"Korg {modelHint} (.SET)" : "Older Korg SET (Pa800 / Pa2X / Pa3X / Pa600 / Pa900 layout)";
            // The same English message is passed for both the Turkish and the English text.
            return Reject(DetectedSetKind.OlderPaSet, root, lbl,
                lbl + ": This SET cannot be converted: the converter only works between Korg Pa4X (.SET) and Pa5X (.SOLMEREX). You can still copy styles, sounds and pads of this SET to another SET of the same kind on the Copy page.",
                lbl + ": This SET cannot be converted: the converter only works between Korg Pa4X (.SET) and Pa5X (.SOLMEREX). You can still copy styles, sounds and pads of this SET to another SET of the same kind on the Copy page.");
        }

        // Unlike the Pa5X test, PCM bytes alone count as content here.
        bool hasContent = styleBanks + performBanks + padBanks + soundBanks > 0 || pcm > 0;
        if (tlvBanks > 0 || isKeyboardSetOnly || hasContent)
        {
            // TLV banks or keyboard-set files with no entries and no PCM give EmptyOrCorrupt
            // rather than NotAKorgSet.
            if (!hasContent)
                return Reject(DetectedSetKind.EmptyOrCorrupt, root,
                    "Boş Pa4X SET / Empty Pa4X SET",
                    "Bu Pa4X .SET klasöründe dönüştürülecek stil, keyboard set, pad veya ses bulunamadı.",
                    "This Pa4X .SET folder contains no styles, keyboard sets, pads, or sounds to convert.");

            return new ConvertSetInspection(
                DetectedSetKind.Pa4xSet, true,
                root,
                "Korg Pa4X (.SET)",
                "Korg Pa5X (.SOLMEREX)",
                styleBanks, performBanks, padBanks, soundBanks, pcm,
                PadEntryBytes: 4096);
        }

        // This is reached only when no Pa5X, older-model or Pa4X signal was found.
        return Reject(DetectedSetKind.NotAKorgSet, root,
            "Geçersiz / Boş Klasör",
            "Bu klasörde geçerli Korg Pa4X (.SET) veya Pa5X (.SOLMEREX) bankası bulunamadı.",
            "No valid Korg Pa4X (.SET) or Pa5X (.SOLMEREX) banks were found in this folder.");
    }

    /// <summary>
    /// An older model named in the folder name, e.g. "PA300_600SET".
    /// </summary>
    private static string? DetectLegacyNameHint(string folderName)
    {
        // Path.GetFileName returns "" for a root ending in a separator, so such a root gets no
        // hint.
        if (string.IsNullOrWhiteSpace(folderName)) return null;
        // The code must not sit between letters or digits, so "PA300_600SET" matches PA300, "pa
        // 2x" matches PA2X, and "PA3000" does not match.
        var m = Regex.Match(folderName,
            @"(?<![A-Za-z0-9])PA\s*(800|2X|3X|600|900|500|300|1X)(?![A-Za-z0-9])",
            RegexOptions.IgnoreCase);
        return m.Success ? "PA" + m.Groups[1].Value.ToUpperInvariant() : null;
    }

    private static bool HasFiles(string root, string subDir, string pattern, bool recursive = true)
    {
        string dir = Path.Combine(root, subDir);
        // Directory.EnumerateFiles is lazy and Any stops at the first file, so a match does not
        // walk the whole tree; enumeration errors count as no files.
        if (!Directory.Exists(dir)) return false;
        try
        {
            return Directory.EnumerateFiles(
                dir,
                pattern,
                recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The target label is empty, and the bank counts, PCM bytes and pad entry size are all zero.
    /// </summary>
    private static ConvertSetInspection Reject(DetectedSetKind kind, string root, string label, string tr, string en)
        => new(kind, false, root, label, "", 0, 0, 0, 0, 0, 0, tr, en);
}

/// <summary>Bank names from the global setup file, used to name bank folders.</summary>
public sealed record GlobalBankNames(
    IReadOnlyList<string> StyleFavorites,
    IReadOnlyList<string> KeyboardSets,
    IReadOnlyList<string> Pads)
{
    public static GlobalBankNames Empty { get; } = new([], [], []);

    /// <summary>
    /// A missing file gives Empty, but read failures of an existing file are not caught here.
    /// </summary>
    public static GlobalBankNames Load(string setupGblPath)
        => File.Exists(setupGblPath)
            ? Parse(File.ReadAllBytes(setupGblPath))
            : Empty;

    /// <summary>
    /// Scans for "0E 01 01 18" string-list sections: a big-endian length, a
    /// name count, then zero-terminated Latin-1 names.  Lists of at least four
    /// names are taken in order as style favorites, keyboard sets and pads.
    /// </summary>
    public static GlobalBankNames Parse(byte[] data)
    {
        var lists = new List<List<string>>();
        // The bound of 12 keeps the marker, the length and the count readable; len is counted from
        // o + 8, so the section ends at o + 8 + len.
        for (int o = 0; o + 12 <= data.Length; o++)
        {
            if (data[o] != 0x0E || data[o + 1] != 0x01 || data[o + 2] != 0x01 || data[o + 3] != 24) continue;

            uint len = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(o + 4));
            // A length below 4 cannot hold the count; the bounds test adds an int to a uint, so it
            // is done in long and cannot overflow.
            if (len < 4 || o + 8 + len > data.Length) continue;
            uint count = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(o + 8));
            if (count == 0 || count > 64) continue;

            int at = o + 12, end = o + 8 + (int)len;
            var names = new List<string>((int)count);
            bool ok = true;
            for (int i = 0; i < (int)count; i++)
            {
                // Each name runs up to its zero byte; a name with no terminator before the section
                // end discards the whole section.
                int start = at;
                while (at < end && data[at] != 0) at++;
                if (at >= end) { ok = false; break; }
                names.Add(Encoding.Latin1.GetString(data, start, at - start));
                at++;
            }
            if (ok && names.Count == (int)count)
            {
                lists.Add(names);
                // Together with the loop's o++, scanning resumes exactly at end; a rejected
                // section advances only one byte, so a marker inside it can still be found.
                o = end - 1; // skip past the whole section
            }
        }

        // Lists with fewer than four names are dropped; the first three remaining lists fill
        // styles, keyboard sets and pads in that order, extra lists are ignored, and missing ones
        // stay empty.
        var longLists = lists.Where(static l => l.Count >= 4).ToList();
        IReadOnlyList<string> styles = longLists.Count > 0 ? longLists[0] : Array.Empty<string>();
        IReadOnlyList<string> keyboardSets = longLists.Count > 1 ? longLists[1] : Array.Empty<string>();
        IReadOnlyList<string> pads = longLists.Count > 2 ? longLists[2] : Array.Empty<string>();
        return new GlobalBankNames(styles, keyboardSets, pads);
    }

    /// <summary>
    /// The folder name for a style bank: "FAVORITEn" → the n-th favorite name,
    /// otherwise the upper-cased stem.
    /// </summary>
    public string StyleBankFolder(string bankStem)
        => Bank(StyleFavorites, "FAVORITE", bankStem.ToUpperInvariant());

    public string KeyboardSetBankFolder(string bankStem)
        => Bank(KeyboardSets, "USER", bankStem);

    public string PadBankFolder(string bankStem)
        => Bank(Pads, "USER", bankStem);

    /// <summary>
    /// For example, "FAVORITE3" with five favorites gives the escaped third name, while "FAVORITE",
    /// "FAVORITE0", a number beyond the list or a blank name falls back to the escaped stem; the
    /// prefix match ignores case.
    /// </summary>
    private static string Bank(IReadOnlyList<string> names, string prefix, string stem)
    {
        if (stem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(stem.AsSpan(prefix.Length), out int n)
            && n >= 1 && n <= names.Count
            && !string.IsNullOrWhiteSpace(names[n - 1]))
        {
            return SolmerexNames.EscapeFolderName(names[n - 1]);
        }
        return SolmerexNames.EscapeFolderName(stem);
    }
}
