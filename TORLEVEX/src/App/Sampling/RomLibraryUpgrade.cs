/*
 * Keeps track of which recorded ROM-library manifest is active, through a JSON selection file that
 * records its path, checksum, size and the manifest it replaced. Commit checks a candidate
 * document in full before any file is written: coverage of the expected ROM ids, the
 * active-library hash the caller expected, no drop in size, and one capture window per source. It
 * then writes the candidate to a fresh version folder and switches the selection to it.
 * UnusedPreviousRecordings later uses the recorded previous manifest to list old recordings the
 * new catalog no longer points to.
 */
using TORLEVEX.Core.Sampling;
using System.IO;
using System.Text.Json;

namespace TORLEVEX.App.Sampling;

/// <summary>Selects the active additive ROM-library edition for the session.</summary>
public sealed record RomLibrarySelection(int Version, string Manifest, string Sha256, RomLibrarySize Size, string? PreviousManifest, string? PreviousSha256);

/// <summary>Verified references retained by live selector presets.</summary>
public sealed record SelectorLibraryAnchor(string Archive, string PlanHash);

/// <summary>A previous-library recording no longer used by the active catalog.</summary>
public sealed record RomUnusedRecording(string File, string Sha256, long Bytes);

/// <summary>Publishes immutable library versions atomically and preserves prior work.</summary>
public static class RomLibraryUpgrade
{
    /// <summary>
    /// The environment variable, when set, replaces the application data root, so the selection
    /// file and every version folder move with it.
    /// </summary>
    public static string SelectionFile => Path.Combine(Environment.GetEnvironmentVariable("KORG_ROM_LIBRARY_DATA") ?? AppSettings.DataRoot(System.Environment.SpecialFolder.LocalApplicationData), "rom-libraries", "Pa700", "active.json");

    /// <summary>Gets the single active manifest; install builds never silently select the new library.</summary>
    public static string? InstalledManifestPath() => File.Exists(SelectionFile) ? ReadSelection().Manifest : Path.Combine(AppContext.BaseDirectory, "RomLibrary", "Pa700", "manifest.json") is var local && File.Exists(local) ? local : null;

    public static RomLibrarySelection ReadSelection()
    {
        RomLibrarySelection s = JsonSerializer.Deserialize<RomLibrarySelection>(CaptureSessionStore.ReadSharedText(SelectionFile), SamplerJson.Options) ?? throw new InvalidDataException("Missing active ROM selection.");
        // Version 1 is the only accepted format, and the manifest's current checksum must equal
        // the one stored when it was selected, so a manifest edited afterwards is refused rather
        // than loaded.
        if (s.Version != 1 || !Enum.IsDefined(s.Size) || CaptureSessionStore.Checksum(s.Manifest) != s.Sha256) throw new InvalidDataException("Active ROM library changed.");
        if (RecordedRomCatalog.Open(s.Manifest) == null) throw new InvalidDataException("Active ROM library unavailable.");
        return s;
    }

