/*
 * Walks a directory tree breadth-first from a root folder and records every file and folder it can
 * read. Reparse-point folders are skipped, and access errors are turned into notices instead of
 * stopping the scan. When duplicate detection is on, only files that share a byte count are hashed
 * with SHA-256. The file list is then rebuilt with the hash results, and files with the same size
 * and hash are grouped together. Summary counts are built last, from the final file list, the
 * directory list and the notices. Cancellation is checked at several points and is reported
 * through the completion flag and message; it is never thrown.
 */
using System.Security.Cryptography;

namespace TORLEVEX.Core.Inventory;

/// <summary>
/// Service for indexing and analyzing local Korg Set file trees.
/// </summary>
public sealed class SetInventoryService
{
    /// <summary>
    /// Scans a local directory and builds a structured report of files and folders.
    /// Calculates SHA-256 checksums for identical-size files (duplicate candidates) to confirm true identity.
    /// </summary>
    public SetInventoryResult Scan(
        string rootDirectory,
        InventoryScanOptions? options = null,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Only a null, empty or whitespace root or a missing root directory raises an exception;
        // every later access problem becomes a notice instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);

        options ??= new InventoryScanOptions();
        // This one timestamp serves as ScannedAt and as the start of Elapsed.
        DateTime startTime = DateTime.Now;
        DirectoryInfo rootDir = new DirectoryInfo(rootDirectory);
        if (!rootDir.Exists)
        {
            throw new DirectoryNotFoundException($"Root directory not found: {rootDirectory}");
        }

        List<InventoryFileEntry> files = new List<InventoryFileEntry>();
        List<InventoryDirectoryEntry> directories = new List<InventoryDirectoryEntry>();
        List<InventoryNotice> notices = new List<InventoryNotice>();

        string? cancelOrErrorMessage = null;
        // Starts true and is only ever set to false, by a cancellation check. The message records
        // which phase noticed the cancellation.
        bool isCompleted = true;

        // Queue-based directory enumeration
        Queue<DirectoryInfo> dirQueue = new Queue<DirectoryInfo>();
        // A FIFO queue gives breadth-first order: first the root, then its children in
        // GetDirectories order, then the grandchildren. Directories ends up in this order.
        dirQueue.Enqueue(rootDir);

        int processedDirectories = 0;

        while (dirQueue.Count > 0)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                isCompleted = false;
                cancelOrErrorMessage = "Scan was cancelled by the user.";
                break;
            }

            DirectoryInfo currentDir = dirQueue.Dequeue();
            // Reparse-point folders are counted here before they are skipped below, so the
            // progress count includes them.
            processedDirectories++;

            // Report folder-stage progress
            if (progress is not null)
            {
                // During enumeration the hashing fields are reported as zero, and files.Count is
                // the running total across all folders so far.
                progress.Report(new ScanProgress(
                    currentDir.FullName,
                    files.Count,
                    processedDirectories,
                    0,
                    0,
                    $"Enumerating folders & files"));
            }

