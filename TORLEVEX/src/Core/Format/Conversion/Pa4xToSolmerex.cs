/*
 * Converts a SET folder into a SOLMEREX folder in stages. ConvertLicensed checks the paths and the
 * source, then ConvertInto writes everything into a temporary sibling folder, which is moved into
 * place only when it completes. ConvertInto copies the sound library, then turns each pad, style
 * and keyboard set entry into a Pa5xTree file, collecting per-entry problems as warnings instead
 * of stopping. Pads are converted before styles because BuildStyleTree gets the decoded user pads
 * through a lookup to fill the styles' linked pads. BuildStyleTree, BuildPadTree and
 * BuildKeyboardSetTree build node trees of MIDI clips and XML descriptions, which WriteVerified
 * writes and can read back and parse.
 */
using System.Buffers.Binary;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Core.Format.Conversion;

/// <summary>
/// Converts a Korg Pa4X SET folder (STYLE/KEYBOARDSET/PAD/PCM/SOUND/MULTISMP/GLOBAL) to a Korg Pa5X
/// SOLMEREX folder.
///
/// <para>Each source bank becomes one folder, named after the bank's name from GLOBAL/SETUP.GBL.
/// Every style becomes a <c>.stg</c>, every pad a <c>.pdc</c> and every keyboard set a <c>.ksc</c>.
/// The sound library (SOUND banks, MULTISMP and PCM files) is copied when requested.</para>
/// </summary>
public static class Pa4xToSolmerex
{
    /// <summary>Pa5X scene file name and scene number per 4X element role (the element's bit index).</summary>
    private static readonly string[] Pa5xSceneNames = ["Var1", "Var2", "Var3", "Var4", "Intro1", "Intro2", "Fill1", "Fill2", "End1", "End2",
        "Break", "CountIn", "End3", "Fill3", "Fill4"];
    /// <summary>
    /// Parallel to Pa5xSceneNames and indexed by the element's role: role 4 is written as
    /// Intro1.scn with scene number 1, and role 0 as Var1.scn with scene 4. Both arrays hold 15
    /// entries, so BuildStyleTree skips roles 15 and above because they have no scene.
    /// </summary>
    private static readonly int[] Pa5xSceneNumbers = [4, 5, 6, 7, 1, 2, 8, 9, 13, 14, 12, 3, 15, 10, 11];
    /// <summary>Style tracks of a scene: track id, stream index, clip file and the clip type used when
    /// the patterns of the track do not name one.</summary>
    private static readonly (int TrackId, int Stream, string ClipFile, string ClipType)[] SceneTracks =
    [
        (2, 1, "Bass.pdc", "Bass"),
        (0, 2, "Drum.pdc", "Drum"),
        (1, 3, "Perc.pdc", "Drum"),
        (3, 4, "Acc1.pdc", "Accompaniment"), (4, 5, "Acc2.pdc", "Accompaniment"),
        (5, 6, "Acc3.pdc", "Accompaniment"), (6, 7, "Acc4.pdc", "Accompaniment"), (7, 8, "Acc5.pdc", "Accompaniment"),
    ];

    /// <summary>
    /// Channel passed to every clip, pad and keyboard-part writer in this class, so every written
    /// track uses the same channel.
    /// </summary>
    private const int ClipChannel = 0;
    /// <summary>Keyboard part written for the STS entries a single-group settings block does not hold.</summary>
    private static readonly PerformanceTrackSound DefaultPart = new("", 0, 0, 0, 127) { RouteBits = 3 };

    /// <summary>
    /// Maps a pattern's kind to a clip type. Any other kind gives null, so callers fall back to the
    /// track's default type from SceneTracks or to the pad's drum test.
    /// </summary>
    private static string? Pa5xPatternType(StylePattern pattern) => pattern.Kind switch
    {
        "drum" => "Drum", "bass" => "Bass", "chord" => "Accompaniment", "guitar" => "Guitar",
        _ => null,
    };

    /// <summary>
    /// Public entry point: the licence check comes first, then the staged conversion of
    /// ConvertLicensed with its guards and error wrapping.
    /// </summary>
    public static Pa4xToSolmerexReport Convert(string sourceSetDir, string outputSolmerexDir, Pa4xToSolmerexOptions? options = null)
    {
        // The licence check runs before any path is touched, so an unlicensed call fails without
        // reading the source or creating folders.
        LicenceGate.EnsureLicensed();
        return ConvertLicensed(sourceSetDir, outputSolmerexDir, options);
    }

