/*
 * Lists the KMP, KSF and PCM files found in a SET folder's MULTISMP and PCM subfolders and sorts
 * each KMP-to-KSF and KSF-to-PCM link into verified or unresolved lists, adding a notice for each
 * problem. When the caller supplies override lists, those links are matched against the scanned
 * file names. Without overrides, every scanned KMP or PCM file gets an unresolved placeholder
 * whose reason depends only on its size or on a read error. The two factory helpers build override
 * entries, setting Verified evidence only when the offsets are valid and, if a SET path is given,
 * the target file exists. Everything ends up in one MultisamplePcmResolutionResult, which also
 * carries the summed verified waveform size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORLEVEX.Core.StyleManager;

/// <summary>
/// Resolver that explicitly analyzes physical MULTISMP/*.KMP and PCM/*.PCM folders.
/// Performs strict verification of SET resource containers to eliminate "fake" cross-links.
/// </summary>
public static class MultisamplePcmDependencyResolver
{
    /// <summary>
    /// These reason strings are stored in UnresolvedReason and also written into notices, so any
    /// text change shows up in both places.
    /// </summary>
    public const string ReasonUnknownKmpStructure = "Вътрешната zone/split таблица на KMP към конкретни KSF семпли е UNRESOLVED (необходим е хардуерно валидиран KMP parser).";
    public const string ReasonUnknownPcmAddressing = "Вътрешното адресиране и граници на sample waveform данни в RAM*.PCM са UNRESOLVED (необходим е валидиран PCM sample/wave индекс).";
    public const string ReasonMissingMultisampleFolder = "В изходния SET липсва папка MULTISMP за съхранение на .KMP/.KSF файлове.";
    public const string ReasonMissingPcmFolder = "В изходния SET липсва папка PCM за Wave данни.";
    public const string ReasonMissingKsfResource = "Посоченият KSF семпъл ресурс липсва в папка MULTISMP на диска.";
    public const string ReasonMissingPcmResource = "Посоченият PCM файл липсва в папка PCM на диска.";
    public const string ReasonIncompleteOrCorruptedKmp = "Файлът .KMP е непълен или повреден (размерът е по-малък от минималния хедър).";
    public const string ReasonIncompleteOrCorruptedPcm = "Файлът .PCM е непълен или повреден (размерът е 0 байта).";
    public const string ReasonInvalidWaveformBoundaries = "Посочените граници на waveform данни (offset/length) са невалидни или излизат извън размера на PCM контейнера.";

    /// <summary>
    /// Size thresholds in bytes. A file smaller than these is reported as incomplete instead of
    /// getting the generic unknown-structure reason.
    /// </summary>
    public const int MinimumKmpHeaderBytes = 32;
    public const int MinimumPcmHeaderBytes = 16;

    /// <summary>
    /// Analyzes the source SET directory and returns a complete, unified verified container index.
    /// </summary>
    public static MultisamplePcmResolutionResult ResolveSetMultisamplePcm(string setFolderPath, IReadOnlyList<SoundMultisampleReference>? multisampleRefs = null, IReadOnlyList<KmpKsfReference>? verifiedKmpOverrides = null, IReadOnlyList<KsfPcmReference>? verifiedPcmOverrides = null)
    {
        // Bare file names with no directory part; the later path building and case-insensitive
        // name matching rely on this.
        var kmpFiles = new List<string>();
        var ksfFiles = new List<string>();
        var pcmFiles = new List<string>();

        // Each link goes into the "all" list and also into exactly one of the verified or
        // unresolved lists. A missing target name is also added to the missing list.
        var allKmpStructuralRels = new List<KmpKsfReference>();
        var verKmpRels = new List<KmpKsfReference>();
        var unvKmpRels = new List<KmpKsfReference>();
        var missKsfs = new List<string>();

        var allPcmWaveRels = new List<KsfPcmReference>();
        var verPcmWaveRels = new List<KsfPcmReference>();
        var unvPcmWaveRels = new List<KsfPcmReference>();
        var missingPcms = new List<string>();

        var notices = new List<string>();
        // Stays null unless at least one PCM override is verified, so null means no verified size
        // rather than zero bytes.
        long? totalBytes = null;

        // An invalid root returns an empty result with just this notice; neither subfolder scan
        // runs.
        if (string.IsNullOrWhiteSpace(setFolderPath) || !Directory.Exists(setFolderPath))
        {
            notices.Add("Невалиден или несъществуващ път към SET папка.");
            return new MultisamplePcmResolutionResult(
                setFolderPath, kmpFiles, ksfFiles, pcmFiles,
                allKmpStructuralRels, verKmpRels, unvKmpRels, missKsfs,
                allPcmWaveRels, verPcmWaveRels, unvPcmWaveRels, missingPcms, totalBytes, notices);
        }

        // 1. Scan MULTISMP folder
        string multiDir = Path.Combine(setFolderPath, "MULTISMP");
        // The existence flag is kept because it is needed later, to tell an empty MULTISMP folder
        // apart from one that does not exist.
        bool multiExists = Directory.Exists(multiDir);
        if (multiExists)
        {
            try
            {
                // Fs.Ci is passed as the enumeration option for both patterns. Only the name part
                // of each path is kept.
                kmpFiles.AddRange(Directory.GetFiles(multiDir, "*.KMP", Fs.Ci).Select(f => Path.GetFileName(f)).Where(n => !string.IsNullOrEmpty(n)));
                ksfFiles.AddRange(Directory.GetFiles(multiDir, "*.KSF", Fs.Ci).Select(f => Path.GetFileName(f)).Where(n => !string.IsNullOrEmpty(n)));
            }
            catch { }
        }
        else
        {
            // A missing folder leaves kmpFiles empty. It adds only this notice, not a placeholder
            // link.
            notices.Add(ReasonMissingMultisampleFolder);
        }

        // 2. Scan PCM folder
        string pcmDir = Path.Combine(setFolderPath, "PCM");
        bool pcmExists = Directory.Exists(pcmDir);
        if (pcmExists)
        {
            try
            {
                pcmFiles.AddRange(Directory.GetFiles(pcmDir, "*.PCM", Fs.Ci).Select(f => Path.GetFileName(f)).Where(n => !string.IsNullOrEmpty(n)));
            }
            catch { }
        }
        else
        {
            notices.Add(ReasonMissingPcmFolder);
        }

        // 3. Resolve physical MULTISMP (.KMP) files & structural links
        if (verifiedKmpOverrides is not null && verifiedKmpOverrides.Count > 0)
        {
            // Overrides replace the per-file scan. Disk KMP files are not examined at all, and
            // each override is checked only by looking up its target KSF name.
            foreach (var ov in verifiedKmpOverrides)
            {
                // The name comparison ignores case, so an override naming "piano.ksf" matches a
                // scanned "PIANO.KSF". A blank target name is never treated as found.
                bool ksfFound = !string.IsNullOrWhiteSpace(ov.TargetKsfFileName) && 
                                ksfFiles.Any(f => string.Equals(f, ov.TargetKsfFileName, StringComparison.OrdinalIgnoreCase));

                if (ksfFound)
                {
                    // The found flag is set and any earlier reason is cleared. The override's own
                    // Evidence value is kept as it was.
                    var ver = ov with { IsResourceFound = true, UnresolvedReason = null };
                    allKmpStructuralRels.Add(ver);
                    verKmpRels.Add(ver);
                }
                else
                {
                    // The name recorded as missing falls back from the KSF name to the sample
                    // identifier, then to a fixed placeholder.
                    string missName = ov.TargetKsfFileName ?? ov.SampleIdentifier ?? "UNKNOWN.KSF";
                    // An unmatched override is downgraded to Observed evidence whatever it claimed
                    // before.
                    var unv = ov with { IsResourceFound = false, Evidence = DependencyEvidenceStatus.Observed, UnresolvedReason = ReasonMissingKsfResource };
                    allKmpStructuralRels.Add(unv);
                    unvKmpRels.Add(unv);
                    missKsfs.Add(missName);
                    notices.Add($"{ov.SourceKmpFileName} / {ov.MultisampleName}: {ReasonMissingKsfResource} ({missName})");
                }
            }
        }
        else
        {
            // A MULTISMP folder with no KMP files gets one placeholder link named after the
            // folder. A folder that does not exist was already covered by its notice.
            if (kmpFiles.Count == 0)
            {
                if (multiExists)
                {
                    // The null positional fields are zone index, key range, sample identifier, KSF
                    // file name and byte offset, in the record's order.
                    var unv = new KmpKsfReference("MULTISMP", "---", null, null, null, null, null, false, DependencyEvidenceStatus.Unknown, "В папка MULTISMP няма открити .KMP мултисемпъл файлове.");
                    allKmpStructuralRels.Add(unv);
                    unvKmpRels.Add(unv);
                }
            }

            // No KMP contents are read, so no scanned KMP ever becomes verified.
            foreach (var kmpName in kmpFiles)
            {
                string kmpPath = Path.Combine(multiDir, kmpName);
                try
                {
                    var fi = new FileInfo(kmpPath);
                    // For example, a 20-byte file is below the 32-byte minimum and gets the
                    // incomplete reason, with its size in the notice. Continue skips the generic
                    // entry, so each file adds exactly one link.
                    if (fi.Length < MinimumKmpHeaderBytes)
                    {
                        var invKmp = new KmpKsfReference(kmpName, Path.GetFileNameWithoutExtension(kmpName), null, null, null, null, null, false, DependencyEvidenceStatus.Unknown, ReasonIncompleteOrCorruptedKmp);
                        allKmpStructuralRels.Add(invKmp);
                        unvKmpRels.Add(invKmp);
                        notices.Add($"{kmpName}: {ReasonIncompleteOrCorruptedKmp} (Размер: {fi.Length} байта)");
                        continue;
                    }

                    // A KMP file of at least the minimum size still gets an unresolved link,
                    // marked with the unknown-structure reason.
                    var unv = new KmpKsfReference(kmpName, Path.GetFileNameWithoutExtension(kmpName), null, null, null, null, null, false, DependencyEvidenceStatus.Unknown, ReasonUnknownKmpStructure);
                    allKmpStructuralRels.Add(unv);
                    unvKmpRels.Add(unv);
                    notices.Add($"{kmpName}: {ReasonUnknownKmpStructure}");
                }
                catch (Exception ex)
                {
                    // A failure reading file info becomes an unresolved link carrying the
                    // exception message, so one bad file does not stop the loop.
                    var errKmp = new KmpKsfReference(kmpName, Path.GetFileNameWithoutExtension(kmpName), null, null, null, null, null, false, DependencyEvidenceStatus.Unknown, "Грешка при четене на KMP: " + ex.Message);
                    allKmpStructuralRels.Add(errKmp);
                    unvKmpRels.Add(errKmp);
                    notices.Add($"{kmpName}: Грешка при четене: {ex.Message}");
                }
            }
        }

        // 4. Resolve physical PCM files & waveform links
        if (verifiedPcmOverrides is not null && verifiedPcmOverrides.Count > 0)
        {
            // The running total includes only verified overrides. Rejected ones add nothing.
            long totalVerBytes = 0;
            foreach (var ov in verifiedPcmOverrides)
            {
                // The PCM name is matched the same way as KSF names: case-insensitive, and a blank
                // name never counts as found.
                bool pcmFound = !string.IsNullOrWhiteSpace(ov.TargetPcmFileName) && 
                                pcmFiles.Any(f => string.Equals(f, ov.TargetPcmFileName, StringComparison.OrdinalIgnoreCase));

                // A link is verified only when its PCM file exists and WaveformBytes has a value
                // above zero; null or zero fails. For example, sizes 1000 and 500 on found files
                // give a totalBytes of 1500.
                if (pcmFound && ov.WaveformBytes is > 0)
                {
                    var ver = ov with { IsPcmFileFound = true, UnresolvedReason = null };
                    allPcmWaveRels.Add(ver);
                    verPcmWaveRels.Add(ver);
                    // The pattern check above guarantees a value, so the null-forgiving access
                    // cannot fail here.
                    totalVerBytes += ov.WaveformBytes!.Value;
                }
                else
                {
                    // This fallback is used for the notice and the missing list. The record keeps
                    // its original target name.
                    string missName = ov.TargetPcmFileName ?? "UNKNOWN.PCM";
                    // There are two ways to fail. A file that exists but has a bad size keeps
                    // IsPcmFileFound set and gets a size reason. An absent file gets the
                    // missing-resource reason and is the only case added to missingPcms.
                    var unv = ov with { IsPcmFileFound = pcmFound, Evidence = DependencyEvidenceStatus.Observed, UnresolvedReason = pcmFound ? "Невалиден размер на waveform данни." : ReasonMissingPcmResource };
                    allPcmWaveRels.Add(unv);
                    unvPcmWaveRels.Add(unv);
                    if (!pcmFound)
                    {
                        missingPcms.Add(missName);
                    }
                    notices.Add($"{ov.SourceSampleIdentifier}: {(pcmFound ? "Невалиден waveform размер" : ReasonMissingPcmResource)} ({missName})");
                }
            }
            // If no override passes, totalBytes stays null rather than becoming 0.
            if (verPcmWaveRels.Count > 0)
            {
                totalBytes = totalVerBytes;
            }
        }
        else
        {
            // With no PCM files the method returns early. This gives the same result as the final
            // return, because nothing else is left to fill in.
            if (pcmFiles.Count == 0)
            {
                if (pcmExists)
                {
                    var unv = new KsfPcmReference("PCM", null, null, null, false, DependencyEvidenceStatus.Unknown, "В папка PCM няма открити .PCM файлове.");
                    allPcmWaveRels.Add(unv);
                    unvPcmWaveRels.Add(unv);
                }
                // Here totalBytes is always null and no PCM placeholders are added beyond the
                // empty-folder link.
                return new MultisamplePcmResolutionResult(
                    setFolderPath, kmpFiles, ksfFiles, pcmFiles,
                    allKmpStructuralRels, verKmpRels, unvKmpRels, missKsfs,
                    allPcmWaveRels, verPcmWaveRels, unvPcmWaveRels, missingPcms, totalBytes, notices);
            }

            // Scanned PCM entries take the file's base name as their source identifier and leave
            // offset and length null.
            foreach (var pcmName in pcmFiles)
            {
                string pcmPath = Path.Combine(pcmDir, pcmName);
                try
                {
                    var fi = new FileInfo(pcmPath);
                    // A file under 16 bytes is marked incomplete but still counts as found,
                    // because it was listed in the folder.
                    if (fi.Length < MinimumPcmHeaderBytes)
                    {
                        var invPcm = new KsfPcmReference(Path.GetFileNameWithoutExtension(pcmName), pcmName, null, null, true, DependencyEvidenceStatus.Unknown, ReasonIncompleteOrCorruptedPcm);
                        allPcmWaveRels.Add(invPcm);
                        unvPcmWaveRels.Add(invPcm);
                        notices.Add($"{pcmName}: {ReasonIncompleteOrCorruptedPcm} (Размер: {fi.Length} байта)");
                        continue;
                    }

                    // A PCM file of at least the minimum size still gets an unresolved link, with
                    // the unknown-addressing reason.
                    var unv = new KsfPcmReference(Path.GetFileNameWithoutExtension(pcmName), pcmName, null, null, true, DependencyEvidenceStatus.Unknown, ReasonUnknownPcmAddressing);
                    allPcmWaveRels.Add(unv);
                    unvPcmWaveRels.Add(unv);
                    notices.Add($"{pcmName}: {ReasonUnknownPcmAddressing}");
                }
                catch (Exception ex)
                {
                    // Only this read-error case marks the PCM file as not found.
                    var errPcm = new KsfPcmReference(Path.GetFileNameWithoutExtension(pcmName), pcmName, null, null, false, DependencyEvidenceStatus.Unknown, "Грешка при четене на PCM: " + ex.Message);
                    allPcmWaveRels.Add(errPcm);
                    unvPcmWaveRels.Add(errPcm);
                    notices.Add($"{pcmName}: Грешка при четене: {ex.Message}");
                }
            }
        }

        // The lists go into the result as they are, in scan order or override order.
        return new MultisamplePcmResolutionResult(
            setFolderPath, kmpFiles, ksfFiles, pcmFiles,
            allKmpStructuralRels, verKmpRels, unvKmpRels, missKsfs,
            allPcmWaveRels, verPcmWaveRels, unvPcmWaveRels, missingPcms, totalBytes, notices);
    }

    /// <summary>
    /// Factory helper to build KMP zone container metadata, checked against the SET folder when one is given.
    /// </summary>
    public static KmpKsfReference CreateVerifiedKmpReference(string sourceKmpFileName, string multisampleName, int zoneIndex, string keyRange, string targetKsfFileName, long byteOffset, string? setFolderPath = null)
    {
        // Blank names throw immediately. A negative offset does not throw; it lowers the result to
        // Observed evidence instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceKmpFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(multisampleName);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetKsfFileName);

        // With no SET path the file is assumed present, so only the offset check decides the
        // evidence.
        bool physicallyFound = true;
        string? reason = null;
        // Offset zero is valid. For example, -1 sets the negative-offset reason and forces
        // Observed evidence.
        bool offsetValid = byteOffset >= 0;
        if (!offsetValid)
        {
            reason = "Посоченото байтово отместване в KMP е отрицателно или невалидно.";
        }

        // If the offset is bad and the file is also missing, the missing-KSF reason replaces the
        // offset reason. Only the last reason is kept.
        if (!string.IsNullOrWhiteSpace(setFolderPath))
        {
            // The lookup is made directly in MULTISMP on the given name. It does not use the
            // case-insensitive folder scan.
            physicallyFound = File.Exists(Path.Combine(setFolderPath, "MULTISMP", targetKsfFileName));
            if (!physicallyFound)
            {
                reason = ReasonMissingKsfResource;
            }
        }

        // Both checks must pass for Verified. The sample identifier stored in the record is the
        // KSF name without its extension.
        bool trulyVerified = physicallyFound && offsetValid;

        return new KmpKsfReference(
            sourceKmpFileName,
            multisampleName,
            zoneIndex,
            keyRange,
            Path.GetFileNameWithoutExtension(targetKsfFileName),
            targetKsfFileName,
            byteOffset,
            physicallyFound,
            trulyVerified ? DependencyEvidenceStatus.Verified : DependencyEvidenceStatus.Observed,
            reason);
    }

    /// <summary>
    /// Factory helper to build PCM waveform container metadata, checked against the SET folder when one is given.
    /// </summary>
    public static KsfPcmReference CreateVerifiedPcmReference(string sourceSampleIdentifier, string targetPcmFileName, long sampleDataOffset, long waveformBytes, string? setFolderPath = null)
    {
        // Blank identifiers throw. Bad offsets or lengths are recorded in the reason and evidence
        // fields instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceSampleIdentifier);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPcmFileName);

        // With no SET path the file is assumed present, and its length is never checked.
        bool physicallyFound = true;
        string? reason = null;
        // Both conditions are needed: an offset of at least 0 and a length of at least 1. For
        // example, offset 0 with 0 bytes is invalid.
        bool boundariesValid = sampleDataOffset >= 0 && waveformBytes > 0;
        if (!boundariesValid)
        {
            reason = ReasonInvalidWaveformBoundaries;
        }

        // The file length is compared only when the file exists and the basic bounds already
        // passed. A missing file sets its own reason.
        if (!string.IsNullOrWhiteSpace(setFolderPath))
        {
            string fullPcmPath = Path.Combine(setFolderPath, "PCM", targetPcmFileName);
            physicallyFound = File.Exists(fullPcmPath);
            if (!physicallyFound)
            {
                reason = ReasonMissingPcmResource;
            }
            else if (boundariesValid)
            {
                try
                {
                    var fi = new FileInfo(fullPcmPath);
                    // For example, offset 100 with 50 bytes needs 150 bytes, so a 120-byte file
                    // fails. A region ending exactly at the file's end passes.
                    if (sampleDataOffset + waveformBytes > fi.Length)
                    {
                        boundariesValid = false;
                        reason = ReasonInvalidWaveformBoundaries;
                    }
                }
                catch { }
            }
        }

        // A failed length read is caught and leaves the earlier result unchanged, so such a link
        // can still be Verified.
        bool trulyVerified = physicallyFound && boundariesValid;

        return new KsfPcmReference(
            sourceSampleIdentifier,
            targetPcmFileName,
            sampleDataOffset,
            waveformBytes,
            physicallyFound,
            trulyVerified ? DependencyEvidenceStatus.Verified : DependencyEvidenceStatus.Observed,
            reason);
    }
}