            // The root is checked too, because it is the first item dequeued. A skipped folder
            // gets a notice but no directory entry, and its children are never enqueued.
            if ((currentDir.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                notices.Add(new InventoryNotice(currentDir.FullName, "Skipped directory junction / reparse point for safety.", true));
                continue;
            }

            FileInfo[] currentFiles;
            try
            {
                // If the file listing fails, the scan still tries the subfolders and still records
                // a directory entry for this folder with zero files.
                currentFiles = currentDir.GetFiles();
            }
            catch (Exception ex)
            {
                notices.Add(new InventoryNotice(currentDir.FullName, $"Inaccessible files in folder: {ex.Message}", IsSkippedJunction: false));
                currentFiles = Array.Empty<FileInfo>();
            }

            int localFileCount = 0;
            long localTotalBytes = 0;

            foreach (FileInfo fi in currentFiles)
            {
                // Breaking here keeps the files already added from this folder. The check after
                // the loop then leaves the outer loop before this folder gets a directory entry.
                if (cancellationToken.IsCancellationRequested)
                {
                    isCompleted = false;
                    cancelOrErrorMessage = "Scan was cancelled by the user.";
                    break;
                }

                try
                {
                    // Compute relative path using Path.GetRelativePath (preserves exact path string contract)
                    string relPath = Path.GetRelativePath(rootDirectory, fi.FullName);
                    // FileInfo.Extension includes the leading dot and is empty when the name has
                    // none.
                    string ext = fi.Extension ?? string.Empty;

                    // The resource type is chosen from the extension alone.
                    KorgResourceType resType = KorgResourceClassifier.Classify(ext);

                    InventoryFileEntry entry = new InventoryFileEntry(
                        RelativePath: relPath,
                        FullPath: fi.FullName,
                        FileName: fi.Name,
                        Extension: ext,
                        SizeBytes: fi.Length,
                        LastWriteTime: fi.LastWriteTime,
                        Attributes: fi.Attributes,
                        ResourceType: resType);

                    files.Add(entry);
                    localFileCount++;
                    // Only entries that were recorded successfully count toward this folder's
                    // totals.
                    localTotalBytes += fi.Length;
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged and does not stop the rest of the folder.
                    notices.Add(new InventoryNotice(fi.FullName, $"Could not record file entry: {ex.Message}", IsSkippedJunction: false));
                }
            }

            if (cancellationToken.IsCancellationRequested)
            {
                isCompleted = false;
                cancelOrErrorMessage = "Scan was cancelled by the user.";
                break;
            }

            // List subdirectories
            DirectoryInfo[] subdirs;
            try
            {
                subdirs = currentDir.GetDirectories();
            }
            catch (Exception ex)
            {
                notices.Add(new InventoryNotice(currentDir.FullName, $"Inaccessible subfolders: {ex.Message}", IsSkippedJunction: false));
                subdirs = Array.Empty<DirectoryInfo>();
            }

            foreach (DirectoryInfo subdir in subdirs)
            {
                // Subfolders are enqueued without checking them first; the reparse-point check
                // runs when each one is dequeued.
                dirQueue.Enqueue(subdir);
            }

            // Record folder details
            string folderRelPath = Path.GetRelativePath(rootDirectory, currentDir.FullName);
            // The root's relative path comes back as "." and is stored as empty. AggregateSummary
            // later shows that as "(root)".
            if (folderRelPath == ".")
            {
                folderRelPath = string.Empty;
            }

            // A folder that holds only subfolders is not empty. A folder whose file and subfolder
            // listings both failed counts as empty.
            InventoryDirectoryEntry dirEntry = new InventoryDirectoryEntry(
                RelativePath: folderRelPath,
                FullPath: currentDir.FullName,
                DirectoryName: currentDir.Name,
                FileCount: localFileCount,
                TotalBytes: localTotalBytes,
                IsEmpty: localFileCount == 0 && subdirs.Length == 0);

            directories.Add(dirEntry);
        }

        // Duplicate detection phase
        DuplicateSummary? duplicates = null;
        // Duplicates stays null when detection is off, when the scan was cancelled during
        // enumeration, or when no files were found.
        if (options.DetectDuplicates && !cancellationToken.IsCancellationRequested && files.Count > 0)
        {
            // Create a local shallow copy of files for processing so we can create new records safely (rec types are immutable or tracking init)
            List<InventoryFileEntry> initialFiles = new List<InventoryFileEntry>(files);
            files = new List<InventoryFileEntry>(initialFiles.Count);
            duplicates = ComputeDuplicates(initialFiles, files, options, progress, cancellationToken, ref isCompleted, ref cancelOrErrorMessage);
        }

        // Build summary statistics
        InventorySummary summary = AggregateSummary(files, directories, notices);

        TimeSpan duration = DateTime.Now - startTime;