    /// <summary>Commits one complete version.</summary>
    public static void Commit(RecordedRomDocument document, int[] expectedRomIds, RomLibrarySize size, string expectedPreviousHash, string? selectorReference = null)
    {
        // Every source must be complete, have at least one take and no unresolved notes, and the
        // source ROM ids must equal the expected ids as a multiset after sorting. For example,
        // sources {3,1} match expected {1,3}, but sources {1,1} do not match {1,3}.
        if (!Enum.IsDefined(size) || expectedRomIds.Length == 0 ||
            !document.Sources.Select(s => s.RomId).Order().SequenceEqual(expectedRomIds.Order()) ||
            document.Sources.Any(s => !s.Complete || s.Takes.Length == 0 || s.UnresolvedNotes.Length > 0)) throw new InvalidDataException("Upgrade is incomplete; the current library is retained.");
        // The catalog is built and thrown away, so any checks its constructor makes run before
        // anything is written.
        new RecordedRomCatalog(document);
        string baseDir = Path.GetDirectoryName(SelectionFile)!;
        Directory.CreateDirectory(baseDir);
        using FileStream upgradeLock = new(Path.Combine(baseDir, "upgrade.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The hash is taken after the exclusive lock file is open, so two commits cannot both pass
        // this check against the same previous library.
        string? actual = InstalledManifestPath();
        string? actualHash = actual == null ? null : CaptureSessionStore.Checksum(actual);
        if (actualHash != expectedPreviousHash) throw new IOException("The active library changed while this upgrade was being prepared. Existing library retained.");
        // Only a smaller size is refused; committing the same size again is allowed.
        if (File.Exists(SelectionFile) && ReadSelection().Size > size) throw new InvalidOperationException("A library upgrade cannot downgrade the active edition.");
        foreach (RecordedRomSource source in document.Sources)
        {
            TORLEVEX.Core.Sampling.CaptureSettings? firstSettings = null;
            FactoryPreset? firstPreset = null;
            // The first take of a source sets the reference settings and preset, and each later
            // take of that source must share its capture window.
            RomCaptureFamily family = RomBatchQueue.Profile(source.Name, size).Family;
            foreach (RecordedRomTake take in source.Takes)
            {
                TakeReceipt receipt = RecordedRomCatalog.Verify(source, take);
                CapturePlan plan = CaptureSessionStore.ReadPlan(take.Archive);
                firstSettings ??= RomCaptureDuration.ForSource(plan.Settings, family, source.Name);
                firstPreset ??= receipt.Take.Preset;
                if (!RomCaptureDuration.SameCaptureWindow(plan.Settings, receipt.Take.Preset, firstSettings, firstPreset))
                    throw new InvalidDataException("Mixed capture durations/policies in one ROM. Current library retained.");
                // A single take that needs review, or that the family rules reject, aborts the
                // whole commit before any version folder exists.
                if (receipt.Analysis.NeedsReview || !RomCaptureDuration.Accepts(family, receipt.Analysis, receipt.Format))
                    throw new InvalidDataException("A candidate recording needs review; the current library is retained.");
            }
        }
        // Each commit gets a new GUID-named folder, so earlier manifests are never overwritten and
        // stay readable.
        string version = Path.Combine(baseDir, "versions", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(version);
        string manifest = Path.Combine(version, "manifest.json"); CaptureSessionStore.AtomicJson(manifest, document); string checksum = CaptureSessionStore.Checksum(manifest);
        // The manifest is reopened from disk to confirm that what was written can be loaded before
        // it becomes active.
        if (RecordedRomCatalog.Open(manifest) == null) throw new InvalidDataException("New library did not reopen.");
        if (selectorReference != null)
        {
            CaptureSessionStore.AtomicJson(Path.Combine(version, "selector-reference.json"), new SelectorLibraryAnchor(Path.GetFullPath(selectorReference), CaptureSessionStore.ReadPlan(selectorReference).Hash));
        }
        string? previous = actual;
        // The selection file is written last, so until this point readers still resolve the
        // previous manifest; storing that manifest's path and hash allows the cleanup check later.
        CaptureSessionStore.AtomicJson(SelectionFile, new RomLibrarySelection(1, manifest, checksum, size, previous, actualHash));
    }

    /// <summary>Lists only previous-library recordings not reused by the active catalog.</summary>
    public static RomUnusedRecording[] UnusedPreviousRecordings()
    {
        RomLibrarySelection selection = ReadSelection();
        if (selection.PreviousManifest == null) return [];
        // Cleanup is refused when the previous manifest no longer matches the hash recorded at
        // commit time.
        if (CaptureSessionStore.Checksum(selection.PreviousManifest) != selection.PreviousSha256) throw new InvalidDataException("Previous manifest changed; cleanup is unavailable.");
        RecordedRomDocument current = ReadDocument(selection.Manifest), previous = ReadDocument(selection.PreviousManifest);
        // Paths are compared without regard to case, so the same wave file reached under different
        // casing still counts as in use.
        HashSet<string> used = current.Sources.SelectMany(s => s.Takes).Select(FullWave).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // DistinctBy lists a wave file only once even when several previous takes resolve to it.
        return previous.Sources.SelectMany(s => s.Takes).Where(t => !used.Contains(FullWave(t))).DistinctBy(FullWave).Select(t =>
        {
            string path = FullWave(t);
            // Any missing or changed file makes the whole listing throw instead of returning a
            // partial list.
            if (!File.Exists(path) || CaptureSessionStore.Checksum(path) != t.Sha256) throw new InvalidDataException("Previous recording changed; cleanup is unavailable.");
            return new RomUnusedRecording(path, t.Sha256, new FileInfo(path).Length);
        }).ToArray();
    }

    public static RecordedRomDocument ReadDocument(string path) => JsonSerializer.Deserialize<RecordedRomDocument>(CaptureSessionStore.ReadSharedText(path), SamplerJson.Options) ?? throw new InvalidDataException("Missing ROM catalog.");
    /// <summary>
    /// The take's receipt is read from the archive's takes folder and must agree with the take's
    /// checksum and note before the receipt's file is resolved against the archive.
    /// </summary>
    private static string FullWave(RecordedRomTake take) { TakeReceipt r = JsonSerializer.Deserialize<TakeReceipt>(CaptureSessionStore.ReadSharedText(Path.Combine(take.Archive, "takes", take.ReceiptFile)), SamplerJson.Options) ?? throw new InvalidDataException("Missing recording receipt."); if (r.Sha256 != take.Sha256 || r.Take.Note != take.Note) throw new InvalidDataException("Previous take mapping changed."); return CaptureSessionStore.ResolveFile(take.Archive, r.File); }
}
