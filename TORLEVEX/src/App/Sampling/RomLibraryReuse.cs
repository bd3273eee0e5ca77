using System.Text.Json;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

/// <summary>Reuses verified takes of the installed ROM library in new revisions, and checks them again later.</summary>
public static class RomLibraryReuse
{
    /// <summary>A library manifest frozen by its hash, with the catalog it holds.</summary>
    public sealed record CatalogSnapshot(string Manifest, string Hash, RecordedRomCatalog Catalog);

    /// <summary>Copies the installed manifest byte for byte into the kit; null when no library is installed.</summary>
    public static string? SnapshotInstalled(string kit)
    {
        string? installed = RomLibraryUpgrade.InstalledManifestPath();
        if (installed is null) return null;
        byte[] bytes = File.ReadAllBytes(installed);
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        string snapshot = Path.Combine(kit, "library-snapshots", hash + ".json");
        // The name is the content hash, so an existing snapshot already holds these bytes.
        if (!File.Exists(snapshot)) { Directory.CreateDirectory(Path.GetDirectoryName(snapshot)!); File.WriteAllBytes(snapshot, bytes); }
        return snapshot;
    }

    /// <summary>Opens a manifest snapshot; null for no path or a missing file.</summary>
    public static CatalogSnapshot? Open(string? manifest)
    {
        if (manifest is null || !File.Exists(manifest)) return null;
        string full = Path.GetFullPath(manifest);
        string hash = CaptureSessionStore.Checksum(full);
        return new CatalogSnapshot(full, hash, RecordedRomCatalog.Open(full) ?? throw new InvalidDataException("Missing ROM catalog."));
    }

    /// <summary>Returns the request with the library takes of its ROM at its roots that pass the archive reuse rules.</summary>
    public static RomRefinementRequest Find(CatalogSnapshot library, RomRefinementRequest request)
    {
        var preset = request.Plan.Presets[0];
        var source = library.Catalog.Find(int.Parse(preset.Id[22..], System.Globalization.CultureInfo.InvariantCulture));
        var reused = new List<RomReusedTake>();
        foreach (var take in source?.Takes ?? [])
        {
            if (!request.Roots.Contains(take.Note)) continue;
            try
            {
                var receipt = RecordedRomCatalog.Verify(source!, take);
                var plan = CaptureSessionStore.ReadPlan(take.Archive);
                // The same rules as for archive takes (Verify has already refused any take not at full
                // velocity or not the first repetition): no review, long enough for the family and
                // recorded with the same window and settings.
                if (receipt.Analysis.NeedsReview ||
                    !RomCaptureDuration.Accepts(request.Family, receipt.Analysis, receipt.Format) ||
                    !RomCaptureDuration.SameCaptureWindow(plan.Settings, receipt.Take.Preset, request.Plan.Settings, preset) ||
                    RomRevisionStore.SettingsIdentity(plan.Settings) != RomRevisionStore.SettingsIdentity(request.Plan.Settings)) continue;
                reused.Add(new RomReusedTake(take.Note, Path.GetFullPath(take.Archive), take.ReceiptFile, take.Sha256)
                    { LibraryManifest = library.Manifest, LibraryManifestSha256 = library.Hash });
            }
            catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { }
        }
        return request with { Reused = [.. reused.OrderBy(t => t.Note)] };
    }

    /// <summary>Throws when a reused take, or the library it came from, changed since the revision was prepared.</summary>
    public static void Verify(RomRefinementRequest request, RomReusedTake reused, string? batchRoot)
    {
        var preset = request.Plan.Presets[0];
        if (reused.LibraryManifest is not null)
        {
            if (CaptureSessionStore.Checksum(reused.LibraryManifest) != reused.LibraryManifestSha256) throw new InvalidDataException("Reused library manifest changed.");
            var source = (RecordedRomCatalog.Open(reused.LibraryManifest) ?? throw new IOException("Reused library manifest is missing."))
                .Find(int.Parse(preset.Id[22..], System.Globalization.CultureInfo.InvariantCulture));
            if (source is null || !source.Takes.Any(t => t.Note == reused.Note && t.ReceiptFile == reused.ReceiptFile && t.Sha256 == reused.Sha256 &&
                Path.GetFullPath(t.Archive) == Path.GetFullPath(reused.Archive))) throw new InvalidDataException("Reused take is no longer in its library.");
        }
        var receipt = CaptureReceiptReader.ReadVerified(reused.Archive, reused.ReceiptFile);
        if (receipt.Take.Note != reused.Note || receipt.Sha256 != reused.Sha256 || receipt.Take.Preset.Id != preset.Id) throw new InvalidDataException("Reused take changed.");
        if (!RomCaptureDuration.Accepts(request.Family, receipt.Analysis, receipt.Format)) throw new InvalidDataException("Reused take is too short for its family.");
        if (batchRoot is not null && !RomRevisionStore.CompatibleSource(CaptureSessionStore.ReadPlan(reused.Archive), request.Plan, batchRoot))
            throw new InvalidDataException("Reused take comes from another source.");
    }
}