        return new SetInventoryResult(
            RootPath: rootDir.FullName,
            RootName: rootDir.Name,
            ScannedAt: startTime,
            Elapsed: duration,
            IsCompleted: isCompleted,
            CancellationOrErrorMessage: cancelOrErrorMessage,
            Files: files.AsReadOnly(),
            Directories: directories.AsReadOnly(),
            Notices: notices.AsReadOnly(),
            Summary: summary,
            Duplicates: duplicates);
    }

    /// <summary>
    /// Runs in three phases: group files by size, hash the size-matched candidates, then group by
    /// size and hash. Every input entry is added to resultFiles exactly once, in input order.
    /// </summary>
    private static DuplicateSummary ComputeDuplicates(
        List<InventoryFileEntry> initialFiles,
        List<InventoryFileEntry> resultFiles,
        InventoryScanOptions options,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken,
        ref bool isCompleted,
        ref string? cancelOrErrorMessage)
    {
        // Phase 1: Group by size (only files sharing identical byte counts are potential duplicates)
        List<IGrouping<long, InventoryFileEntry>> sizeGroups = initialFiles.GroupBy(f => f.SizeBytes).ToList();
        // HashSet membership uses record value equality, so the Contains check below compares
        // whole entries, not references.
        HashSet<InventoryFileEntry> candidates = new HashSet<InventoryFileEntry>();

        foreach (IGrouping<long, InventoryFileEntry> group in sizeGroups)
        {
            // A size shared by only one file cannot have a duplicate. For example, sizes 10, 10
            // and 20 give two candidates, and the 20-byte file is never hashed.
            if (group.Count() > 1)
            {
                foreach (InventoryFileEntry file in group)
                {
                    candidates.Add(file);
                }
            }
        }

        // The total is fixed before hashing starts. completedHashes counts attempts started,
        // including attempts that fail.
        int totalCandidatesToHash = candidates.Count;
        int completedHashes = 0;
        int failedHashes = 0;

        // Phase 2: Calculate SHA-256 for candidates and verify attributes are stable
        foreach (InventoryFileEntry file in initialFiles)
        {
            // After cancellation the loop keeps going only to copy the remaining entries
            // unchanged, so resultFiles stays complete; nothing more is hashed.
            if (cancellationToken.IsCancellationRequested)
            {
                isCompleted = false;
                cancelOrErrorMessage = "Scan was cancelled during hashing.";
                resultFiles.Add(file); // Keep the original entry if not hashed due to cancellation
                continue;
            }

            if (!candidates.Contains(file))
            {
                resultFiles.Add(file);
                continue;
            }

            completedHashes++;
            if (progress is not null)
            {
                progress.Report(new ScanProgress(
                    file.RelativePath,
                    initialFiles.Count,
                    0,
                    completedHashes,
                    totalCandidatesToHash,
                    $"Hashing duplicate candidates ({completedHashes}/{totalCandidatesToHash})"));
            }

            (string? hash, bool isUnstable) = ComputeFileSha256(file.FullPath, file.SizeBytes, file.LastWriteTime, options.BufferSizeBytes);

            // Failed or unstable files add to failedHashes, which becomes UnstableOrSkippedFiles.
            // Candidates left unhashed because of cancellation are not counted there.
            if (isUnstable || hash is null)
            {
                failedHashes++;
                InventoryFileEntry unstableEntry = file with
                {
                    Sha256Hash = null,
                    HashFailedOrUnstable = true
                };
                resultFiles.Add(unstableEntry);
            }
            else
            {
                InventoryFileEntry hashedEntry = file with
                {
                    Sha256Hash = hash,
                    HashFailedOrUnstable = false
                };
                resultFiles.Add(hashedEntry);
            }
        }

        // Phase 3: Group by (SizeBytes, Sha256Hash) to assemble true confirmed duplicate groups
        IEnumerable<DuplicateGroup> confirmedGroups = resultFiles
            .Where(f => !string.IsNullOrEmpty(f.Sha256Hash) && !f.HashFailedOrUnstable)
            .GroupBy(f => new { f.SizeBytes, Hash = f.Sha256Hash })
            .Where(g => g.Count() > 1)
            .Select(g => new DuplicateGroup(
                Sha256Hash: g.Key.Hash!,
                SizeBytes: g.Key.SizeBytes,
                Files: g.ToList().AsReadOnly()))
            .OrderByDescending(g => g.TheoreticalReclaimableBytes)
            .ToList();

        // confirmedGroups is already a list because of the ToList above, so the two sums do not
        // regroup the files.
        int totalDups = confirmedGroups.Sum(g => g.FileCount);
        long totalReclaimable = confirmedGroups.Sum(g => g.TheoreticalReclaimableBytes);

        return new DuplicateSummary(
            Groups: confirmedGroups.ToList().AsReadOnly(),
            TotalDuplicateFiles: totalDups,
            TotalTheoreticalReclaimableBytes: totalReclaimable,
            UnstableOrSkippedFiles: failedHashes);
    }

    /// <summary>
    /// Computes file SHA-256 checksum and validates file length and last-write-time haven't changed.
    /// Returns a tuple containing the hash string and a boolean indicating whether hashing failed or the file was unstable.
    /// </summary>
    public static (string? Hash, bool IsUnstable) ComputeFileSha256(
        string filePath,
        long expectedSizeBytes,
        DateTime expectedLastWriteTime,
        int bufferSizeBytes)
    {
        // Every exception, including an invalid buffer size or an open or read failure, is turned
        // into (null, true). Callers cannot tell a missing file from one that changed or one that
        // could not be read.
        try
        {
            FileInfo fi = new FileInfo(filePath);
            // A file that has disappeared since enumeration is reported as unstable.
            if (!fi.Exists)
            {
                return (null, true);
            }

            // Stability check before read
            if (fi.Length != expectedSizeBytes)
            {
                return (null, true);
            }

            using FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSizeBytes);
            using SHA256 sha256 = SHA256.Create();

            // The whole stream is hashed. FileShare.Read lets other processes read the file but
            // blocks anyone from opening it for writing while the stream is open.
            byte[] hashBytes = sha256.ComputeHash(fs);

            // Stability check after read (to ensure the file wasn't modified or truncated during hashing)
            fi.Refresh();
            // Both length and last-write time must still match the enumeration values. A rewrite
            // that keeps the size but changes the timestamp is rejected here.
            if (fi.Length != expectedSizeBytes || fi.LastWriteTime != expectedLastWriteTime)
            {
                return (null, true);
            }

            // Format as uppercase hex
            string hex = Convert.ToHexString(hashBytes);
            // SHA-256 gives 32 bytes, which becomes 64 uppercase hexadecimal characters.
            return (hex, false);
        }
        catch
        {
            return (null, true);
        }
    }

    /// <summary>
    /// Builds all counts from the lists it is given. It reads only recorded sizes and does not
    /// touch the disk.
    /// </summary>
    private static InventorySummary AggregateSummary(
        IReadOnlyList<InventoryFileEntry> files,
        IReadOnlyList<InventoryDirectoryEntry> directories,
        IReadOnlyList<InventoryNotice> notices)
    {
        int totalFiles = files.Count;
        long totalBytes = files.Sum(f => f.SizeBytes);

        int totalDirs = directories.Count;
        int emptyDirs = directories.Count(d => d.IsEmpty);
        // Skipped reparse-point folders have no directory entry, so they count as neither empty
        // nor non-empty.
        int nonEmptyDirs = totalDirs - emptyDirs;

        Dictionary<KorgResourceType, (int Count, long Bytes)> byResType = new Dictionary<KorgResourceType, (int, long)>();
        foreach (InventoryFileEntry f in files)
        {
            (int count, long sizeBytes) = byResType.GetValueOrDefault(f.ResourceType);
            // GetValueOrDefault returns (0, 0) for a new key, so the first file of a type gives
            // (1, its size).
            byResType[f.ResourceType] = (count + 1, sizeBytes + f.SizeBytes);
        }

        Dictionary<string, (int Count, long Bytes)> byExt = new Dictionary<string, (int, long)>(StringComparer.OrdinalIgnoreCase);
        foreach (InventoryFileEntry f in files)
        {
            // Keys are upper-cased, so ".pcm" and ".PCM" merge into one ".PCM" entry. Files
            // without an extension are grouped under "(no ext)".
            string ext = string.IsNullOrEmpty(f.Extension) ? "(no ext)" : f.Extension.ToUpperInvariant();
            (int count, long sizeBytes) = byExt.GetValueOrDefault(ext);
            byExt[ext] = (count + 1, sizeBytes + f.SizeBytes);
        }

        Dictionary<string, (int Count, long Bytes)> byFolder = new Dictionary<string, (int, long)>(StringComparer.OrdinalIgnoreCase);
        foreach (InventoryDirectoryEntry d in directories)
        {
            string folderKey = string.IsNullOrEmpty(d.RelativePath) ? "(root)" : d.RelativePath;
            // This is a plain assignment under a case-insensitive comparer, so folders whose paths
            // differ only by case share one key, and the last one processed wins.
            byFolder[folderKey] = (d.FileCount, d.TotalBytes);
        }

        int unknownFiles = files.Count(f => f.ResourceType == KorgResourceType.Unknown);
        // Reparse skips, folder errors and file errors each add a notice, so a single folder can
        // add more than one.
        int noticesCount = notices.Count;

        return new InventorySummary(
            TotalFiles: totalFiles,
            TotalBytes: totalBytes,
            TotalDirectories: totalDirs,
            EmptyDirectoriesCount: emptyDirs,
            NonEmptyDirectoriesCount: nonEmptyDirs,
            ResourceTypeDistribution: byResType,
            ExtensionDistribution: byExt,
            DirectoryDistribution: byFolder,
            UnrecognizedFilesCount: unknownFiles,
            InaccessibleOrSkippedLocationsCount: noticesCount);
    }
}
