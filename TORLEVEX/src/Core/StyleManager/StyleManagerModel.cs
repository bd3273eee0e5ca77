/*
 * Reads a set folder's style bank files into 24 fixed banks of 40 slots each, shown as 5 pages of
 * 8, and offers search and a text report over them. LoadFromSetFolder rebuilds the banks, finds
 * the set root and style directory, and matches each .STY file to a bank by file name.
 * PopulateBankFromFile then fills that bank's slots. It tries a parsed index first, then
 * ExtractStyleSlotsFromBytes, whose three byte scans give less and less precise results, and
 * records how each name was found in its confidence value. The selected bank index, 1-based page
 * and 0-based slot index together give CurrentBank and CurrentSlot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace TORLEVEX.Core.StyleManager;

/// <summary>
/// Holds the loaded set, its banks and the current selection. SetFolderPath and SetName change only
/// through LoadFromSetFolder.
/// </summary>
public sealed class StyleManagerModel
{
    public string? SetFolderPath { get; private set; }
    public string SetName { get; private set; } = string.Empty;
    public bool IsLoaded => !string.IsNullOrWhiteSpace(SetFolderPath);

    /// <summary>
    /// Takes the active profile at the moment the model is constructed, so later changes to the
    /// active profile are not picked up unless Profile or ModelTag is set.
    /// </summary>
    public TORLEVEX.Core.KeyboardModel.KeyboardModelProfile Profile { get; set; } = TORLEVEX.Core.KeyboardModel.ActiveKeyboardModelManager.CurrentProfile;

    public string ModelTag
    {
        get => Profile.FamilyCode;
        // An unknown family code is ignored and the current Profile stays as it is.
        set
        {
            var profile = TORLEVEX.Core.KeyboardModel.KeyboardModelRegistry.FindProfile(value);
            if (profile is not null)
                Profile = profile;
        }
    }

    public bool IsFactoryMode { get; set; } = false;
    public List<StyleBank> Banks { get; } = [];
    
    /// <summary>
    /// SelectedBankIndex indexes Banks, SelectedPage runs from 1 to 5, and SelectedSlotIndex runs
    /// from 0 to 7 within the page.
    /// </summary>
    public int SelectedBankIndex { get; set; } = 0;
    public int SelectedPage { get; set; } = 1;
    public int SelectedSlotIndex { get; set; } = 0;

    /// <summary>
    /// Returns null rather than throwing when the index is outside Banks.
    /// </summary>
    public StyleBank? CurrentBank => (SelectedBankIndex >= 0 && SelectedBankIndex < Banks.Count) ? Banks[SelectedBankIndex] : null;
    public StyleSlot? CurrentSlot
    {
        get
        {
            var bank = CurrentBank;
            if (bank is null) return null;
            // GetPageSlots throws for a page outside 1..5, so a bad SelectedPage throws here
            // instead of giving null; only the bank and slot indexes are guarded.
            var pageSlots = bank.GetPageSlots(SelectedPage);
            if (SelectedSlotIndex >= 0 && SelectedSlotIndex < pageSlots.Length)
                return pageSlots[SelectedSlotIndex];
            return null;
        }
    }

    public StyleManagerModel()
    {
        InitializeDefaultBanks();
    }

    /// <summary>
    /// Builds USER01..USER12 at indexes 0-11 as user banks, then FAVORITE01..FAVORITE12 at indexes
    /// 12-23 as non-user banks, each with 40 slots set to "---".
    /// </summary>
    private void InitializeDefaultBanks()
    {
        Banks.Clear();
        for (int i = 1; i <= 12; i++)
        {
            Banks.Add(new StyleBank($"USER{i:D2}", $"User {i}", true));
        }
        for (int i = 1; i <= 12; i++)
        {
            Banks.Add(new StyleBank($"FAVORITE{i:D2}", $"Favorite {i}", false));
        }
    }

    public void LoadFromSetFolder(string setPath)
    {
        // Resets the banks and the selection before anything else, so a blank or unusable path
        // leaves 24 empty banks and no stale slots from a previous set.
        InitializeDefaultBanks();
        SelectedBankIndex = 0;
        SelectedPage = 1;
        SelectedSlotIndex = 0;

        if (string.IsNullOrWhiteSpace(setPath))
        {
            SetFolderPath = null;
            SetName = string.Empty;
            return;
        }

        var resolution = TORLEVEX.Core.SetAnalysis.SetRootResolver.Resolve(setPath, setPath);
        // If resolution fails, the given path is used as the root and its STYLE subfolder as the
        // style directory.
        string resolvedRoot = resolution.IsSuccess ? resolution.ResolvedRootPath! : setPath;
        string? styleDir = resolution.IsSuccess ? resolution.StyleDirectoryPath : Path.Combine(resolvedRoot, "STYLE");

        SetFolderPath = resolvedRoot;
        SetName = new DirectoryInfo(resolvedRoot).Name;

        // With no style directory the set still counts as loaded (IsLoaded is true), but every
        // bank stays empty.
        if (styleDir is null || !Directory.Exists(styleDir))
            return;

        // Populate from standard .STY files
        var styFiles = Directory.GetFiles(styleDir, "*.STY", Fs.Ci);
        foreach (var file in styFiles)
        {
            // The bank is matched by the upper-cased name without extension, e.g. "user03.sty"
            // becomes "USER03" and goes to bank index 2; files whose names match no bank are
            // skipped.
            string fileName = Path.GetFileNameWithoutExtension(file).ToUpperInvariant();
            
            var targetBank = Banks.FirstOrDefault(b => b.BankKey == fileName);
            if (targetBank is not null)
            {
                targetBank.AssociatedFileName = Path.GetFileName(file);
                PopulateBankFromFile(targetBank, file);
            }
        }

        // Set initial selected bank to first one that has styles
        var firstPopulated = Banks.FirstOrDefault(b => b.PopulatedSlotsCount > 0);
        // With no populated bank the selection stays on bank 0.
        if (firstPopulated is not null)
        {
            SelectedBankIndex = Banks.IndexOf(firstPopulated);
        }
    }

    /// <summary>
    /// Extracts 40 slots / 5 pages of styles from standard STY bytes or report databases.
    /// </summary>
    public static void PopulateBankFromFile(StyleBank bank, string filePath)
    {
        // Any exception is swallowed, so slots written before a failure keep their new values and
        // the rest keep their old ones.
        try
        {
            long size = new FileInfo(filePath).Length;

            // An empty file leaves every slot untouched, with no "---" reset.
            if (size == 0)
                return;

            byte[] bytes = File.ReadAllBytes(filePath);

            // Use parsed KORF index if available for high precision
            var parsedKorf = TryGetKorfSlots(bytes);
            // Once the structured index gives at least one name, the byte scans are not tried;
            // slots it does not name are reset to "---" with Empty confidence.
            if (parsedKorf is not null && parsedKorf.Count > 0)
            {
                for (int i = 0; i < bank.Slots.Length; i++)
                {
                    // Only keys 0-39 are looked up, so index entries with higher slot numbers are
                    // dropped.
                    if (parsedKorf.TryGetValue((byte)i, out var name) && !string.IsNullOrWhiteSpace(name))
                    {
                        bank.Slots[i].StyleName = CleanStyleName(name);
                        bank.Slots[i].ModelBadge = "KORG";
                        bank.Slots[i].SourceFilePath = filePath;
                        bank.Slots[i].FileSizeBytes = size;
                        bank.Slots[i].Confidence = StyleSlotConfidence.TableIndexed;
                    }
                    else
                    {
                        bank.Slots[i].StyleName = "---";
                        bank.Slots[i].ModelBadge = string.Empty;
                        bank.Slots[i].SourceFilePath = filePath;
                        bank.Slots[i].FileSizeBytes = size;
                        bank.Slots[i].Confidence = StyleSlotConfidence.Empty;
                    }
                }
                return;
            }

            // Fallback: detect index chunks and style names
            var slotMap = ExtractStyleSlotsFromBytes(bytes);

            // Every slot records the file path and size, whether it was filled or reset.
            for (int i = 0; i < bank.Slots.Length; i++)
            {
                if (slotMap.TryGetValue(i, out var info) && !string.IsNullOrWhiteSpace(info.Name))
                {
                    bank.Slots[i].StyleName = info.Name;
                    bank.Slots[i].ModelBadge = "KORG";
                    bank.Slots[i].SourceFilePath = filePath;
                    bank.Slots[i].FileSizeBytes = size;
                    bank.Slots[i].Confidence = info.Confidence;
                }
                else
                {
                    bank.Slots[i].StyleName = "---";
                    bank.Slots[i].ModelBadge = string.Empty;
                    bank.Slots[i].SourceFilePath = filePath;
                    bank.Slots[i].FileSizeBytes = size;
                    bank.Slots[i].Confidence = StyleSlotConfidence.Empty;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Extracts clean style names and maps them to global slots (0-39) linearly.
    /// </summary>
    public static Dictionary<int, ExtractedSlotInfo> ExtractStyleSlotsFromBytes(byte[] bytes)
    {
        var slotMap = new Dictionary<int, ExtractedSlotInfo>();
        // Input shorter than 32 bytes gives an empty map, so the caller resets all 40 slots.
        if (bytes == null || bytes.Length < 32) return slotMap;

        // Try v111b header table first
        if (bytes.Length >= 64 && bytes[23] == 'K' && bytes[24] == 'O' && bytes[25] == 'R' && bytes[26] == 'F')
        {
            string firstName = ReadNullTerminatedAscii(bytes, 36, 16);
            if (!string.IsNullOrWhiteSpace(firstName) && IsCleanStyleName(firstName))
            {
                slotMap[0] = new ExtractedSlotInfo(CleanStyleName(firstName), StyleSlotConfidence.TableIndexed);

                // Stopping 20 bytes before the end keeps the 4-byte index read at i+2 inside the
                // array.
                int scanEnd = Math.Min(bytes.Length - 20, 2048);
                for (int i = 48; i < scanEnd; i++)
                {
                    if (bytes[i] == 0x02 && bytes[i + 1] >= 0x10 && bytes[i + 1] <= 0x30)
                    {
                        // BitConverter reads in the machine's byte order. Index values 0-38 map to
                        // slots 1-39, e.g. index 4 fills slot 5; the first name found for a slot
                        // is kept.
                        int idx = BitConverter.ToInt32(bytes, i + 2);
                        if (idx >= 0 && idx < 39)
                        {
                            int slot = idx + 1;
                            string name = ReadNullTerminatedAscii(bytes, i + 6, 16);
                            if (!string.IsNullOrWhiteSpace(name) && IsCleanStyleName(name) && !slotMap.ContainsKey(slot))
                            {
                                slotMap[slot] = new ExtractedSlotInfo(CleanStyleName(name), StyleSlotConfidence.TableIndexed);
                            }
                        }
                    }
                }

                // Slot 0 is already set here, so this branch always returns the header result and
                // the later scans are not run.
                if (slotMap.Count > 0)
                    return slotMap;
            }
        }

        // Linear scan for v89/v90 chunks
        int maxPatchScan = Math.Min(bytes.Length - 30, 4096);
        int parsedCount = 0;
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < maxPatchScan; i++)
        {
            if (bytes[i] == 0x00 && bytes[i + 1] == 0x02 && bytes[i + 2] == 0x00 && bytes[i + 3] == 0x1C)
            {
                string name = ReadNullTerminatedAscii(bytes, i + 4, 24);
                if (!string.IsNullOrWhiteSpace(name) && IsCleanStyleName(name))
                {
                    string cleanName = CleanStyleName(name);
                    // Names are compared without case, so a repeated name takes no second slot.
                    if (seenNames.Add(cleanName))
                    {
                        // After 40 names the loop keeps scanning, but nothing more is added.
                        if (parsedCount < StyleBank.SlotsPerBank)
                        {
                            slotMap[parsedCount] = new ExtractedSlotInfo(cleanName, StyleSlotConfidence.SequentialChunk);
                            parsedCount++;
                        }
                    }
                }
            }
        }

        if (slotMap.Count > 0)
            return slotMap;

        // Fallback: full linear extraction
        var fallbackNames = ExtractStyleNamesFallback(bytes);
        for (int i = 0; i < Math.Min(fallbackNames.Count, StyleBank.SlotsPerBank); i++)
        {
            slotMap[i] = new ExtractedSlotInfo(fallbackNames[i], StyleSlotConfidence.Candidate);
        }

        return slotMap;
    }

    public record ExtractedSlotInfo(string Name, StyleSlotConfidence Confidence);

    /// <summary>
    /// Reads from offset until a zero byte, maxLen bytes or the end of the array, then trims. An
    /// offset outside the array gives an empty string.
    /// </summary>
    private static string ReadNullTerminatedAscii(byte[] bytes, int offset, int maxLen)
    {
        if (offset < 0 || offset >= bytes.Length) return string.Empty;
        int end = offset;
        while (end < bytes.Length && end < offset + maxLen && bytes[end] != 0)
            end++;
        return Encoding.ASCII.GetString(bytes, offset, end - offset).Trim();
    }

    /// <summary>
    /// Accepts 2-24 characters and rejects names that begin with any of four marker prefixes.
    /// </summary>
    private static bool IsCleanStyleName(string s)
    {
        if (string.IsNullOrWhiteSpace(s) || s.Length < 2 || s.Length > 24)
            return false;
        if (s.StartsWith("Z111A") || s.StartsWith("STD v") || s.StartsWith("KORF") || s.StartsWith("KORG"))
            return false;
        return true;
    }

    /// <summary>
    /// Removes two fixed path-like prefixes wherever they occur, then trims.
    /// </summary>
    private static string CleanStyleName(string s)
    {
        return s.Replace("Musi\\", "").Replace("Riko\\\\\\", "").Trim();
    }

    /// <summary>
    /// Fallback: Extracted continuous candidate strings from byte contents.
    /// </summary>
    public static List<string> ExtractStyleNamesFallback(byte[] bytes)
    {
        var candidates = new List<string>();
        if (bytes == null || bytes.Length < 32)
            return candidates;

        string content = Encoding.ASCII.GetString(bytes);
        // Each match is a run of 3-21 characters that starts with a letter or digit and may go on
        // with spaces, underscores, hyphens, dots, "!", "*" or "#". Encoding.ASCII turns bytes
        // above 0x7F into "?", which ends a run.
        var matches = System.Text.RegularExpressions.Regex.Matches(content, @"[A-Za-z0-9][A-Za-z0-9\s_\-\.!\*#]{2,20}");

        var skipWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "KORF", "KORG", "STYLE", "BKGD", "BANK", "USER", "STD", "INFO", "MThd", "MTrk", "LIST", "RIFF", "WAVE", "fmt ", "data"
        };

        foreach (System.Text.RegularExpressions.Match m in matches)
        {
            string candidate = CleanStyleName(m.Value.Trim());
            // After cleaning, a candidate must be 2-20 characters long and not exactly one of the
            // skip words; the skip check ignores case.
            if (candidate.Length >= 2 && candidate.Length <= 20 && !skipWords.Contains(candidate))
            {
                // Duplicates are found with a case-insensitive linear search over the list so far;
                // the list stops at 40 entries.
                if (!candidate.StartsWith("Z111A") && 
                    !candidate.StartsWith("STD v") && 
                    !candidates.Contains(candidate, StringComparer.OrdinalIgnoreCase))
                {
                    candidates.Add(candidate);
                    if (candidates.Count >= StyleBank.SlotsPerBank)
                        break;
                }
            }
        }

        return candidates;
    }

    /// <summary>
    /// Trims the query and matches it without case as a substring of each non-empty slot name,
    /// returning hits in bank order and then slot order. A blank query returns an empty list.
    /// </summary>
    public List<(StyleBank Bank, StyleSlot Slot)> SearchStyles(string query)
    {
        var results = new List<(StyleBank, StyleSlot)>();
        if (string.IsNullOrWhiteSpace(query)) return results;

        string q = query.Trim();

        foreach (var bank in Banks)
        {
            foreach (var slot in bank.Slots)
            {
                if (!slot.IsEmpty && slot.StyleName.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add((bank, slot));
                }
            }
        }

        return results;
    }

    public string GenerateStyleReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("================================================================================");
        sb.AppendLine("                        KORG SET STUDIO - STYLE REPORT                          ");
        sb.AppendLine("================================================================================");
        // A fixed placeholder is printed when no set is loaded.
        sb.AppendLine($"SET Path:         {SetFolderPath ?? "Няма зареден SET"}");
        sb.AppendLine($"SET Name:         {SetName}");
        sb.AppendLine($"Target Model:     {ModelTag}");
        sb.AppendLine($"Generated:        {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();

        sb.AppendLine("SUMMARY:");
        // Counts non-empty slots across all banks; banks with none are left out of the table.
        int totalSlots = Banks.Sum(b => b.PopulatedSlotsCount);
        sb.AppendLine($"Total Banks:      {Banks.Count}");
        sb.AppendLine($"Total Styles:     {totalSlots}");
        sb.AppendLine();

        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine(string.Format("{0,-12} | {1,-5} | {2,-5} | {3,-24} | {4,-8} | {5,-16}", "Bank", "Page", "Slot", "Style Name", "Model", "Precision"));
        sb.AppendLine("--------------------------------------------------------------------------------");

        foreach (var bank in Banks)
        {
            if (bank.PopulatedSlotsCount == 0) continue;

            foreach (var slot in bank.Slots)
            {
                if (!slot.IsEmpty)
                {
                    // Pads page and slot numbers after their prefix letter, e.g. page 2, slot 7
                    // prints as "P2    | #7   ".
                    sb.AppendLine(string.Format("{0,-12} | P{1,-4} | #{2,-4} | {3,-24} | {4,-8} | {5,-16}",
                        bank.DisplayName,
                        slot.PageNumber,
                        slot.PageSlotNumber,
                        slot.StyleName,
                        slot.ModelBadge,
                        slot.Confidence));
                }
            }
        }

        sb.AppendLine("================================================================================");
        sb.AppendLine("End of Style Report.");
        return sb.ToString();
    }

    /// <summary>
    /// Returns null on empty input, on an invalid index or on any parse exception, so the caller
    /// falls back to the byte scans.
    /// </summary>
    private static Dictionary<byte, string>? TryGetKorfSlots(byte[] bytes)
    {
        if (bytes is not { Length: > 0 })
            return null;

        try
        {
            var container = TORLEVEX.Core.Format.Korf.KorfContainer.Parse(bytes);
            var index = TORLEVEX.Core.Format.Korf.KorfIndex.Parse(bytes, container);
            if (!index.IsValid)
                return null;

            // Keeps only kind-2 records that have a name, and the first record for a slot wins.
            return index.Records
                .Where(r => r.Kind == 2 && !string.IsNullOrWhiteSpace(r.Name))
                .GroupBy(r => r.Slot)
                .ToDictionary(g => g.Key, g => g.First().Name);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// One style position; GlobalIndex, PageNumber and PageSlotNumber are set once by StyleBank and
/// stay in step.
/// </summary>
public sealed class StyleSlot
{
    public string StyleName { get; set; } = string.Empty;
    public string ModelBadge { get; set; } = string.Empty;
    public int GlobalIndex { get; set; }
    public int PageNumber { get; set; }
    public int PageSlotNumber { get; set; }
    public string SourceFilePath { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public StyleSlotConfidence Confidence { get; set; } = StyleSlotConfidence.Empty;

    /// <summary>
    /// "---" is the marker for an empty slot, so a style actually named "---" counts as empty too.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(StyleName) || StyleName == "---";

    public override string ToString()
    {
        if (IsEmpty)
            return $"Slot {PageSlotNumber}: ---";

        // Confidence is shown in brackets unless it is Empty.
        return Confidence switch
        {
            StyleSlotConfidence.Empty => $"Slot {PageSlotNumber}: {StyleName} ({ModelBadge})",
            _ => $"Slot {PageSlotNumber}: {StyleName} ({ModelBadge}) [{Confidence}]",
        };
    }
}

/// <summary>
/// A fixed array of 40 slots; the pages are views over it and not separate storage.
/// </summary>
public sealed class StyleBank
{
    public const int SlotsPerBank = 40;
    public const int SlotsPerPage = 8;
    public const int PagesCount = 5;

    public string BankKey { get; }
    public string DisplayName { get; }
    public bool IsUserBank { get; }
    public string? AssociatedFileName { get; set; }

    public StyleSlot[] Slots { get; } = new StyleSlot[SlotsPerBank];

    public StyleBank(string bankKey, string displayName, bool isUserBank)
    {
        BankKey = bankKey;
        DisplayName = displayName;
        IsUserBank = isUserBank;

        for (int i = 0; i < SlotsPerBank; i++)
        {
            // Maps a 0-based global index to a 1-based page and slot, e.g. index 17 gives page 3,
            // slot 2.
            int page = (i / SlotsPerPage) + 1;
            int pSlot = (i % SlotsPerPage) + 1;
            Slots[i] = new StyleSlot
            {
                GlobalIndex = i,
                PageNumber = page,
                PageSlotNumber = pSlot,
                StyleName = "---"
            };
        }
    }

    /// <summary>
    /// Returns a new 8-element array that refers to the same StyleSlot objects, so edits through it
    /// change the bank's slots.
    /// </summary>
    public StyleSlot[] GetPageSlots(int pageNumber)
    {
        if (pageNumber < 1 || pageNumber > PagesCount)
            throw new ArgumentOutOfRangeException(nameof(pageNumber), "Page number must be between 1 and 5.");

        int start = (pageNumber - 1) * SlotsPerPage;
        var pageSlots = new StyleSlot[SlotsPerPage];
        Array.Copy(Slots, start, pageSlots, 0, SlotsPerPage);
        return pageSlots;
    }

    /// <summary>
    /// Counted again on each read by checking all 40 slots.
    /// </summary>
    public int PopulatedSlotsCount => Slots.Count(s => !s.IsEmpty);
}