    // The conversion itself, run right after Convert's licence check.
    internal static Pa4xToSolmerexReport ConvertLicensed(string sourceSetDir, string outputSolmerexDir, Pa4xToSolmerexOptions? options = null)
    {
        // A null options argument means the defaults of Pa4xToSolmerexOptions.
        options ??= new Pa4xToSolmerexOptions();
        if (string.IsNullOrWhiteSpace(sourceSetDir) || !Directory.Exists(sourceSetDir))
            throw new DirectoryNotFoundException("Source SET folder not found: " + sourceSetDir);
        if (string.IsNullOrWhiteSpace(outputSolmerexDir))
            throw new ArgumentException("Output SOLMEREX folder is required.", nameof(outputSolmerexDir));

        // Trailing separators are trimmed from both full paths, so "C:\Set\" and "C:\Set" compare
        // equal and the prefix test below adds exactly one separator.
        string srcFull = Path.GetFullPath(sourceSetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string dstFull = Path.GetFullPath(outputSolmerexDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Comparisons run on identity paths: a symlinked output folder that points back inside
        // the source must hit the same guards as a plain subfolder.
        if (string.Equals(srcFull, dstFull, StringComparison.OrdinalIgnoreCase)
            || dstFull.StartsWith(srcFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || PathAlias.IsInsideReal(dstFull, srcFull))
            throw new InvalidOperationException("Output SOLMEREX folder cannot be the same as or inside the source SET folder.");
        // The reverse case, where the output is a parent of the source, is checked through real
        // paths so that links are followed as well.
        if (PathAlias.IsInsideReal(srcFull, dstFull))
            throw new InvalidOperationException("Output SOLMEREX folder cannot be the same as or a parent of the source SET folder.");
        // A file at the output path, or a non-empty folder, is refused. An empty folder is
        // accepted and is later replaced by the finished work folder.
        if (File.Exists(dstFull) || Directory.Exists(dstFull) && Directory.EnumerateFileSystemEntries(dstFull).Any())
            throw new InvalidOperationException("Output SOLMEREX folder already exists and is not empty: " + dstFull + ". Choose a new folder.");

        // Source detection decides whether the folder is a supported SET. Its reject reason, when
        // one is given, is passed to the caller unchanged.
        var inspection = ConvertSetDetector.Inspect(srcFull);
        if (!inspection.IsPa4xSet)
            throw new InvalidOperationException(
                inspection.RejectReasonEn ?? $"Source is not a Korg Pa4X SET (detected: {inspection.DetectedLabel}).");

        // Size pre-check before writing anything.
        var pcmFiles = FindFiles(srcFull, "PCM", "*.PCM");
        // The PCM total is computed once and reused for the report, even when the library is not
        // copied.
        long totalPcmBytes = pcmFiles.Sum(f => new FileInfo(f).Length);
        // The cap is checked only when the library will be copied. For example, 600 MB of PCM
        // files against a 512 MB cap aborts here, before the work folder exists.
        if (options.CopyLibrary && options.MaxPcmBytes is { } cap && totalPcmBytes > cap)
            throw new InvalidOperationException(
                $"PCM size ({totalPcmBytes / 1048576.0:F1} MB) exceeds target RAM limit ({cap / 1048576.0:F1} MB). Conversion aborted before writing.");

        // Staged convert: write into a sibling work folder, verify, then move. A failure
        // cannot leave the caller's output folder behind half-written.
        string work = dstFull + ".converting_" + Guid.NewGuid().ToString("N")[..8];
        // The work folder is the output path plus ".converting_" and the first 8 hex digits of a
        // new GUID, so it sits next to the output. A failed conversion goes to the general
        // handler, which removes this folder; a failed move passes through untouched so the
        // written folder is kept.
        try
        {
            // ConvertInto writes only inside the work folder. dstFull is passed so that the report
            // records the final location.
            var report = ConvertInto(srcFull, work, dstFull, options, pcmFiles, totalPcmBytes);
            // A finished SOLMEREX that cannot be moved is reported with the work folder named, so it can
            // be renamed by hand.
            try
            {
                // The guard above lets only an empty existing output folder through, so a
                // non-recursive delete is enough and frees the path that Directory.Move needs.
                if (Directory.Exists(dstFull)) Directory.Delete(dstFull);
                Directory.Move(work, dstFull);
            }
            catch (Exception moveFailed) when (moveFailed is IOException or UnauthorizedAccessException)
            {
                throw new FinishedSolmerexNotMovedException(
                    $"The SOLMEREX is written and verified but could not be moved to {dstFull}: {moveFailed.Message} " +
                    $"Rename this folder by hand: {work}", moveFailed);
            }
            return report;
        }
        catch (FinishedSolmerexNotMovedException)
        {
            // Rethrown before the general handler so the cleanup below does not delete the
            // finished work folder.
            throw;
        }
        catch (Exception e)
        {
            // Only genuine failure modes are reported as conversion errors; anything unexpected
            // surfaces unchanged instead of being disguised as an end-user failure.
            string cleanupNote = "";
            // Cleanup is attempted for every failure. A cleanup error is kept as a note rather
            // than replacing the original exception.
            try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); }
            catch (Exception cleanupFailed) when (cleanupFailed is IOException or UnauthorizedAccessException)
            {
                cleanupNote = $" The unfinished folder could not be removed, delete it by hand: {work} ({cleanupFailed.Message})";
            }
            // When cleanup failed, every failure is wrapped so the caller still learns the path of
            // the leftover folder. Otherwise only data and file-system errors are wrapped, and
            // anything else is rethrown as it is.
            if (cleanupNote.Length == 0
                && e is not (InvalidDataException or IOException or UnauthorizedAccessException))
                throw;
            throw new IOException(
                $"Pa4X -> Pa5X conversion failed, no SOLMEREX was written to {dstFull}: {e.Message}{cleanupNote}", e);
        }
    }

    /// <summary>
    /// Writes the whole SOLMEREX into the work folder and returns the counts and warnings. An
    /// unreadable bank or entry becomes a warning, while a failed copy, write or verification
    /// throws and aborts the whole conversion.
    /// </summary>
    private static Pa4xToSolmerexReport ConvertInto(
        string srcFull, string work, string dstFull,
        Pa4xToSolmerexOptions options, List<string> pcmFiles, long totalPcmBytes)
    {
        var warnings = new List<string>();
        // SETUP.GBL gives the output folder name for each bank file stem.
        var gbl = GlobalBankNames.Load(Path.Combine(srcFull, "GLOBAL", "SETUP.GBL"));
        Directory.CreateDirectory(work);
        // Output bank folders in use, keyed by path without regard to case. Each holds the set of
        // file stems taken in it and the source file that claimed it first; BankFolder reads and
        // fills it.
        var folders = new Dictionary<string, (HashSet<string> Escaped, string Source)>(StringComparer.OrdinalIgnoreCase);

        // ---- PCM library: SOUND banks + MULTISMP + all PCM files ----------------------------------
        int soundBanks = 0, pcmCopied = 0;
        bool kmpCopied = false;
        // Every SOUND bank, the first KMP file in name order and every PCM file are copied under
        // lower-case names; any further KMP files are not copied.
        if (options.CopyLibrary)
        {
            foreach (var pcg in FindFiles(srcFull, "SOUND", "*.PCG"))
            {
                CopyVerified(pcg, Path.Combine(work, "SOUND", Path.GetFileName(pcg).ToLowerInvariant()), options.VerifyAfterWrite);
                soundBanks++;
            }
            var kmp = FindFiles(srcFull, "MULTISMP", "*.KMP").FirstOrDefault();
            if (kmp is not null)
            {
                CopyVerified(kmp, Path.Combine(work, "MULTISMP", Path.GetFileName(kmp).ToLowerInvariant()), options.VerifyAfterWrite);
                kmpCopied = true;
            }
            foreach (var pcm in pcmFiles)
            {
                CopyVerified(pcm, Path.Combine(work, "PCM", Path.GetFileName(pcm).ToLowerInvariant()), options.VerifyAfterWrite);
                pcmCopied++;
            }
        }

        // ---- PAD banks: one .pdc per pad ----------------------------------------------------------
        int pads = 0;
        // User pads keyed by the bank number that style links use and by slot. UserPad reads them,
        // so the styles converted later can embed them.
        var userPads = new Dictionary<(int BankId, int Slot), (string EscapedName, byte[] Plain)>();
        foreach (string padFile in FindFiles(srcFull, "PAD", "*.PAD"))
        {
            string bankStem = Path.GetFileNameWithoutExtension(padFile);
            KorfDocument doc;
            try { doc = KorfDocument.Load(padFile); }
            catch (Exception e) { warnings.Add($"PAD/{Path.GetFileName(padFile)}: {e.Message}"); continue; }
            var (bankDir, padNames) = BankFolder("PAD", gbl.PadBankFolder(bankStem), padFile);
            // Only banks named USER01 to USER10 are recorded for linking. The bank number is 19
            // plus the digits, so USER01 is bank 20 and USER10 is bank 29.
            var userMatch = System.Text.RegularExpressions.Regex.Match(bankStem, @"^USER(0[1-9]|10)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (var item in doc.Items)
            {
                string rawName = string.IsNullOrWhiteSpace(item.Name) ? $"Pad_{item.Slot}" : item.Name;
                // Bit 0x40 of the block type marks an entry that is skipped as protected. Styles
                // and keyboard sets use the same test.
                if ((item.BlockType & 0x40) != 0) { warnings.Add($"PAD/{bankStem}/{rawName}: protected/encrypted pad skipped"); continue; }
                byte[] padPlain, tree;
                try
                {
                    var padWarn = new List<string>();
                    padPlain = item.Decode();
                    tree = BuildPadTree(padPlain, padWarn).Save();
                    warnings.AddRange(padWarn.Select(n => $"PAD/{bankStem}/{rawName}: {n}"));
                }
                catch (Exception e) { warnings.Add($"PAD/{bankStem}/{rawName}: not converted: {e.Message}"); continue; }
                // The unique stem is taken only after the pad has been built, so a failed pad does
                // not reserve a name. A repeated name is made unique against the stems already
                // taken in this bank folder.
                string stem = SolmerexNames.UniqueFileStem(rawName, padNames);
                WriteVerified(Path.Combine(bankDir, stem + ".pdc"), tree);
                pads++;
                // The pad is stored under its stem passed through SolmerexNames.Unescape, together
                // with its decoded data, so a linked copy inside a style takes its name from the
                // written file.
                if (userMatch.Success)
                    userPads[(19 + int.Parse(userMatch.Groups[1].Value), item.Slot)] =
                        (SolmerexNames.Unescape(stem), padPlain);
            }
        }

        // ---- style banks: one .stg per style ------------------------------------------------------
        int styles = 0;
        foreach (var styleFile in FindFiles(srcFull, "STYLE", "*.STY"))
        {
            string bankStem = Path.GetFileNameWithoutExtension(styleFile);
            KorfDocument doc;
            try { doc = KorfDocument.Load(styleFile); }
            catch (Exception e) { warnings.Add($"STYLE/{Path.GetFileName(styleFile)}: {e.Message}"); continue; }
            var (bankDir, styleNames) = BankFolder("STYLE", gbl.StyleBankFolder(bankStem), styleFile);
            // Items are grouped by slot. Each slot needs a settings item, found by Kind 2 or else
            // by top byte 6 of the block type, and may have an element item, found by Kind 7 or
            // else by top byte 5. Slots without a settings item are dropped, and the rest keep the
            // order of their settings item in the bank.
            foreach (var (slot, setting, element) in doc.Items.GroupBy(i => i.Slot)
                .Select(g => (Slot: g.Key,
                    Setting: g.FirstOrDefault(i => i.Kind == 2) ?? g.FirstOrDefault(i => (i.BlockType >> 24) == 6),
                    Element: g.FirstOrDefault(i => i.Kind == 7) ?? g.FirstOrDefault(i => (i.BlockType >> 24) == 5)))
                .Where(g => g.Setting is not null)
                .OrderBy(g => doc.Items.IndexOf(g.Setting!)))
            {
                // A blank settings name falls back to the element's name, then to Style_ plus the
                // slot number.
                string rawName = string.IsNullOrWhiteSpace(setting!.Name) ? element?.Name ?? $"Style_{slot}" : setting.Name;
                if ((setting.BlockType & 0x40) != 0) { warnings.Add($"STYLE/{bankStem}/{rawName}: protected/encrypted style skipped"); continue; }
                // The stem is reserved before building because BuildStyleTree writes it into the
                // inner file names. On failure it is removed again so a later style can take it.
                string stem = SolmerexNames.UniqueFileStem(rawName, styleNames);
                byte[] styleTree;
                List<string> w;
                try
                {
                    byte[] dataPlain = setting.Decode();
                    // The element item, when present and not protected, is decoded as the settings
                    // block. Without it, BuildStyleTree writes no linked pads, keyboard set array
                    // or chord sequence.
                    byte[]? setPlain = element is null || (element.BlockType & 0x40) != 0 ? null : element.Decode();
                    w = new List<string>();
                    styleTree = BuildStyleTree(stem, dataPlain, setPlain, element?.BlockType ?? 0, w, UserPad).Save();
                    // Distinct drops warnings that several tracks or scenes of the same style
                    // repeat.
                    warnings.AddRange(w.Distinct().Select(n => $"STYLE/{bankStem}/{rawName}: {n}"));
                }
                catch (Exception e) { styleNames.Remove(stem); warnings.Add($"STYLE/{bankStem}/{rawName}: not converted: {e.Message}"); continue; }
                // Besides the generic read-back, the written style is parsed again through
                // Pa5xStyle.FromStyleTree, so a tree it cannot read fails verification.
                WriteVerified(Path.Combine(bankDir, stem + ".stg"), styleTree, reread => Pa5xStyle.FromStyleTree(reread, stem));
                styles++;
            }
        }

        // ---- keyboard sets: one .ksc per keyboard set ---------------------------------------------
        int kbdSets = 0;
        var perfFiles = FindFiles(srcFull, "KEYBOARDSET", "*.PRF");
        // PERFORM is searched only when KEYBOARDSET holds no PRF files at all, so the two folders
        // are never mixed.
        if (perfFiles.Count == 0) perfFiles = FindFiles(srcFull, "PERFORM", "*.PRF");
        foreach (var prfFile in perfFiles)
        {
            string bankStem = Path.GetFileNameWithoutExtension(prfFile);
            KorfDocument doc;
            try { doc = KorfDocument.Load(prfFile); }
            catch (Exception e) { warnings.Add($"KEYBOARDSET/{Path.GetFileName(prfFile)}: {e.Message}"); continue; }
            var (bankDir, setNames) = BankFolder("KEYBOARDSET", gbl.KeyboardSetBankFolder(bankStem), prfFile);
            foreach (var item in doc.Items)
            {
                string rawName = string.IsNullOrWhiteSpace(item.Name) ? $"KbdSet_{item.Slot}" : item.Name;
                if ((item.BlockType & 0x40) != 0) { warnings.Add($"KEYBOARDSET/{bankStem}/{rawName}: protected/encrypted entry skipped"); continue; }
                byte[] tree;
                var w = new List<string>();
                try
                {
                    // Standalone entries are read with row group -1 and controls group 0, unlike
                    // the per-group reads of a style's settings in KeyboardSetArray.
                    tree = BuildKeyboardSetTree(item.Decode(), w).Save();
                }
                catch (Exception e) { warnings.Add($"KEYBOARDSET/{bankStem}/{rawName}: {e.Message}"); continue; }
                warnings.AddRange(w.Select(x => $"KEYBOARDSET/{bankStem}/{rawName}: {x}"));
                // As with pads, the stem is reserved only after a successful build.
                WriteVerified(Path.Combine(bankDir, SolmerexNames.UniqueFileStem(rawName, setNames) + ".ksc"), tree);
                kbdSets++;
            }
        }

        // The counts include only entries that were actually written; skipped and failed entries
        // appear only as warnings.
        var report = new Pa4xToSolmerexReport(srcFull, dstFull, styles, kbdSets, pads, soundBanks,
            pcmCopied, totalPcmBytes, kmpCopied, warnings);
        // The report is written into the work folder, so it moves to the output together with the
        // converted files.
        WriteReport(Path.Combine(work, "ConversionReport.txt"), report);
        return report;

        // The output folder of a bank; two sources that map to the same folder share it and its names.
        (string Dir, HashSet<string> Names) BankFolder(string category, string folder, string sourceFile)
        {
            // When two bank files map to the same folder, they get back the same name set, so
            // UniqueFileStem keeps their entries apart inside one folder.
            string dir = Path.Combine(work, category, folder);
            string source = Path.GetFileName(sourceFile);
            if (folders.TryGetValue(dir, out var taken))
            {
                warnings.Add($"{category}/{source}: same Pa5X folder \"{folder}\" as {taken.Source}; the entries of both are in it, a repeated name got (n)");
                return (dir, taken.Escaped);
            }
            Directory.CreateDirectory(dir);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            folders[dir] = (names, source);
            return (dir, names);
        }

        void WriteVerified(string path, byte[] bytes, Action<Pa5xTree>? check = null)
        {
            string relative = Path.GetRelativePath(work, path);
            // FileMode.CreateNew throws if the file already exists, so a name collision fails
            // instead of overwriting a file.
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                fs.Write(bytes);
            // Without verification, the file is written and not read back.
            if (!options.VerifyAfterWrite) return;
            byte[] reread = File.ReadAllBytes(path);
            try
            {
                // The bytes are compared first, then the read-back is parsed, then the optional
                // per-file check and the caller's ExtraVerify hook run with the path relative to
                // the work folder.
                if (!reread.AsSpan().SequenceEqual(bytes))
                    throw new InvalidDataException("the file read back differs from what was written");
                var parsed = Pa5xTree.Parse(reread);
                check?.Invoke(parsed);
                options.ExtraVerify?.Invoke(relative, parsed);
            }
            catch (Exception e)
            {
                // Every verification failure becomes an InvalidDataException naming the relative
                // path, which ConvertLicensed reports as a conversion failure.
                throw new InvalidDataException("Verification failed after writing " + relative + ": " + e.Message, e);
            }
        }

        (string EscapedName, byte[] Plain)? UserPad(int bank, int slot)
            => userPads.TryGetValue((bank, slot), out var pad) ? pad : null;
    }

    // ══════════════════════════════════════════════════════════════════════════════════════════════
    // Style
    // ══════════════════════════════════════════════════════════════════════════════════════════════

    /// <summary>Link entries of a style with linked pads: the converted user pads plus the repeated
    /// links that point at an already written pad. Factory pads and slots without a pad are reported
    /// as warnings.</summary>
    private static List<(Pa5xNode? Root, string Name, int FileId, string? Duplicate)> LinkedPads(
        byte[] setPlain, Func<int, int, (string EscapedName, byte[] Plain)?>? linkedPad, List<string>? warnings)
    {
        // Each entry holds the pad node to embed, or null for a repeated link that reuses an
        // earlier file. It also holds the file name, the file id and, for a repeated link, the
        // name of the pad whose content it repeats.
        var links = new List<(Pa5xNode? Root, string Name, int FileId, string? Duplicate)>();
        // Records the first bank and slot seen for each escaped name, to catch two different pads
        // that share a name.
        var seen = new Dictionary<string, (int Bank, int Slot)>(StringComparer.OrdinalIgnoreCase);
        // Counts how often each bank and slot has been linked: the first link gets the plain name,
        // the second gets the name with (1), and a third is dropped.
        var referenced = new Dictionary<(int Bank, int Slot), int>();
        var factoryLinks = new List<string>();
        var unreadableLinks = new List<string>();
        string? flatLinks = StyleLinks.PadLinksNotRead(setPlain);
        if (flatLinks is not null)
            warnings?.Add($"linked pads: the pad links of this settings layout {flatLinks}");
        bool flatPads = FlatSettings.IsFlat(setPlain);
        // Pads are handled in pad index order, so the lowest pad index gets the plain name.
        foreach (var pad in StyleLinks.PadChunks(setPlain).OrderBy(p => p.Index))
        {
            // Links to banks below StyleLinks.FirstUserPadBank are collected for one summary
            // warning instead of being written.
            if (pad.Bank < StyleLinks.FirstUserPadBank) { factoryLinks.Add($"Pad {pad.Index + 1} bank {pad.Bank} slot {pad.Slot}"); continue; }
            var own = linkedPad?.Invoke(pad.Bank, pad.Slot);
            // A null lookup result (an empty slot, a missing bank or an unconverted pad) is
            // collected into a separate summary.
            if (own is null) { unreadableLinks.Add($"Pad {pad.Index + 1} bank {pad.Bank} slot {pad.Slot}"); continue; }
            // A link is dropped when its pad has not been linked yet but its name was first seen
            // on another bank or slot, or when the pad is already linked twice. For example, Pad 1
            // and Pad 3 both pointing at bank 20 slot 5 give "X" and "X(1)", and a Pad 4 pointing
            // at the same slot is dropped.
            if (referenced.GetValueOrDefault((pad.Bank, pad.Slot)) == 0
                && seen.TryGetValue(own.Value.EscapedName, out var at) && (at.Bank != pad.Bank || at.Slot != pad.Slot)
                || referenced.GetValueOrDefault((pad.Bank, pad.Slot)) >= 2)
            {
                warnings?.Add($"Pad {pad.Index + 1} ({own.Value.EscapedName}): {(referenced.GetValueOrDefault((pad.Bank, pad.Slot)) >= 2 ? "the pad is linked a third time" : "another pad with this name is linked before it")}, left out (not seen in Korg's converter output)");
                continue;
            }
            // The count is raised before the name check below, so a link dropped there still
            // counts toward the limit of two.
            referenced[(pad.Bank, pad.Slot)] = referenced.GetValueOrDefault((pad.Bank, pad.Slot)) + 1;
            seen.TryAdd(own.Value.EscapedName, (pad.Bank, pad.Slot));
            string name = referenced[(pad.Bank, pad.Slot)] == 1 ? own.Value.EscapedName : $"{own.Value.EscapedName}(1)";
            // Only a second link carries the original name as its duplicate content; a first link
            // has none.
            string? fileContent = referenced[(pad.Bank, pad.Slot)] == 1 ? null : own.Value.EscapedName;
            // When a node with this file name is already in the list, a second link is added
            // without a node of its own and points at the earlier content. A first link whose name
            // is taken is dropped.
            if (links.Any(p => p.Root is not null && string.Equals(p.Root.Name, name + ".pdc", StringComparison.OrdinalIgnoreCase)))
            {
                if (fileContent is not null)
                    links.Add((null, name + ".pdc", 0x11 + pad.Index, fileContent));
                else
                    warnings?.Add($"Pad {pad.Index + 1} ({own.Value.EscapedName}): a repeated link before it already holds this name, left out (not seen in Korg's converter output)");
                continue;
            }
            var padWarn = new List<string>();
            // The pad is rebuilt with the link's setup bytes, so the embedded copy uses the
            // style's setup instead of the plain setup of the separate .pdc file.
            var tree = BuildPadTree(own.Value.Plain, padWarn, pad.Setup, flatPads);
            if (flatPads)
                warnings?.Add($"Pad {pad.Index + 1} ({own.Value.EscapedName}): linked from flat 0900 03 settings, its setup (CC7, CC10, CC91, CC93 of the pad record, NRPN 3/0 = 127) is written as Korg's converter did for the 4 factory pads of the one such style that was compared (unproven for a user pad)");
            // Only the pad warnings that start with "linked pad:" are passed on; the others were
            // already reported when the pad file itself was written.
            warnings?.AddRange(padWarn.Where(n => n.StartsWith("linked pad:", StringComparison.Ordinal))
                .Select(n => $"Pad {pad.Index + 1} ({own.Value.EscapedName}): {n}"));
            var node = new Pa5xNode(name + ".pdc");
            node.Children.AddRange(tree.Root.Children);
            // The file id is 0x11 plus the pad index, so Pad 1 is 0x11 and Pad 4 is 0x14. The node
            // takes over the children of the built tree's root.
            links.Add((node, node.Name, 0x11 + pad.Index, fileContent));
        }
        if (factoryLinks.Count > 0)
            warnings?.Add("linked factory pads not written (their content is not in the SET; Korg's converter writes them from its own library): " + string.Join(", ", factoryLinks));
        if (unreadableLinks.Count > 0)
            warnings?.Add("linked user pads not written (empty slot, bank not in the SET, or a pad that was not converted; Korg's converter leaves out links to empty slots and missing banks): " + string.Join(", ", unreadableLinks));
        return links;
    }

    /// <summary>The settings block's four keyboard groups → the Pa5X <c>.ksa</c> container: one
    /// <c>ks1..ks4</c> entry per group, each holding one <c>.ksc</c>. Null when a group cannot be read.</summary>
    private static Pa5xNode? KeyboardSetArray(string ksaName, byte[] setPlain, List<string>? warnings)
    {
        var root = new Pa5xNode(ksaName);
        var clips = new List<string>();
        // A version 1 settings block with a single group fills only STS 1 from the settings. STS 2
        // to 4 get four DefaultPart parts and the default controls.
        bool single = FlatSettings.TryRead(setPlain, out int version, out int groupCount, out _) && version == 1 && groupCount == 1;
        // groupCount holds whatever TryRead set through its out parameter. With more than one
        // group, the flat settings name is reported instead of written.
        if (groupCount > 1)
        {
            string? n = FlatSettings.Name(setPlain);
            if (n is { Length: > 0 })
                warnings?.Add($"keyboard set array (STS): the flat settings hold the name \"{n}\", which is not written (Korg's converter gave it to STS 1 of the 2 styles with one keyboard group; with {groupCount} groups it is not known)");
        }
        for (int group = 0; group < 4; group++)
        {
            Pa5xNode ksc;
            if (single && group > 0)
                ksc = KeyboardSetRoot(Enumerable.Repeat(DefaultPart, 4).ToArray(), KeyboardSetParams.DefaultControlsXml);
            else
            {
                try
                {
                    // The row group and the controls group are both the loop index, so STS n reads
                    // group n-1 of the settings.
                    ksc = KeyboardSetRoot(setPlain, group, group, $"STS {group + 1}", warnings);
                }
                catch (InvalidDataException e)
                {
                    // The number of keyboard groups in the rows (the highest group plus one, or -1
                    // when no rows can be read) chooses the warning text.
                    int groups = SettingsSoundRows.TryReadKeyboardRows(setPlain, out var rows) && rows.Count > 0
                        ? rows.Max(r => r.Group) + 1 : -1;
                    warnings?.Add(groups is >= 0 and < 4
                        ? $"keyboard set array (STS) not written: the settings hold {groups} keyboard group(s) only (Korg's converter writes the missing STS with default values; seen only for flat 0900 03 settings with one group)"
                        : "keyboard set array (STS) not written: " + e.Message);
                    // One unreadable group drops the whole array, so no STS entries are written
                    // for this style.
                    return null;
                }
            }
            // Each group's clip file is named after the group by KeyboardSetParams. The names are
            // collected in order for the array's ClipDescription.
            string clip = KeyboardSetParams.GroupName(setPlain, group) + ".ksc";
            clips.Add(clip);
            var wrapper = new Pa5xNode($"ks{group + 1}");
            var clipNode = new Pa5xNode(clip);
            clipNode.Children.AddRange(ksc.Children);
            wrapper.Children.Add(clipNode);
            root.Children.Add(wrapper);
        }
        root.Children.Add(XmlLeaf("ClipDescription.xml", Pa4xToSolmerexXml.KeybSetArrayXml(clips)));
        return root;
    }

    /// <summary>Start and sync of a scene's clips, from the cue mode in the element header.</summary>
    private static (int Start, int Sync) SceneSync(StyleElement element, int role, List<string>? warnings)
    {
        // The header layout decides where the cue mode byte sits: byte 2 equal to 0x18 gives
        // offset 27, otherwise byte 3 equal to 0x16 gives offset 26, otherwise there is none. A
        // value above 3, or an offset past the header, counts as no cue mode (-1).
        var header = element.Header;
        bool modern = header.Length >= 3 && header[2] == 0x18;
        bool older = !modern && header.Length >= 4 && header[3] == 0x16;
        int cueAt = modern ? 27 : older ? 26 : int.MaxValue;
        int cueMode = cueAt < header.Length && header[cueAt] <= 3 ? header[cueAt] : -1;
        // Older-layout variations (roles 0 to 3) are always written with cue mode 3. Older fills
        // without a cue mode are written with 1, and any other missing cue mode with 2.
        if (older && role < 4)
        {
            if (cueMode is 0 or 1 or 3)
                warnings?.Add($"{StyleSequence.ElementName(role)}: the element has cue mode {cueMode}; it is written with start 4 sync 3 as for every older-layout Variation that was compared, which all held cue mode 2 or none (unproven for this value)");
            cueMode = 3;
        }
        else if (cueMode < 0 && older && role is 6 or 7 or 13 or 14)
        {
            cueMode = 1;
            warnings?.Add($"{StyleSequence.ElementName(role)}: the element has no cue mode, its clips are written with start 1 sync 3 as Korg's converter did for the one such Fill that was compared (unproven)");
        }
        else if (cueMode < 0) cueMode = 2;
        // A cue mode below 2 gives start 1, otherwise 4; an odd cue mode gives sync 3, otherwise
        // 2. So mode 0 gives (1,2), 1 gives (1,3), 2 gives (4,2) and 3 gives (4,3).
        return (cueMode < 2 ? 1 : 4, (cueMode & 1) == 1 ? 3 : 2);
    }

    private static bool PlaysSavedSounds(uint setBlockType, byte[]? setPlain, List<string>? warnings)
    {
        // Only flag 1 in a non-flat layout returns true. Flag 0 returns false without a warning; a
        // missing flag, any other value or a flat layout returns false with a warning.
        if (setPlain is null) return false;
        int? flag = NativeStyleSettings.SavedSoundsFlag(setBlockType, setPlain);
        bool flatLayout = (setBlockType >> 8) is 0x090002 or 0x090003;
        if (flag == 0) return false;
        if (flag == 1 && !flatLayout) return true;
        warnings?.Add((flag is null ? "the settings do not show whether the style plays the sounds of its elements or the "
            + "ones saved in its settings" : flatLayout ? "the flat settings layout says the style plays the sounds saved in its settings"
            : $"the byte that says which sounds the style plays holds {flag}, neither 0 nor 1") + ": the sounds of the elements are written (unproven: not in Korg's converter output that was compared)");
        return false;
    }

    /// <summary>The style's own row of the setting block: the four bytes before the row hold its
    /// length, big-endian.</summary>
    private static byte[]? SettingsRow(NativeStyleSettings? settings, byte[]? block, int track)
    {
        // Only tracks whose settings entry has EQ have a row here. The row starts at the track's
        // volume offset less 16.
        if (settings is null || block is null || track >= settings.Tracks.Count || !settings.Tracks[track].HasEq) return null;
        int volumeOffset = settings.Tracks[track].VolumeOffset - 16;
        if (volumeOffset < 4) return null;
        // The row length is read big-endian from the four bytes before the row and is accepted
        // only if the row fits in the block. For example, a volume offset of 116 gives a row at
        // 100 whose length is read from bytes 96 to 99.
        int length = BinaryPrimitives.ReadInt32BigEndian(block.AsSpan(volumeOffset - 4));
        return length >= 0 && length <= block.Length - volumeOffset ? block[volumeOffset..(volumeOffset + length)] : null;
    }

    /// <summary>The patterns an element plays, with the track each one is assigned to.</summary>
    private static IEnumerable<(int Track, StylePattern Pattern)> ElementPatterns(StyleSequence seq, int element)
    {
        // The slot index continues across elements: element e starts after the slot counts of all
        // playlists of the earlier elements.
        int slot = 0;
        for (int e = 0; e < element; e++)
            slot += seq.Elements[e].Playlists.Sum(p => p.SlotCount);
        foreach (var playlist in seq.Elements[element].Playlists)
        {
            // The loop stops at the slot count or when the table has no entry for slot s,
            // whichever comes first; entry s needs index 2+2s.
            for (int s = 0; s < playlist.SlotCount && 2 + 2 * s < playlist.Table.Length; s++)
            {
                // Slot patterns are one-based. A 0, a missing slot or a number past the pattern
                // list yields nothing for that slot.
                int pattern = slot + s < seq.SlotPatterns.Count ? seq.SlotPatterns[slot + s] - 1 : -1;
                if (pattern >= 0 && pattern < seq.Patterns.Count)
                    yield return (playlist.Slot(s).Item2, seq.Patterns[pattern]);
            }
            slot += playlist.SlotCount;
        }
    }

    private static bool HasEvents(StylePattern pattern, string element, List<string>? warnings)
    {
        try
        {
            // A pattern with only meta events counts as empty. An unreadable pattern is reported
            // and also counts as empty.
            return StyleSequence.ParseEvents(pattern.Body, out _).Any(ev => ev.Kind != StyleEventKind.Meta);
        }
        catch (StyleFormatException e)
        {
            warnings?.Add($"{element}: a {pattern.Kind} pattern cannot be read ({e.Message}); it counts as empty");
            return false;
        }
    }

    /// <summary>One Pa4X style → the <c>.stg</c> container tree: one scene per playable element with
    /// one clip per style track, the linked pads, the keyboard set array and the chord sequence.</summary>
    public static Pa5xTree BuildStyleTree(string escapedName, byte[] dataPlain, byte[]? setPlain, uint setBlockType,
        List<string>? warnings = null, Func<int, int, (string EscapedName, byte[] Plain)?>? linkedPad = null)
    {
        var data = StyleSequence.Parse(dataPlain);
        int tempo = (setPlain is null ? null : NativeStyleSettings.Musical(setBlockType, setPlain).Tempo) ?? data.SourceTempo ?? 120;
        // Only this value is clamped. Tempo 120 gives 500000 microseconds per beat and tempo 400
        // gives 200000, while the clips get the unclamped tempo.
        int usPerBeat = 60_000_000 / Math.Clamp(tempo, 30, 300);
        var soundRecords = new Dictionary<(int Element, int Track), ElementSoundRecord>();
        // Sound records are keyed by element and track. Any failure clears them all, so no record
        // from a partly read list is used.
        try { foreach (var rec in StyleElementSounds.Read(dataPlain)) soundRecords[(rec.Element, rec.Track)] = rec; }
        catch (Exception e)
        {
            soundRecords.Clear();
            warnings?.Add($"the sound records of the elements cannot be read ({e.Message}): sounds are taken from the "
                + "rendered tracks, expression is 127");
        }
        NativeStyleSettings? settings = null;
        if (setPlain is not null)
        {
            try
            {
                settings = NativeStyleSettings.Read(setBlockType, setPlain);
                // For this settings layout, an empty track list is filled from Pa700StyleTrackMix
                // instead.
                if ((setBlockType >> 8) == 0x090200 && settings.Tracks.Count == 0)
                    settings = settings with { Tracks = Pa700StyleTrackMix.Read(setPlain, true) };
            }
            catch (Exception e)
            {
                warnings?.Add("the style settings cannot be read (" + e.Message + "): track volumes are taken from the rendered tracks");
            }
        }
        bool useSavedSounds = PlaysSavedSounds(setBlockType, setPlain, warnings);
        if (setPlain is null)
            warnings?.Add("no readable settings block (none in the SET, or it is protected): tempo is taken from the pattern data (120 without one), track volumes and controllers, the chord sequence, the keyboard sets of the style and linked pads are not written; not in Korg's converter output that was compared");
        var trackParams = StyleTrackParams.ElementRecords(dataPlain);
        byte[]? controlHeader = setPlain is null ? null : NativeStyleSettings.TrackControlHeader(setBlockType, setPlain);
        byte[]? flatHeader = setPlain is null ? null : NativeStyleSettings.FlatHeader(setBlockType, setPlain);
        // The flat header is used only when FlatSettings can read the block; otherwise none of the
        // flat-derived parameters are taken from it.
        if (flatHeader is not null && !FlatSettings.TryRead(setPlain!, out _, out _, out _))
        {
            flatHeader = null;
            warnings?.Add("flat settings layout: the block does not have the sizes of the compared ones: WrapAroundDegree, "
                + "KeyRange, LimitKeyRange and FillMode are not taken from it");
        }
        string? headerWarning = StyleTrackParams.FlatHeaderWarning(flatHeader);
        if (headerWarning is not null) warnings?.Add(headerWarning);
        var main = new Pa5xNode("Main.ssn");
        var scenes = new List<(int Scene, int Role, string Name)>();
        var written = new List<(int Scene, Pa5xNode Node)>();
        var sceneData = new List<(int Scene, int Role, (int Beats, int Ticks) Time, byte[]? Params, byte[]? Element)>();
        // Clip type per track, carried over between elements: a later element that names a type
        // replaces it, and one that names none keeps the earlier type.
        var clipType = new string?[StyleSequence.TrackNames.Length];
        for (int e = 0; e < data.Elements.Count; e++)
        {
            var patterns = ElementPatterns(data, e).ToList();
            // Types are collected before the enabled and empty checks, so an element that is
            // skipped still sets the track types for the elements after it.
            foreach (var g in patterns.Where(p => (uint)p.Track < clipType.Length).GroupBy(p => p.Track))
                clipType[g.Key] = g.Select(p => Pa5xPatternType(p.Pattern)).FirstOrDefault(t => t is not null) ?? clipType[g.Key];
            var role = data.Elements[e].BitIndex;
            if (role < 0 || !data.Elements[e].IsEnabled) continue;
            // An element is written only if its role is non-negative, it is enabled and at least
            // one of its patterns holds a non-meta event.
            if (patterns.Count(p => HasEvents(p.Pattern, StyleSequence.ElementName(role), warnings)) == 0) continue;
            if (role >= Pa5xSceneNames.Length)
            {
                if (role == 15)
                    warnings?.Add("Break 2 not converted: the Pa5X scene Korg writes for it is not known");
                continue;
            }
            var rendered = data.Render(e);
            string sceneFile = Pa5xSceneNames[role] + ".scn";
            var stamp = data.Elements[e].TimeSignature;
            if (stamp is null)
                warnings?.Add($"{StyleSequence.ElementName(role)}: the element header holds no time signature, 4/4 is written "
                    + "(unproven: no such element in Korg's converter output)");
            // When the header has no time signature, it is written as (4, 2), matching the warning
            // above.
            var (beats, ticks) = stamp ?? (BeatsPerBar: 4, TicksPerBeat: 2);
            var scene = new Pa5xNode(sceneFile);
            var (start, sync) = SceneSync(data.Elements[e], role, warnings);
            scenes.Add((Pa5xSceneNumbers[role], role, sceneFile));
            sceneData.Add((Pa5xSceneNumbers[role], role, (beats, ticks),
                e < trackParams.Count ? trackParams[e] : null, data.Elements[e].Header));
            foreach (var (track, _, clipFile, clipTrackType) in SceneTracks)
            {
                string type = clipType[track] ?? clipTrackType;
                StyleTrackSound? trackSound = track < rendered.Sounds.Count ? rendered.Sounds[track] : null;
                ElementSoundRecord? rec = soundRecords.GetValueOrDefault((e, track));
                // Volume prefers the track's settings entry, then the rendered track, then 100.
                // Expression comes only from the element's sound record, and is 127 without one.
                int volume = settings is not null && track < settings.Tracks.Count ? settings.Tracks[track].Volume : trackSound?.Volume ?? 100;
                int expression = rec?.Volume ?? 127;
                StyleTrackSound? saved = useSavedSounds && settings is not null && track < settings.Tracks.Count
                    ? settings.Tracks[track].Sound : null;
                if (useSavedSounds && saved is null)
                    warnings?.Add($"{StyleSequence.TrackNames[track]}: the style plays the sounds saved in its settings, but the settings row of this track holds no sound that can be read; the sound of the element is written (unproven: not in Korg's converter output that was compared)");
                // Sound precedence is: the sound saved in the settings when the style plays saved
                // sounds, then the element's sound record, then the rendered track, then msb 121,
                // lsb 0, program 0.
                int msb = saved?.Msb ?? rec?.Msb ?? trackSound?.Msb ?? 121;
                int lsb = saved?.Lsb ?? rec?.Lsb ?? trackSound?.Lsb ?? 0;
                int program = saved?.Program ?? rec?.Program ?? trackSound?.Program ?? 0;
                var events = StyleClipEvents.Variations(data, e, track, ClipChannel);
                var (keySf, keyMinor) = StyleClipEvents.KeySignature(events);
                byte[]? row = SettingsRow(settings, setPlain, track);
                // Pan is passed only for tracks without EQ, which are exactly the tracks for which
                // SettingsRow returns null.
                int? panpot = settings is not null && track < settings.Tracks.Count && !settings.Tracks[track].HasEq
                    ? settings.Tracks[track].Pan : null;
                // Older settings layouts end before the third effect send (CC94); it is written as 0.
                bool modern = (setBlockType >> 8) >= 0x090200;
                if (!modern && row is not null && row.Length >= 50 && row[47] != 0)
                    warnings?.Add($"{StyleSequence.TrackNames[track]}: older settings layout, CC94 (third effect send) written as 0 although byte 47 of the track row is {row[47]} (unproven: not in Korg's converter output that was compared)");
                var bytes = SmfWriter.WriteClipTracks(tempo, beats, ticks, keySf, keyMinor,
                    StyleClipEvents.Setup(ClipChannel, msb, lsb, program, volume, expression, row, modern, events, panpot), events);
                var node = new Pa5xNode(clipFile);
                node.Children.Add(new Pa5xNode("Main.mid", true, bytes));
                var setting = StyleTrackParams.ForStyle(e < trackParams.Count ? trackParams[e] : null, data.Elements[e].Header, controlHeader, track, warnings, flatHeader);
                node.Children.Add(XmlLeaf("ClipDescription.xml", Pa4xToSolmerexXml.PadClipXml(
                    type, start, role < 4, sync, StyleClipEvents.OriginalChordXml(events, type), StyleTrackParams.Xml(type, setting), StyleTrackParams.ChordTableXml(data.Elements[e].Header))));
                scene.Children.Add(node);
            }
            scene.Children.Add(XmlLeaf("SceneDescription.xml", Pa4xToSolmerexXml.StyleSceneDescriptionXml(beats, ticks, StyleTrackParams.SceneOctaveTuningXml(data.Elements[e].Header))));
            written.Add((Pa5xSceneNumbers[role], scene));
        }
        // Scenes and nodes are ordered by scene number, not by element order, so Intro1 (scene 1)
        // comes before Var1 (scene 4).
        scenes.Sort((a, b) => a.Scene.CompareTo(b.Scene));
        main.Children.AddRange(written.OrderBy(n => n.Scene).Select(n => n.Node));
        int? startElement = setPlain is null ? null : NativeStyleSettings.StartElement(setBlockType, setPlain);
        // Only roles that were actually written can be named as the start element or in the
        // next-scene attribute.
        var writtenRoles = new HashSet<int>(scenes.Select(r => r.Role));
        main.Children.Add(XmlLeaf("SessionDescription.xml", Pa4xToSolmerexXml.StyleInnerSessionXml(scenes, NextScenesAttributes(startElement, writtenRoles))));

        var stc = new Pa5xNode(escapedName + ".stc");
        stc.Children.Add(main);
        stc.Children.Add(new Pa5xNode("MFX.mid", true, SmfWriter.WriteEmptyMfx(tempo)));
        stc.Children.Add(XmlLeaf("ClipDescription.xml", Pa4xToSolmerexXml.StyleClipXml(tempo, InitialAttributes(startElement, writtenRoles),
            StyleTrackParams.FillModeXml(controlHeader, flatHeader) + StyleTrackParams.LimitKeyRangeXml(controlHeader, flatHeader),
            StyleTrackParams.StyleTrackRoutes(setBlockType, setPlain))));

        var scene1 = new Pa5xNode("Scene1.scn");
        scene1.Children.Add(stc);
        // Without a settings block, no links, keyboard set array or chord sequence is built.
        var links = setPlain is null ? [] : LinkedPads(setPlain, linkedPad, warnings);
        // Repeated links have no node of their own; they appear only in the scene description,
        // under their duplicate name.
        scene1.Children.AddRange(links.Where(p => p.Root is not null).Select(p => p.Root!));
        var ksa = setPlain is null ? null : KeyboardSetArray(escapedName + ".ksa", setPlain, warnings);
        if (ksa is not null) scene1.Children.Add(ksa);
        var csqP = setPlain is null ? null : StyleChordSequence.Read(setBlockType, setPlain, warnings);
        // The time signatures of the written scenes are passed in scene number order.
        var csqNode = csqP is null ? null : StyleChordSequence.Clip(escapedName + ".csc", csqP,
            sceneData.OrderBy(f => f.Scene).Select(f => f.Time).ToList(), warnings);
        if (csqNode is not null) scene1.Children.Add(csqNode);
        StyleChordSequence.WarnChordTracksLeftOut(sceneData.Select(f => (f.Role, f.Params, f.Element)), warnings);
        scene1.Children.Add(XmlLeaf("SceneDescription.xml", Pa4xToSolmerexXml.OuterSceneDescriptionXml(escapedName + ".stc",
            links.Select(p => (p.Name, p.FileId, p.Duplicate)), ksa?.Name, csqNode?.Name)));

        // The outer container holds the session root and the stage description. The stage takes
        // the microseconds per beat, the track mutes and the live-set links of the written scenes.
        var root = new Pa5xNode("Main.ssn");
        root.Children.Add(scene1);
        root.Children.Add(XmlLeaf("SessionDescription.xml", Pa4xToSolmerexXml.OuterSessionDescriptionXml()));
        var container = new Pa5xNode("");
        container.Children.Add(root);
        container.Children.Add(XmlLeaf("StageDescription.xml", Pa4xToSolmerexXml.StageDescriptionXml(usPerBeat, StyleTrackParams.StageTrackMutes(setBlockType, setPlain),
            StyleLinks.LiveSetLinks(scenes.Select(r => (r.Scene, r.Role))))));
        return Pa5xTree.Create(256, container);
    }

    /// <summary>One keyboard set of the 4X settings → the keyboard set node: its four parts in the
    /// order Lower, Upper 1-3 plus the control functions.</summary>
    private static Pa5xNode KeyboardSetRoot(byte[] prfPlain, int rowGroup, int controlsGroup, string what, List<string>? warnings)
    {
        // Both an unreadable layout and a read that reports a fault throw InvalidDataException.
        // KeyboardSetArray turns this into a warning, and ConvertInto into a skipped entry.
        if (!PerformanceSounds.TryReadStructural(prfPlain, rowGroup, out var parts, out string? fault))
            throw new InvalidDataException(what + " not converted: its 4 keyboard parts cannot be read (unknown block layout)");
        if (fault is not null)
            throw new InvalidDataException(what + " not converted: its keyboard parts cannot be read reliably (" + fault + ")");
        // Parts arrive in read order 0 to 3 and are written as Lower, then Upper 1 to 3: part 3
        // becomes Lower, and parts 0, 1 and 2 become Upper1 to Upper3.
        return KeyboardSetRoot(new[] { parts[3], parts[0], parts[1], parts[2] },
            KeyboardSetParams.ControlsXml(prfPlain, controlsGroup, warnings, what));
    }

    private static Pa5xNode KeyboardSetRoot(PerformanceTrackSound[] parts, string controls)
    {
        string[] partFiles = ["Lower.mid", "Upper1.mid", "Upper2.mid", "Upper3.mid"];
        var root = new Pa5xNode("");
        // Each part becomes a setup-only MIDI file at tempo 120. Every call here passes four
        // parts, one for each file name.
        for (int i = 0; i < parts.Length; i++)
            root.Children.Add(new Pa5xNode(partFiles[i], true,
                SmfWriter.WriteSetupOnly(ClipChannel, parts[i].Msb, parts[i].Lsb, parts[i].Program, parts[i].Volume, 120)));
        root.Children.Add(new Pa5xNode("MFX.mid", true, SmfWriter.WriteEmptyMfx(120)));
        root.Children.Add(XmlLeaf("ClipDescription.xml", Pa4xToSolmerexXml.KeyboardSetClipXml(parts, controls)));
        return root;
    }

    public static Pa5xTree BuildKeyboardSetTree(byte[] prfPlain, List<string>? warnings = null)
        => Pa5xTree.Create(256, KeyboardSetRoot(prfPlain, rowGroup: -1, controlsGroup: 0, "keyboard set", warnings));

    /// <summary>One Pa4X pad → one self-contained <c>.pdc</c> container: the pad's clip on one track
    /// plus its clip description. A pad sequence that cannot be read gives an empty clip.</summary>
    public static Pa5xTree BuildPadTree(byte[] padPlain, List<string>? warnings = null, byte[]? link = null, bool flatLink = false)
    {
        // These defaults are used when the sequence cannot be read: one empty variation, msb 121,
        // lsb 0, program 0, volume 100, a (4, 2) signature, looping and sync 1.
        var variations = new List<ClipVariation> { new(Array.Empty<(int, byte[])>(), 0, null) };
        int msb = 121, lsb = 0, program = 0, volume = 100;
        var sig = (Beats: 4, Ticks: 2);
        bool drum = false;
        bool offsetLoop = true;
        int sync = 1;
        string? clipType = null;
        ClipTrackParams? trackParams = null;
        byte[] initHeaderBlock = Array.Empty<byte>();
        try
        {
            var data = StyleSequence.Parse(padPlain);
            if (data.HeadTail.Length >= 16)
            {
                // A non-zero byte 14 of the head tail turns looping on. Byte 15 maps 0 to sync 0,
                // 1 to sync 2 and anything else to sync 1, with a warning only for values above 2.
                offsetLoop = data.HeadTail[14] != 0;
                sync = data.HeadTail[15] switch { 0 => 0, 1 => 2, _ => 1 };
                if (data.HeadTail[15] > 2) warnings?.Add($"unknown pad sync type {data.HeadTail[15]}: written as sync 1");
            }
            else warnings?.Add("the pad header has no loop / sync bytes: written as a loop with sync 1");
            if (data.Elements.Count > 0)
            {
                clipType = ElementPatterns(data, 0).Select(p => Pa5xPatternType(p.Pattern)).FirstOrDefault(t => t is not null);
                var rendered = data.Render(0);
                sig = data.Elements[0].TimeSignature ?? sig;
                // The pad's track is the track of slot 0 in the first playlist that has slots and
                // a table of at least 4 bytes, or track 0 without one. Patterns on any other track
                // are left out.
                var playlist = data.Elements[0].Playlists.FirstOrDefault(p => p.SlotCount > 0 && p.Table.Length >= 4);
                int padTrack = playlist?.Slot(0).Item2 ?? 0;
                var otherTracks = ElementPatterns(data, 0).Select(p => p.Track).Where(t => t != padTrack).Distinct().Order().ToArray();
                if (otherTracks.Length != 0)
                    warnings?.Add($"the pad has patterns on more than one track: only track {padTrack} is written, track {string.Join(", ", otherTracks)} left out (what Korg's converter writes for such a pad is not known)");
                variations = StyleClipEvents.Variations(data, 0, padTrack, ClipChannel);
                initHeaderBlock = data.Elements[0].Header;
                var records = StyleTrackParams.ElementRecords(padPlain);
                trackParams = StyleTrackParams.ForPad(records.Count > 0 ? records[0] : null, initHeaderBlock, data.HeadTail, padTrack, warnings);
                // The first rendered sound with a non-zero volume, msb or program replaces the
                // defaults. An msb of 120 marks the pad as drum when no pattern names a type.
                var trackSound = rendered.Sounds.FirstOrDefault(s => s.Volume > 0 || s.Msb > 0 || s.Program > 0);
                if (trackSound is not null) { msb = trackSound.Msb; lsb = trackSound.Lsb; program = trackSound.Program; volume = trackSound.Volume; }
                drum = msb == 120;
            }
        }
        catch (Exception e) when (e is StyleFormatException or IndexOutOfRangeException or ArgumentException)
        {
            warnings?.Add($"the pad sequence cannot be read ({e.Message}): written as an EMPTY clip (default sound, no notes)");
        }
        var (keySf, keyMinor) = StyleClipEvents.KeySignature(variations);
        var bytes = SmfWriter.WriteClipTracks(120, sig.Beats, sig.Ticks, keySf, keyMinor,
            link is null ? SmfWriter.SetupEvents(ClipChannel, msb, lsb, program, null, volume) : StyleLinks.PadSetup(ClipChannel, msb, lsb, program, volume, link, warnings, flatLink), variations);
        var type = clipType ?? (drum ? "Drum" : "Accompaniment");
        var container = new Pa5xNode("");
        container.Children.Add(new Pa5xNode("Main.mid", true, bytes));
        // Pads always pass start 1, together with their own loop flag and sync.
        container.Children.Add(XmlLeaf("ClipDescription.xml", Pa4xToSolmerexXml.PadClipXml(type, 1, offsetLoop, sync, StyleClipEvents.OriginalChordXml(variations, type), StyleTrackParams.Xml(type, trackParams), StyleTrackParams.ChordTableXml(initHeaderBlock))));
        return Pa5xTree.Create(256, container);
    }

    private static Pa5xNode XmlLeaf(string name, string xml) =>
        new(name, true, System.Text.Encoding.UTF8.GetBytes(xml));

    /// <summary>The start element and variation attributes of the style clip, for the roles that were written.</summary>
    private static string InitialAttributes(int? startElement, IReadOnlySet<int> writtenRoles)
    {
        // The styleelement attribute is written only if the start role was converted, and
        // variation 0 only if Var1 was.
        int role = StartRole(startElement);
        return (writtenRoles.Contains(role) ? $" styleelement=\"{role}\"" : "")
            + (writtenRoles.Contains(0) ? " variation=\"0\"" : "");
    }

    /// <summary>When the style starts with an element other than a variation, the scene that follows
    /// it: <c>Scene&lt;first&gt;="&lt;Variation1&gt;"</c>. Empty otherwise.</summary>
    private static string NextScenesAttributes(int? startElement, IReadOnlySet<int> writtenRoles)
    {
        int role = StartRole(startElement);
        // An attribute is written only for a start role of 4 or more when both that role and Var1
        // were written. For example, start element 4 (Intro1) gives Scene1="4".
        if (role < 4 || !writtenRoles.Contains(role) || !writtenRoles.Contains(0)) return "";
        return $" Scene{Pa5xSceneNumbers[role]}=\"{Pa5xSceneNumbers[0]}\"";
    }

    /// <summary>The start element when it is one a style can start with; 0 otherwise.</summary>
    private static int StartRole(int? startElement) =>
        startElement is >= 0 and <= 5 or >= 8 and <= 9 or >= 11 and <= 12 ? startElement.Value : 0;

    // ══════════════════════════════════════════════════════════════════════════════════════════════

    private static List<string> FindFiles(string root, string subDir, string pattern)
    {
        // Only the folder itself is searched, without subfolders. The result is sorted ordinally
        // without regard to case, so banks are processed in a stable order. A missing folder gives
        // an empty list.
        string dir = Path.Combine(root, subDir);
        return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
    }

    private static void CopyVerified(string src, string dst, bool verify)
    {
        var dir = Path.GetDirectoryName(dst);
        if (dir is not null) Directory.CreateDirectory(dir);
        // With overwrite set to false, a repeated target name throws IOException instead of
        // replacing a file.
        File.Copy(src, dst, overwrite: false);
        if (!verify) return;
        // Both files are fully hashed with SHA-256, and a mismatch throws IOException, which
        // aborts the conversion.
        byte[] srcHash = Sha256(src), dstHash = Sha256(dst);
        if (!srcHash.AsSpan().SequenceEqual(dstHash))
            throw new IOException("SHA-256 verification failed after copying " + Path.GetFileName(src));
    }

    private static byte[] Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        return System.Security.Cryptography.SHA256.HashData(fs);
    }

    private static void WriteReport(string path, Pa4xToSolmerexReport r)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Korg Set Manager — Pa4X SET -> Pa5X SOLMEREX Conversion Report");
        sb.AppendLine($"Source:       {r.SourcePath}");
        sb.AppendLine($"Output:       {r.OutputPath}");
        sb.AppendLine($"Styles:       {r.StylesConverted}");
        sb.AppendLine($"KeyboardSets: {r.KeyboardSetsConverted}");
        sb.AppendLine($"Pads:         {r.PadsConverted}");
        sb.AppendLine($"Sound banks:  {r.SoundBanksCopied}");
        sb.AppendLine($"RAM.KMP:      {(r.KmpCopied ? "copied (verified)" : "none")}");
        // Sizes are shown in MB of 1048576 bytes, with one decimal.
        sb.AppendLine($"PCM files:    {r.PcmFilesCopied} ({r.PcmBytes / 1048576.0:F1} MB)");
        if (r.Warnings.Count > 0)
        {
            sb.AppendLine($"Warnings ({r.Warnings.Count}):");
            foreach (var w in r.Warnings) sb.AppendLine("  - " + w);
        }
        // With Encoding.UTF8, File.WriteAllText writes a byte order mark at the start of the file.
        File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
    }
}
