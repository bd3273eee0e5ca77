/*
 * Holds edits to a folder of set files in memory and writes them out in one Commit. Callers get
 * parsed documents from Open or OpenOrCreate, mark changed records with Touch, queue raw bytes or
 * on-disk copies with PutRawFile or PutRawFileFrom, and mark deletions with RemoveFile; all of
 * these fill maps keyed by relative path and compared case-insensitively. Commit serializes the
 * changed documents into one expected map, checks sample-RAM and disk space, then either builds a
 * new output folder or replaces files in place through temp files, backups and an undo journal.
 * Written files are re-read and verified before success is reported, and a change report is
 * appended next to the output.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using TORLEVEX.Core;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// Kaynak SET açık kalır; değiştirilen .PCG/.STY/.PCM dosyaları sadece oturum içinde tutulur ve Commit çalışana kadar diske
/// bir byte bile yazılmaz. Commit başarısız olursa çıktıda yarım kalmış dosya bırakılmaz.
/// </summary>
public sealed class SetEditSession
{
    /// <summary>
    /// Parsed documents by relative path. Open fills this once per path, so later edits and Save
    /// act on the same instance.
    /// </summary>
    private readonly Dictionary<string, KorfDocument> _docs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Source bytes as Open read them, used for the untouched-record check and the report's
    /// "before" hash. A null value marks a document made by OpenOrCreate, which skips both.
    /// </summary>
    private readonly Dictionary<string, byte[]> _originals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths whose documents are serialized on Commit. Touch adds a path here; RemoveFile and
    /// RemoveRawFile take it out.
    /// </summary>
    private readonly HashSet<string> _changed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per path, the (kind, slot) pairs Touch recorded. VerifyFile leaves these records out of its
    /// byte-identical comparison.
    /// </summary>
    private readonly Dictionary<string, HashSet<(byte kind, byte slot)>> _touched = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Free-text lines from Note, copied into every result and into the report.
    /// </summary>
    private readonly List<string> _log = new();
    /// <summary>
    /// Paths that must be absent from the output. Touch, PutRawFile and PutRawFileFrom take a path
    /// back out of this set.
    /// </summary>
    private readonly HashSet<string> _removed = new(StringComparer.OrdinalIgnoreCase);
    // Ayrıştırılmadan olduğu gibi yazılacak dosyalar: bellekteki baytlar ya da diskteki bir kaynak dosya.
    private readonly Dictionary<string, byte[]> _raw = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Raw files copied from a full source path at commit time, with no bytes held in memory. Each
    /// Put method removes its key from the other raw map, so a key is never in both.
    /// </summary>
    private readonly Dictionary<string, string> _rawFrom = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The root is stored as a full path, so the relative paths later computed against it with
    /// Path.GetRelativePath match the enumerated files.
    /// </summary>
    public SetEditSession(string baseRoot)
    {
        if (!Directory.Exists(baseRoot)) throw new DirectoryNotFoundException(baseRoot);
        BaseRoot = Path.GetFullPath(baseRoot);
    }

    public string BaseRoot { get; }
    public IReadOnlyList<string> Log => _log;
    public IReadOnlyCollection<string> ChangedFiles => _changed;
    /// <summary>
    /// Touch alone makes this true, because it adds to _changed even when the record's bytes end up
    /// the same.
    /// </summary>
    public bool HasChanges => _changed.Count > 0 || _removed.Count > 0 || _raw.Count > 0 || _rawFrom.Count > 0;

    /// <summary>Dosyayı kaynak SET'ten bir kez açar (sonraki çağrılar aynı belgeyi verir); kaynakta yoksa null.</summary>
    public KorfDocument? Open(string relPath)
    {
        // Cached documents are returned as they are, including any edits already made to them.
        if (_docs.TryGetValue(relPath, out var doc)) return doc;
        var path = Path.Combine(BaseRoot, relPath);
        if (!File.Exists(path)) return null;
        // The same byte array is parsed and kept as the original, so the untouched-record check
        // compares against exactly what was read.
        var bytes = ReadShared(path);
        doc = KorfDocument.Parse(bytes);
        _docs[relPath] = doc;
        _originals[relPath] = bytes;
        return doc;
    }

    /// <summary>Dosya kaynakta yoksa <paramref name="create"/> ile yeni bir belge oluşturur.</summary>
    public KorfDocument OpenOrCreate(string relPath, Func<KorfDocument> create)
    {
        var doc = Open(relPath);
        if (doc != null) return doc;
        // create runs only when the path is neither cached nor present in the source; a second
        // call returns the cached document without calling create.
        doc = create();
        _docs[relPath] = doc;
        // The null original tells VerifyFile to skip the untouched-record check and tells the
        // report to print "(yeni dosya)".
        _originals[relPath] = null!;
        return doc;
    }

    /// <summary>Dosyadaki (kind, slot) kaydının değiştirildiğini işaretler.</summary>
    public void Touch(string relPath, byte kind, byte slot)
    {
        // Touching a path that was marked removed revives it, so the last call wins.
        _changed.Add(relPath);
        _removed.Remove(relPath);
        if (!_touched.TryGetValue(relPath, out var set))
            _touched[relPath] = set = new HashSet<(byte kind, byte slot)>();
        set.Add((kind, slot));
    }

    public void Note(string text) => _log.Add(text);

    /// <summary>Çıktıda bu dosya artık olmayacak (ör. bank tamamen boşalmış → klavye o bank'ı göstermez).</summary>
    public void RemoveFile(string relPath)
    {
        // After this call, Touch on the same path takes it back out of the removed set.
        Open(relPath);          // kaynakta varsa orijinal baytları rapor için tutulur
        _removed.Add(relPath);
        _changed.Remove(relPath);
    }

    public IReadOnlyCollection<string> RemovedFiles => _removed;

    /// <summary>
    /// The path is not added to _changed; HasChanges still sees it through _raw, and Commit merges
    /// it into the expected map.
    /// </summary>
    public void PutRawFile(string relPath, byte[] data)
    { _raw[relPath] = data; _rawFrom.Remove(relPath); _removed.Remove(relPath); }

    /// <summary>Dosyayı diske hiçbir ayrıştırma yapmadan kopyalar (büyük SMP'ler için; Commit kendisi yine doğrular).</summary>
    public void PutRawFileFrom(string relPath, string sourcePath)
    {
        // Storing a full path keeps the source valid if the working directory changes before
        // Commit.
        _rawFrom[relPath] = Path.GetFullPath(sourcePath);
        _raw.Remove(relPath); _removed.Remove(relPath);
    }

    /// <summary>
    /// Lazily evaluated; a missing target yields one issue and stops without opening the source.
    /// </summary>
    private static IEnumerable<string> VerifyCopy(string rel, string path, string source)
    {
        if (!File.Exists(path)) { yield return Loc.T("{0}: kopyalanmadı", rel); yield break; }
        if (!SameFile(path, source)) yield return Loc.T("{0}: diskteki dosya beklenenle aynı değil", rel);
    }

    /// <summary>
    /// Lengths are compared first, then 1 MiB chunks. ReadAtLeast without throwing returns a short
    /// count at the end, so a 2.5 MiB file reads 1, 1 and 0.5 MiB, then 0 ends the loop.
    /// </summary>
    private static bool SameFile(string a, string b)
    {
        using var fa = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var fb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (fa.Length != fb.Length) return false;
        var ba = new byte[1 << 20]; var bb = new byte[1 << 20];
        int n;
        while ((n = fa.ReadAtLeast(ba, ba.Length, throwOnEndOfStream: false)) > 0)
            if (fb.ReadAtLeast(bb, n, throwOnEndOfStream: false) != n || !ba.AsSpan(0, n).SequenceEqual(bb.AsSpan(0, n))) return false;
        return true;
    }
    /// <summary>
    /// The path is marked removed only if it exists under BaseRoot; otherwise queued raw content is
    /// simply forgotten.
    /// </summary>
    public void RemoveRawFile(string relPath)
    { _raw.Remove(relPath); _rawFrom.Remove(relPath); _changed.Remove(relPath); if (File.Exists(Path.Combine(BaseRoot, relPath))) _removed.Add(relPath); }

    private IEnumerable<string> VerifyRaw(string rel, string path, byte[] expectedBytes)
    {
        // A byte mismatch is reported alone, because a structural parse error would add nothing
        // once the bytes are already wrong.
        var actual = ReadShared(path);
        if (!actual.AsSpan().SequenceEqual(expectedBytes)) { yield return Loc.T("{0}: diskteki dosya beklenenle aynı değil", rel); yield break; }
        if (Pa5xTree.LooksLike(actual))
        {
            string? parseError = null;
            // The parse runs outside any yield because C# does not allow yield return inside a try
            // block that has a catch clause. Only InvalidDataException is turned into an issue;
            // other exceptions propagate.
            try { Pa5xTree.Parse(actual); } catch (InvalidDataException e) { parseError = e.Message; }
            if (parseError != null) yield return rel + ": " + parseError;
        }
    }

    /// <param name="options">Nereye, nasıl yazılacağı — bkz. <see cref="OutputOptions"/>.
    /// Yeni SET'te çıktı adı verilmemişse ve klasör zaten varsa <c>_2</c>, <c>_3</c>... soneki eklenir.</param>
    public SetEditResult Commit(OutputOptions options)
    {
        // The licence gate runs before any work; the write itself is in CommitLicensed.
        TORLEVEX.Engine.Licensing.LicenceGate.EnsureLicensed();
        return CommitLicensed(options);
    }

    // The write itself, run right after Commit's licence check.
    internal SetEditResult CommitLicensed(OutputOptions options)
    {
        // With nothing queued, the call fails with an empty output root and nothing is touched on
        // disk.
        if (!HasChanges) return Fail("", Loc.T("Değişiklik yok."));

        var outRoot = "";
        var issues = new List<string>();
        var written = new List<string>();                   // hangi dosyalar eklendi/değişti (raporda)
        bool createdOut = false;                            // oluşturulduysa ve başarısızsak, yarım klasörü sil

        // Each changed document is saved exactly once, and these same arrays are both written and
        // verified. If a key is also in _raw, the raw bytes overwrite the saved document on the
        // next line.
        var expected = _changed.ToDictionary(f => f, f => _docs[f].Save(), StringComparer.OrdinalIgnoreCase);
        foreach (var (rel, bytes) in _raw) expected[rel] = bytes;   // ham dosyalar da aynı yoldan yazılır
        // The RAM check runs before any folder is created or any file is written.
        if (options.MaxPcmBytes is { } cap && RamRefusal(expected, cap) is { } ramIssue)
            return Fail("", ramIssue);

        try
        {
            if (options.Mode == OutputMode.NewFolder)
            {
                // A missing OutputParent throws ArgumentException, which the IO filters below do
                // not catch, so it reaches the caller.
                var outParent = Path.GetFullPath(options.OutputParent ?? throw new ArgumentException("OutputParent is required"));
                // The output keeps the source folder's .SOLMEREX suffix; anything else becomes .SET.
                var suffix = string.Equals(Path.GetExtension(BaseRoot.TrimEnd(Path.DirectorySeparatorChar)), ".SOLMEREX", StringComparison.OrdinalIgnoreCase) ? ".SOLMEREX" : ".SET";
                // With no name given, a source "Live.SET" becomes "Live_KS_" plus a timestamp plus
                // ".SET". BaseName removes earlier stamps first, so names do not keep growing.
                var outName = options.OutputName ?? $"{BaseName(BaseRoot)}_KS_{DateTime.Now:yyyyMMdd_HHmmss}{suffix}";
                outRoot = Path.Combine(outParent, outName);
                // The loop runs only when no output name was given. It cuts the .SET/.SOLMEREX
                // suffix, so name.SET becomes name_2.SET, then name_3.SET.
                for (int i = 2; options.OutputName == null && (Directory.Exists(outRoot) || File.Exists(outRoot)); i++)
                    outRoot = Path.Combine(outParent, outName[..^suffix.Length] + $"_{i}{suffix}");
                // Checked in both directions, so the output can be neither inside the source nor
                // an ancestor of it, as judged by PathAlias.IsInsideReal.
                if (PathAlias.IsInsideReal(outRoot, BaseRoot) || PathAlias.IsInsideReal(BaseRoot, outRoot))
                    return Fail(outRoot, Loc.T("Çıktı klasörü kaynak SET'in içinde olamaz."));
                // Reached when the caller gave an explicit name that already exists; an existing
                // folder is never overwritten.
                if (Directory.Exists(outRoot) || File.Exists(outRoot))
                    return Fail(outRoot, Loc.T("Çıktı klasörü zaten var: ") + outRoot);

                // Yer yetmezse daha hiçbir şey yazılmadan durulur.
                long writeNeeded = expected.Values.Sum(b => (long)b.Length) + _rawFrom.Values.Sum(SizeOf);
                if (options.CopyUnchangedFiles)
                {
                    // This uses the same filter as the copy loop below, so the estimate covers
                    // exactly the files that will be copied.
                    writeNeeded += Directory.EnumerateFiles(BaseRoot, "*", SearchOption.AllDirectories)
                        .Where(src => { var rel = Path.GetRelativePath(BaseRoot, src); return !expected.ContainsKey(rel) && !_rawFrom.ContainsKey(rel) && !_removed.Contains(rel); })
                        .Sum(SizeOf);
                }
                // The space check runs before CreateDirectory; createdOut is set only afterwards,
                // so an earlier failure deletes nothing.
                if (SpaceProblem(options.ReserveBytes, (outParent, writeNeeded)) is { } spaceIssueNew) return Fail(outRoot, spaceIssueNew);
                Directory.CreateDirectory(outRoot);
                createdOut = true;

                if (options.CopyUnchangedFiles)
                {
                    // Değişmeyen dosyalar paralel kopyalanır; ilk hata olduğu gibi yeniden fırlatılır.
                    var copies = new List<(string src, string dst)>();
                    foreach (var src in Directory.EnumerateFiles(BaseRoot, "*", SearchOption.AllDirectories))
                    {
                        var rel = Path.GetRelativePath(BaseRoot, src);
                        // Files that will be rewritten, copied raw or removed are skipped, so no
                        // destination is written twice.
                        if (expected.ContainsKey(rel) || _rawFrom.ContainsKey(rel) || _removed.Contains(rel)) continue;   // bunlar aşağıda yazılacak
                        var dst = Path.Combine(outRoot, rel);
                        // All target directories are created in this sequential loop, before the
                        // parallel copy starts.
                        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                        copies.Add((src, dst));
                    }
                    // At most four copies run at once. File.Copy without overwrite throws if a
                    // target already exists.
                    try { Parallel.ForEach(copies, new ParallelOptions { MaxDegreeOfParallelism = 4 }, c => File.Copy(c.src, c.dst)); }
                    catch (AggregateException ag)
                    { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ag.InnerExceptions[0]).Throw(); }
                }
                foreach (var (rel, bytes) in expected)
                {
                    var path = Path.Combine(outRoot, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllBytes(path, bytes);
                    written.Add(rel);
                }
                foreach (var (rel, src) in _rawFrom)
                {
                    var dst = Path.Combine(outRoot, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(src, dst);
                    written.Add(rel);
                }
                // Verification includes the SHA-256 check of every unchanged copy when those were
                // copied.
                issues.AddRange(Verify(outRoot, expected, options.CopyUnchangedFiles));
            }

            else
            {
                // Kaynak klasör yerinde güncellenir. Sıra: geçici dosyalar → doğrulama → yedekler → taşıma → silme →
                // son doğrulama. Doğrulamadan önce hiçbir eski dosya değişmez; sorun çıkarsa dokunulan her şey geri alınır.
                outRoot = BaseRoot;
                var tmps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var backups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var placed = new List<string>();            // bu koşuda dosya adı listesine/dizine dokunanlar (rollback için)
                // The run id goes into every temp and backup name, so names from this run cannot
                // collide with files left by another run.
                var runId = Guid.NewGuid().ToString("N");
                var journalWritten = false;
                // This is captured before EditJournal.Save can create the folder; on failure a
                // folder that already existed keeps everything except this run's journal.
                var reuseJournal = options.UndoFolder != null && Directory.Exists(options.UndoFolder);
                long writeNeeded = expected.Values.Sum(b => (long)b.Length) + _rawFrom.Values.Sum(SizeOf);
                // The backup estimate covers every existing path that will be overwritten or
                // deleted; paths with no file count 0.
                long backupNeeded = expected.Keys.Concat(_rawFrom.Keys).Concat(_removed).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Sum(rel => SizeOf(Path.Combine(outRoot, rel)));   // yedek kopyalar
                // In place, the source drive needs room for the temp files and the backups at the
                // same time. The undo folder also reserves backupNeeded, and SpaceProblem adds
                // both together when they share a drive.
                var reservePairs = new List<(string root, long bytes)> { (outRoot, writeNeeded + backupNeeded) };
                if (options.UndoFolder != null)
                    reservePairs.Add((options.UndoFolder, backupNeeded));
                {
                    if (SpaceProblem(options.ReserveBytes, reservePairs.ToArray()) is { } spaceIssue)
                        return Fail(outRoot, spaceIssue);
                }
                try
                {
                    foreach (var (rel, bytes) in expected)
                    {
                        var dst = Path.Combine(outRoot, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                        // Temp files sit beside their targets, so the final File.Move renames
                        // within the same directory.
                        var tmp = dst + "." + runId + ".ks_tmp";
                        tmps[rel] = tmp;
                        File.WriteAllBytes(tmp, bytes);
                    }
                    foreach (var (rel, src) in _rawFrom)
                    {
                        var dst = Path.Combine(outRoot, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                        var tmp = dst + "." + runId + ".ks_tmp";
                        tmps[rel] = tmp;
                        File.Copy(src, tmp, overwrite: true);
                    }

                    // Each temp is verified the way it was produced: a raw-from copy against its
                    // source, raw bytes byte-for-byte with a Pa5x parse, and a document with the
                    // full structural check.
                    foreach (var (rel, tmp) in tmps)
                        issues.AddRange(_rawFrom.TryGetValue(rel, out var src) ? VerifyCopy(rel, tmp, src)
                            : _raw.ContainsKey(rel) ? VerifyRaw(rel, tmp, expected[rel])
                            : VerifyFile(rel, tmp, expected[rel]));
                    // Returning here still runs the finally block, which deletes the temps.
                    // Nothing is in placed yet, so no original is touched.
                    if (issues.Count > 0) return Fail(outRoot, issues.ToArray());

                    // Backup has to exist before the first commit — otherwise a crash would destroy the original.
                    foreach (var rel in tmps.Keys.Concat(_removed).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var real = Path.Combine(outRoot, rel);
                        if (!File.Exists(real)) continue;
                        var backup = real + "." + runId + ".ks_backup";
                        backups[rel] = backup;
                        File.Copy(real, backup);
                    }
                    if (options.UndoFolder != null)
                    {
                        journalWritten = true;
                        // The journal gets the backup map plus the paths that are new and
                        // therefore have no backup.
                        EditJournal.Save(options.UndoFolder, backups, tmps.Keys.Where(rel => !backups.ContainsKey(rel)));
                    }

                    foreach (var (rel, tmp) in tmps)
                    { File.Move(tmp, Path.Combine(outRoot, rel), overwrite: true); placed.Add(rel); written.Add(rel); }
                    foreach (var rel in _removed)
                    {
                        var path = Path.Combine(outRoot, rel);
                        // A path is added to placed only if a file was actually deleted.
                        if (File.Exists(path)) { File.Delete(path); placed.Add(rel); }
                    }
                    // The final check reads the files at their real paths; unchanged files were
                    // not copied in this mode, so they are not hashed.
                    issues.AddRange(Verify(outRoot, expected, false));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                { issues.Add(ex.Message); }
                finally
                {
                    // Rollback walks placed newest first. A path with a backup gets the backup
                    // moved back; a path without one was new and is deleted.
                    if (issues.Count > 0)   // dosya adı listesine veya diske dokunan her şeyi geri al
                    {
                        foreach (var rel in placed.AsEnumerable().Reverse())
                            try
                            {
                                var path = Path.Combine(outRoot, rel);
                                if (backups.TryGetValue(rel, out var backup)) File.Move(backup, path, overwrite: true);
                                else File.Delete(path);
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                            { issues.Add($"Could not restore {rel}. Recovery backup retained at {backups.GetValueOrDefault(rel, "(new file)")}. {ex.Message}"); }
                        written.Clear();
                    }
                    // Temp files are deleted on every outcome. After a successful move they are
                    // already gone, and File.Delete does not throw for a missing file.
                    foreach (var tmp in tmps.Values) TryDelete(tmp);
                    // Başarısız koşunun geri alma günlüğü kaldırılır; klasör önceden varsa yalnız günlük ve dosyaları silinir.
                    if (issues.Count > 0 && journalWritten)
                    {
                        if (reuseJournal)
                        {
                            TryDelete(Path.Combine(options.UndoFolder!, "journal.json"));
                            TryDeleteDir(Path.Combine(options.UndoFolder!, "files"));
                        }
                        else TryDeleteDir(options.UndoFolder!);
                    }
                    // Başarıdan sonra yedekler silinir; geri yüklenemeyen dosyanın yedeği kurtarma için kalır.
                    foreach (var (rel, backup) in backups)
                        if (issues.Count == 0 || !placed.Contains(rel)) TryDelete(backup);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // IO failures outside the in-place block, such as from copying or creating folders in
            // new-folder mode, end up here as issues.
            issues.Add(ex.Message);
        }

        if (issues.Count > 0)
        {
            // Yarım kalmış çıktı klasörü bırakılmaz.
            if (createdOut && !IsInside(outRoot, BaseRoot)) TryDeleteDir(outRoot);
            return Fail("", issues.ToArray());
        }

        string report = "";
        // A failed report does not fail the commit; the error is logged instead.
        try { report = WriteReport(outRoot, options, written, expected); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _log.Add("The change report could not be written: " + ex.Message); }

        return new SetEditResult
        {
            Success = true,
            OutputRoot = outRoot,
            ReportPath = report,
            ChangedFiles = written,
            Log = _log.ToList()
        };
    }

    // Yazmalar bulundukları sürücüye göre gruplanır: aynı sürücüdeki gereksinimler toplanır.
    // Yer yetmezse daha hiçbir bayt yazılmadan açıklayıcı bir mesaj döner.
    internal static string? SpaceProblem(long reserve, params (string path, long bytes)[] writes)
    {
        // Writes are grouped by drive root and each group gets the reserve once. Example: 100 MB
        // and 50 MB on the same drive with a 10 MB reserve need 160 MB there.
        foreach (var drive in writes.GroupBy(w => Path.GetPathRoot(Path.GetFullPath(w.path)) ?? "", StringComparer.OrdinalIgnoreCase))
        {
            long need = drive.Sum(w => w.bytes) + reserve;
            // A drive whose free space cannot be measured is not checked.
            if (PathAlias.FreeBytes(drive.First().path) is long free && free < need)
                return $"Not enough free space on {drive.Key}: about {need / 1048576.0:N0} MB is needed, {free / 1048576.0:N0} MB is free. Nothing was changed. " +
                    "Free some space on that drive (or save to another drive), then try again.";
        }
        return null;                                       // ölçülemiyorsa engellenmez; yazma sırasında kendi IOException'ı çıkar
    }

    /// <summary>
    /// Missing files and lookup errors count as 0 bytes, so a size estimate never throws.
    /// </summary>
    private static long SizeOf(string file)
    { try { var fi = new FileInfo(file); return fi.Exists ? fi.Length : 0; }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return 0; } }

    private IEnumerable<string> Verify(string outRoot, Dictionary<string, byte[]> expected, bool checkUnchanged)
    {
        foreach (var (rel, bytes) in expected)
            foreach (var issue in _raw.ContainsKey(rel) ? VerifyRaw(rel, Path.Combine(outRoot, rel), bytes) : VerifyFile(rel, Path.Combine(outRoot, rel), bytes)) yield return issue;
        foreach (var (rel, src) in _rawFrom)
        {
            // When a raw source inside the output folder no longer exists, only the target's
            // presence can be checked.
            if (!File.Exists(src) && IsInside(src, outRoot))
            {
                if (!File.Exists(Path.Combine(outRoot, rel))) yield return Loc.T("{0}: kopyalanmadı", rel);
                continue;
            }
            foreach (var issue in VerifyCopy(rel, Path.Combine(outRoot, rel), src)) yield return issue;
        }
        foreach (var rel in _removed)
            if (File.Exists(Path.Combine(outRoot, rel))) yield return Loc.T("{0}: silinmesi gerekirken duruyor", rel);
        if (!checkUnchanged) yield break;
        // Değişmeyen dosyalar paralel hash'lenir; bulunan sorunlar sabit sırayla döner.
        var bad = new ConcurrentBag<string>();
        Parallel.ForEach(Directory.EnumerateFiles(BaseRoot, "*", SearchOption.AllDirectories),
            new ParallelOptions { MaxDegreeOfParallelism = 4 }, src =>
        {
            var rel = Path.GetRelativePath(BaseRoot, src);
            if (expected.ContainsKey(rel) || _rawFrom.ContainsKey(rel) || _removed.Contains(rel)) return;
            var dst = Path.Combine(outRoot, rel);
            if (!File.Exists(dst)) { bad.Add(Loc.T("{0}: kopyalanmadı", rel)); return; }
            // Each unchanged copy is compared by SHA-256 against its source.
            if (!Sha(src).Equals(Sha(dst), StringComparison.Ordinal)) bad.Add(Loc.T("{0}: kopya kaynakla aynı değil", rel));
        });
        foreach (var issue in bad.OrderBy(x => x, StringComparer.Ordinal)) yield return issue;
    }

    /// <summary>Writing file must open back up unchanged: KORF chain and indexes work out, compressed blocks actually unpack, stored style pairs are present, and every record the editor did not touch is byte-identical to what was on disk.</summary>
    private IEnumerable<string> VerifyFile(string rel, string path, byte[] expectedBytes)
    {
        // Issues go into a list rather than being yielded, so every check finishes before the
        // caller sees any result.
        var issues = new List<string>();
        var actual = ReadShared(path);
        if (!actual.AsSpan().SequenceEqual(expectedBytes))
            { issues.Add(Loc.T("{0}: diskteki dosya beklenenle aynı değil", rel)); return issues; }

        // Container and index failures return at once, since the per-record checks rely on both.
        var c = KorfContainer.Parse(actual);
        if (!c.IsValid) { issues.Add(Loc.T("{0}: KORF kabı geçersiz: {1}", rel, string.Join("; ", c.Issues))); return issues; }
        var idx = KorfIndex.Parse(actual, c);
        if (!idx.IsValid) { issues.Add(Loc.T("{0}: index geçersiz: {1}", rel, string.Join("; ", idx.Issues))); return issues; }

        var doc = KorfDocument.Parse(actual);
        var ext = Path.GetExtension(rel).ToUpperInvariant();
        var blocks = c.ContentBlocks.ToList();
        for (int i = 0; i < doc.Items.Count; i++)
        {
            var it = doc.Items[i];
            if (it.IsCompressed)
            {
                try { it.Decode(); }
                catch (InvalidDataException e) { issues.Add(Loc.T("{0}: kayıt {1} ({2}): {3}", rel, i, it.Name, e.Message)); }
            }
            // For .STY and .PCG files, a two-byte subtype must match bits 16–23 and 8–15 of the
            // block type. Example: type 0x12345678 needs subtype 0x34, 0x56.
            if ((ext is ".STY" or ".PCG") && idx.Records[i].SubType is [var hiB, var loB])
            {
                // Alt tip çifti, blok tipinin 16. ve 8. bitten başlayan baytlarıyla aynı olmalı.
                var type = blocks[i].TypeId;
                if (hiB != (byte)(type >> 16) || loB != (byte)(type >> 8))
                    issues.Add(Loc.T("{0}: kayıt {1} alt tipi blok tipiyle uyuşmuyor", rel, i));
            }
        }
        // Bank numarası yoksa dosyadaki kayıtlar farklı bank'lara ait demektir.
        if (doc.Bank is null && doc.Items.Count > 0)
            issues.Add(Loc.T("{0}: dosyada birden fazla bank numarası var", rel));
        if (ext == ".STY")
        {
            // Every slot in a .STY file needs exactly one Style and one StyleHeader and no other
            // record.
            foreach (var grp in doc.Items.GroupBy(i => i.Slot))
                if (grp.Count(i => i.Kind == KorfKind.Style) != 1 || grp.Count(i => i.Kind == KorfKind.StyleHeader) != 1 || grp.Count() != 2)
                    issues.Add(Loc.T("{0}: slot {1} için tam bir stil verisi (02) ve bir ayar bloğu (07) yok", rel, grp.Key));
        }
        else if (ext is ".PCG" or ".PAD" or ".PRF")
        {
            foreach (var grp in doc.Items.GroupBy(i => i.Slot))
                if (grp.Count() != 1)
                    issues.Add(Loc.T("{0}: slot {1} birden fazla kayıt içeriyor", rel, grp.Key));
        }

        // Dokunulmayan kayıtlar bayt bayt aynı kalmalı.
        if (_originals.TryGetValue(rel, out var orig) && orig != null)
        {
            var touched = _touched.TryGetValue(rel, out var t) ? t : new HashSet<(byte, byte)>();
            var before = KorfDocument.Parse(orig).Items.Where(i => !touched.Contains((i.Kind, i.Slot))).ToList();
            var after = doc.Items.Where(i => !touched.Contains((i.Kind, i.Slot))).ToList();
            if (before.Count != after.Count) issues.Add(Loc.T("{0}: dokunulmayan kayıt sayısı değişti ({1} → {2})", rel, before.Count, after.Count));
            else for (int i = 0; i < before.Count; i++)
                if (!before[i].Record.AsSpan().SequenceEqual(after[i].Record) || !before[i].SameBlock(after[i]))
                { issues.Add(Loc.T("{0}: dokunulmayan kayıt değişti (slot {1})", rel, before[i].Slot)); break; }
        }
        return issues;
    }

    /// <summary>
    /// Hashes and file lists are sorted by path, so the report order does not depend on dictionary
    /// order.
    /// </summary>
    private string WriteReport(string outRoot, OutputOptions options, List<string> written, Dictionary<string, byte[]> expected)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Loc.T("Korg Set Manager – değişiklik raporu"));
        sb.AppendLine(Loc.T("Tarih: ") + $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(Loc.T("Kaynak (salt okunur): ") + BaseRoot);
        sb.AppendLine(Loc.T("Çıktı: {0}", outRoot));
        sb.AppendLine(Loc.T("Mod: ") + (options.Mode == OutputMode.NewFolder
            ? (options.CopyUnchangedFiles ? Loc.T("yeni tam SET") : Loc.T("yeni kısmi SET (sadece değişen dosyalar)"))
            : Loc.T("aynı çıktı klasörü güncellendi")));
        sb.AppendLine();
        sb.AppendLine(Loc.T("Yapılanlar:"));
        foreach (var l in _log) sb.AppendLine("  " + l);
        sb.AppendLine();
        sb.AppendLine(Loc.T("Değişen dosyalar (SHA-256 önce → sonra):"));
        foreach (var rel in written.OrderBy(r => r))
        {
            // A new document, with a null original, and a raw file that was never opened both
            // print the "(yeni dosya)" marker.
            var before = _originals.TryGetValue(rel, out var b) && b != null ? Convert.ToHexString(SHA256.HashData(b)) : "(yeni dosya)";
            sb.AppendLine($"  {rel}");
            sb.AppendLine($"    {before}");
            // The "after" hash uses the expected bytes when there are any; raw-from files are
            // hashed on disk.
            sb.AppendLine($"    {(expected.TryGetValue(rel, out var e) ? Convert.ToHexString(SHA256.HashData(e)) : Sha(Path.Combine(outRoot, rel)))}");
        }
        foreach (var rel in _removed.OrderBy(r => r))
            sb.AppendLine(Loc.T("  {0}  (çıktıda yok: bank boşaldı)", rel));
        sb.AppendLine();
        sb.AppendLine(Loc.T("Doğrulama: tüm değişen dosyalar diskten yeniden okundu – KORF kabı, index, sıkıştırılmış bloklar,"));
        sb.AppendLine(Loc.T("stil çiftleri (02+07) ve dokunulmayan kayıtların bayt bayt aynılığı kontrol edildi: SORUN YOK."));
        if (options.Mode == OutputMode.NewFolder && options.CopyUnchangedFiles)
            sb.AppendLine(Loc.T("Değişmeyen dosyalar kaynakla SHA-256 düzeyinde aynı."));
        sb.AppendLine();
        sb.AppendLine(Loc.T("Klavyeye yüklemeden önce klavyedeki mevcut SET'in yedeğini alın."));
        // The report lies beside the output folder, not inside it. In place this is next to the
        // source, and AppendAllText adds to any earlier report at that path.
        var path = outRoot.TrimEnd(Path.DirectorySeparatorChar) + "_report.txt";
        File.AppendAllText(path, sb.ToString() + Environment.NewLine, Encoding.UTF8);
        return path;
    }

    private static bool IsPcm(string rel) =>
        string.Equals(Path.GetExtension(rel), ".PCM", StringComparison.OrdinalIgnoreCase);

    private long BaseSize(string rel)
    {
        string path = Path.Combine(BaseRoot, rel);
        var fi = new FileInfo(path);
        return fi.Exists ? fi.Length : 0;
    }

    public long PcmBytesBefore() => Directory.Exists(BaseRoot)
        ? Directory.EnumerateFiles(BaseRoot, "*", SearchOption.AllDirectories).Where(IsPcm).Sum(f => new FileInfo(f).Length)
        : 0;

    /// <summary>
    /// Every changed document is saved again on each call, and raw bytes replace saved bytes for
    /// the same key, just as in Commit.
    /// </summary>
    public long PcmBytesAfter() => PcmBytesAfter(_changed.ToDictionary(f => f, f => _docs[f].Save(), StringComparer.OrdinalIgnoreCase).Concat(_raw).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));

    // Commit sonrasında SET'teki .PCM dosyalarının toplam boyutu.
    private long PcmBytesAfter(IReadOnlyDictionary<string, byte[]> expected)
    {
        // Example: a 300 MB set that replaces a 20 MB .PCM with 25 MB gives 300 − 20 + 25 = 305
        // MB. Removed .PCM files are subtracted and never added back.
        long after = PcmBytesBefore();
        foreach (var rel in expected.Keys.Concat(_rawFrom.Keys).Concat(_removed).Distinct(StringComparer.OrdinalIgnoreCase).Where(IsPcm))
            after -= BaseSize(rel);
        foreach (var (rel, bytes) in expected) if (IsPcm(rel)) after += bytes.Length;
        foreach (var (rel, src) in _rawFrom) if (IsPcm(rel)) after += new FileInfo(src).Length;
        return after;
    }

    private string? RamRefusal(IReadOnlyDictionary<string, byte[]> expected, long limit)
    {
        long before = PcmBytesBefore();
        long after = PcmBytesAfter(expected);
        // The commit is refused only when the result exceeds the limit and also grows. Example:
        // before 500 MB, limit 400 MB, after 450 MB is allowed.
        return after <= limit || after <= before ? null
            : Loc.T("Klavyenin sample RAM'i yetmez: sonuç {0:0.0} MB olur, sınır {1:0.0} MB ({2:0.0} MB fazla). Hiçbir şey yazılmadı; önce hedef SET'ten kullanılmayan sesleri silin.",
                after / 1048576.0, limit / 1048576.0, (after - limit) / 1048576.0);
    }

    private SetEditResult Fail(string outRoot, params string[] issues) => new()
    {
        Success = false,
        OutputRoot = outRoot,
        Issues = issues,
        Log = _log.ToList()
    };

    // Önceki kayıtlardan kalan "_KS_yyyyMMdd_HHmmss(_n)" eki soyulur; böylece ad her kaydedişte büyümez.
    internal static string BaseName(string root)
    {
        // Example: "Live_KS_" followed by 8 digits, "_", 6 digits and an optional "_3" gives
        // "Live". A name without that ending is returned as it is.
        var name = Path.GetFileNameWithoutExtension(root.TrimEnd(Path.DirectorySeparatorChar));
        var m = System.Text.RegularExpressions.Regex.Match(name, @"^(?<b>.+?)_KS_\d{8}_\d{6}(_\d+)?$");
        return m.Success ? m.Groups["b"].Value : name;
    }

    /// <summary>path, root'un kendisi ya da içindeyse.</summary>
    public static bool IsInside(string path, string root)
    {
        // A trailing separator is added before the prefix test, so a root "Set" does not match
        // "Setlist", while a path equal to the root counts as inside.
        var pathDir = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var rootDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return pathDir.StartsWith(rootDir, StringComparison.OrdinalIgnoreCase);
    }

    internal static string Sha(string path)
    {
        // The hash is computed from the stream, so large files are not loaded into memory at once.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    internal static byte[] ReadShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The buffer is sized from the length at open time, and ReadExactly fills it completely or
        // throws.
        var buf = new byte[fs.Length];
        fs.ReadExactly(buf);
        return buf;
    }

    /// <summary>
    /// Only IO and access errors are swallowed; cleanup is best effort and never hides the main
    /// result.
    /// </summary>
    private static void TryDelete(string f) { try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    private static void TryDeleteDir(string d) { try { Directory.Delete(d, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
