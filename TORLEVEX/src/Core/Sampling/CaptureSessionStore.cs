using System.Security.Cryptography;
using System.Text.Json;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Sampling;

/// Persistent session folder. Plan identity and an exclusive single instance are
/// enforced for the complete lifetime.
public sealed class CaptureSessionStore : IDisposable
{
    /// <summary>
    /// Lock file opened with FileShare.None and held until Dispose, so while this store lives any
    /// other attempt to open the same lock file, including a second store on this folder, fails
    /// with an IOException.
    /// </summary>
    private readonly FileStream _lease;
    public string Root { get; }
    public CapturePlan Plan { get; }
    /// <summary>
    /// Starts equal to Plan; each accepted zone decision swaps in that preset's resolved zones
    /// here, while Plan stays untouched as the reference every decision is checked against.
    /// </summary>
    public CapturePlan EffectivePlan { get; private set; }
    /// <summary>
    /// Taken once from the validated plan; session.json, zone-decisions.json and every take receipt
    /// must carry this same hash to be accepted.
    /// </summary>
    public string PlanHash { get; }
    /// <summary>
    /// Keyed by preset id, so a later decision for the same preset overwrites the earlier one both
    /// here and in the saved file.
    /// </summary>
    private readonly Dictionary<string, PresetCaptureZones> _decisions = [];
    /// <summary>
    /// On-disk shape of zone-decisions.json; the plan hash ties the decisions to this session.
    /// </summary>
    private sealed record ZoneDecisions(string PlanHash, PresetCaptureZones[] Presets);

    /// <summary>
    /// Order matters: the plan is validated and the folder lease taken before anything is read or
    /// written, and any failure afterwards releases the lease before rethrowing so a half-built
    /// store leaves the folder unlocked.
    /// </summary>
    public CaptureSessionStore(string root, CapturePlan plan)
    {
        plan.Validate();
        Root = Path.GetFullPath(root);
        Plan = plan;
        EffectivePlan = plan;
        PlanHash = plan.Hash;
        Directory.CreateDirectory(Root);
        _lease = new(Path.Combine(Root, ".capture.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        try
        {
            var planPath = Path.Combine(Root, "session.json");
            if (File.Exists(planPath))
            {
                // Reopening an existing session re-reads and re-validates the stored plan; only an
                // identical hash lets this settings object attach to the folder.
                if (ReadPlan(Root).Hash != PlanHash)
                    throw new InvalidDataException(
                        "This folder belongs to different capture settings/source/devices. "
                        + "Open that session or choose an empty folder.");
            }
            else
            {
                // The lock file was just created above, so it is the one entry a fresh session
                // folder may contain.
                if (Directory.EnumerateFileSystemEntries(Root).Any(
                    p => Path.GetFileName(p) != ".capture.lock"))
                    throw new IOException("New sessions require an empty folder.");
                // Written only for a new session; an existing session.json is never rewritten by
                // the constructor.
                AtomicJson(planPath, plan);
            }
            // CreateDirectory does nothing when the folder already exists, so reopening a session
            // is harmless here.
            Directory.CreateDirectory(Path.Combine(Root, "takes"));
            Directory.CreateDirectory(Path.Combine(Root, "work"));
            var decisionPath = Path.Combine(Root, "zone-decisions.json");
            if (File.Exists(decisionPath))
            {
                // A file holding only a JSON null deserializes to null and is rejected as empty.
                var stored = JsonSerializer.Deserialize<ZoneDecisions>(
                    File.ReadAllText(decisionPath), SamplerJson.Options)
                    ?? throw new InvalidDataException("Empty program-zone decisions.");
                if (stored.PlanHash != PlanHash)
                    throw new InvalidDataException(
                        "Program-zone decisions belong to another session.");
                // Stored decisions are replayed through the same checks as when they were saved;
                // one invalid entry aborts the whole construction.
                foreach (var zone in stored.Presets) ApplyDecision(zone);
            }
        }
        catch { _lease.Dispose(); throw; }
    }

    /// <summary>
    /// Static, so it reads a session plan without taking the folder lease.
    /// </summary>
    public static CapturePlan ReadPlan(string root)
    {
        var plan = JsonSerializer.Deserialize<CapturePlan>(
            File.ReadAllText(Path.Combine(root, "session.json")), SamplerJson.Options)
            ?? throw new InvalidDataException("Empty capture session.");
        plan.Validate(); return plan;
    }
    /// <summary>
    /// A fresh 32-hex-digit name per call, so concurrent or repeated recordings never share a
    /// scratch file.
    /// </summary>
    public string NewWorkPath() => Path.Combine(
        Root, "work", Guid.NewGuid().ToString("N") + ".partial.wav");
    /// <summary>
    /// One receipt per take id; a new commit for the same take overwrites the previous receipt.
    /// </summary>
    public string ReceiptPath(CaptureTake take) => Path.Combine(Root, "takes", take.Id + ".json");
    /// <summary>
    /// Counts only receipt-file existence, not verification; a preset is included when any of its
    /// effective takes has a receipt.
    /// </summary>
    public HashSet<string> RecordedPresetIds() => EffectivePlan.Takes()
        .Where(t => File.Exists(ReceiptPath(t))).Select(t => t.Preset.Id).ToHashSet();
    public bool HasDecision(string presetId) => _decisions.ContainsKey(presetId);
    /// <summary>
    /// Compares against the zone plan in Plan, not EffectivePlan, so repeated decisions cannot
    /// drift step by step; a missing ZonePlans or unknown preset throws, and nothing is changed
    /// unless every check and the trial validation pass.
    /// </summary>
    private void ApplyDecision(PresetCaptureZones resolved)
    {
        var original = Plan.ZonePlans?.SingleOrDefault(z => z.PresetId == resolved.PresetId)
            ?? throw new InvalidDataException("Unknown program-zone decision.");
        if (original.Evidence != resolved.Evidence
            || original.Zones.Length != resolved.Zones.Length)
            throw new InvalidDataException("Program-zone evidence or boundaries changed.");
        for (var i = 0; i < original.Zones.Length; i++)
        {
            var old = original.Zones[i]; var now = resolved.Zones[i];
            // Velocities may only shrink: with planned [32, 64, 127], a decision of [32, 127]
            // passes while [32, 100] is rejected.
            if (old.LowKey != now.LowKey || old.HighKey != now.HighKey
                || old.LowVelocity != now.LowVelocity || old.HighVelocity != now.HighVelocity
                || !old.Roots.SequenceEqual(now.Roots)
                || now.Velocities.Any(v => !old.Velocities.Contains(v)))
                throw new InvalidDataException(
                    "A program decision cannot change key/velocity boundaries or add unplanned takes.");
        }
        (Plan with
        {
            Presets = [Plan.Presets.Single(p => p.Id == resolved.PresetId)],
            ZonePlans = [resolved]
        }).Validate();
        // Replaces only the matching preset's entry and keeps the order of the others.
        EffectivePlan = EffectivePlan with
        {
            ZonePlans = EffectivePlan.ZonePlans.Select(
                z => z.PresetId == resolved.PresetId ? resolved : z).ToArray()
        };
        // Recorded last, after all checks have passed.
        _decisions[resolved.PresetId] = resolved;
    }
    /// Applies the decision to the current plan, then persists all decisions; key/velocity
    /// boundaries and roots must stay identical and only planned velocities may remain.
    public void SaveDecision(PresetCaptureZones resolved)
    {
        // The file is rewritten with every decision currently held, not just this one, and the
        // write happens only after the in-memory state accepts it.
        ApplyDecision(resolved);
        AtomicJson(Path.Combine(Root, "zone-decisions.json"),
            new ZoneDecisions(PlanHash, [.. _decisions.Values]));
    }
    /// <summary>
    /// Returns the receipt only when it still matches this session and its WAV still matches the
    /// receipt; a missing receipt, any mismatch, or one of the listed exception types yields null,
    /// while other exceptions propagate.
    /// </summary>
    public TakeReceipt? Verified(CaptureTake take)
    {
        var receiptPath = ReceiptPath(take);
        if (!File.Exists(receiptPath)) return null;
        try
        {
            var receipt = JsonSerializer.Deserialize<TakeReceipt>(
                ReadSharedText(receiptPath), SamplerJson.Options);
            if (receipt is null || receipt.Analysis is null || receipt.SchemaVersion != 1
                || receipt.PlanHash != PlanHash || receipt.Take != take
                || receipt.Format != Plan.Settings.Format) return null;
            // The relative path comes from the receipt file, so it is resolved through the same
            // escape and link checks as on commit.
            var file = ResolveFile(Root, receipt.File);
            var (format, frames) = PcmWave.Inspect(file);
            // Format, frame count and SHA-256 of the WAV must all equal the recorded values.
            return format == receipt.Format && frames == receipt.Analysis.Frames
                && Checksum(file) == receipt.Sha256 ? receipt : null;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or JsonException or ArgumentException) { return null; }
    }
    /// <summary>
    /// The WAV is inspected and hashed before it moves, and the receipt is published only after the
    /// WAV sits in its final place, so a visible receipt always names an existing file.
    /// </summary>
    public TakeReceipt Commit(CaptureTake take, string temporary, AudioAnalysis analysis, int attempt)
    {
        var (format, frames) = PcmWave.Inspect(temporary);
        if (format != Plan.Settings.Format || frames != analysis.Frames)
            throw new InvalidDataException("Recorded WAV disagrees with the capture metadata.");
        // A new GUID per commit means a retake never overwrites an earlier WAV; the receipt simply
        // points to the newest one.
        var relative = $"takes/{take.Id}-{Guid.NewGuid():N}.wav";
        var sha = Checksum(temporary);
        File.Move(temporary, ResolveFile(Root, relative));
        var receipt = new TakeReceipt(1, PlanHash, take, relative, sha, format,
            analysis, DateTimeOffset.UtcNow, attempt);
        AtomicJson(ReceiptPath(take), receipt);
        return receipt;
    }
    /// <summary>
    /// The root is normalized to end in exactly one separator so the prefix test cannot match a
    /// sibling folder such as "takes2"; empty, rooted and colon-containing paths are refused before
    /// any combining.
    /// </summary>
    public static string ResolveFile(string root, string relative)
    {
        var rootFull = Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)
            || relative.Contains(':')) throw new InvalidDataException("Invalid archive path.");
        var full = Path.GetFullPath(Path.Combine(rootFull, relative));
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Archive path escapes its session.");
        // Also deny junction/symlink escapes, not just lexical ..-tricks.
        for (var p = full; p is not null && p.Length >= rootFull.TrimEnd(
            Path.DirectorySeparatorChar).Length; p = Path.GetDirectoryName(p))
            if ((File.Exists(p) || Directory.Exists(p))
                && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Linked archive paths are not supported.");
        // Reaching here means neither the target nor any existing ancestor, down to and including
        // the root itself, is a reparse point; the target itself need not exist yet.
        return full;
    }
    /// <summary>
    /// Returns 64 uppercase hex characters, the form stored in receipts and compared in Verified.
    /// </summary>
    public static string Checksum(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file));
    }
    /// Another process may be atomically replacing this metadata, so reads are
    /// retried a bounded number of times.
    public static string ReadSharedText(string path)
    {
        // Attempts 0 through 60, that is up to 61 reads with 5 ms pauses, about 300 ms of waiting
        // in total.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(file);
                return reader.ReadToEnd();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The low 16 bits of HResult hold the Windows error code; code 2 (file not found)
                // is retried alongside the publication codes.
                var code = ex.HResult & 0xFFFF;
                if (attempt >= 60 || (code != 2 && !IsTransientPublicationError(code)))
                    throw;
                Thread.Sleep(5);
            }
        }
    }
    /// Publishes by replacing the complete live metadata object once. Windows may
    /// briefly lock the destination or replacement target; retry only those
    /// low-level causes for at most ~3 seconds and preserve the original object.
    public static void AtomicJson<T>(string path, T data)
    {
        // The temporary file sits beside the target so Replace or Move stays within one directory.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(file, data, SamplerJson.Options);
                // Flushed to disk before publishing, so the file that replaces the target already
                // holds the complete JSON.
                file.Flush(flushToDisk: true);
            }
            // 61 attempts with 50 ms pauses give the roughly three-second bound.
            const int maximumAttempts = 60;
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    // File.Replace needs an existing destination; the first publication of a file
                    // uses Move instead.
                    if (File.Exists(path)) File.Replace(temporary, path, destinationBackupFileName: null);
                    else File.Move(temporary, path);
                    break;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    var windowsError = ex.HResult & 0xFFFF;
                    if (attempt >= maximumAttempts || !IsTransientPublicationError(windowsError))
                        throw new IOException(
                            $"Cannot publish capture metadata '{path}' after {attempt + 1} attempts "
                            + $"(Windows error {windowsError}). Original file preserved. {ex.Message}", ex);
                    // Only the listed transient codes reach this pause; anything else was already
                    // rethrown above.
                    Thread.Sleep(50);
                }
            }
        }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException) { } }
    }
    /// Access denied, sharing/lock violation and unable-to-remove-replaced.
    public static bool IsTransientPublicationError(int windowsError) =>
        windowsError == 5
        || windowsError is 32 or 33
        || windowsError == 1175;
    /// <summary>
    /// Releasing the lease lets another store open this session folder.
    /// </summary>
    public void Dispose() => _lease.Dispose();
}

/// Remaining-time estimate normalized by measured takes. The following time
/// stays nominal.
public sealed class CaptureTimeEstimate
{
    /// <summary>
    /// Nominal seconds for each take not yet completed; removed as receipts arrive or as decisions
    /// drop takes.
    /// </summary>
    private readonly Dictionary<string, double> _pending;
    /// <summary>
    /// Last zone object seen per preset; Replan compares these by reference, not by content.
    /// </summary>
    private readonly Dictionary<string, PresetCaptureZones> _zones;
    /// <summary>
    /// Take ids whose receipt has been counted, so repeated progress reports never count a take
    /// twice.
    /// </summary>
    private readonly HashSet<string> _observed = [];
    /// <summary>
    /// Take ids per preset, limited to those admitted by the optional filter.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _byPreset = [];
    /// <summary>
    /// _elapsed sums only unpaused wall time; _takeStart is the _elapsed value when the current
    /// take began recording.
    /// </summary>
    private TimeSpan _last, _elapsed, _takeStart, _measured;
    /// <summary>
    /// Nominal seconds of the measured takes, the divisor for the speed scale.
    /// </summary>
    private double _nominalMeasured, _followingSeconds;
    private int _measuredTakes;
    private string? _recording;
    private bool _paused;
    /// <summary>
    /// Each take's nominal time is pre-roll + hold + longest release + gap; with 1000, 1000, 3000
    /// and 500 ms that is 5.5 s.
    /// </summary>
    public CaptureTimeEstimate(CapturePlan plan, TimeSpan now,
        IReadOnlySet<string>? only = null, TimeSpan? following = null)
    {
        _last = now;
        _pending = [];
        _zones = plan.ZonePlans?.ToDictionary(p => p.PresetId) ?? [];
        foreach (var take in plan.Takes())
        {
            var id = take.Id;
            if (only is null || only.Contains(id))
            {
                _pending[id] = (plan.Settings.PreRollMs + plan.Settings.HoldFor(take.Preset)
                    + plan.Settings.MaxReleaseMs + plan.Settings.GapMs) / 1000.0;
                if (!_byPreset.TryGetValue(take.Preset.Id, out var ids))
                    _byPreset[take.Preset.Id] = ids = [];
                ids.Add(id);
            }
        }
        _followingSeconds = following?.TotalSeconds ?? 0;
    }
    public TimeSpan Elapsed => _elapsed;
    /// <summary>
    /// Scaling starts only after three takes have been timed from start to receipt.
    /// </summary>
    public bool Measured => _measuredTakes >= 3;
    public bool Paused => _paused;
    /// Updates only presets whose zone object changed; takes no longer planned
    /// leave the pending estimate.
    public void Replan(CapturePlan effective)
    {
        foreach (var resolved in effective.ZonePlans ?? [])
        {
            // A new or different zone object counts as changed; takes are only ever dropped from
            // pending, never added back.
            if (!_zones.TryGetValue(resolved.PresetId, out var old) || !ReferenceEquals(old, resolved))
            {
                _zones[resolved.PresetId] = resolved;
                var planned = effective.TakesFor(effective.Presets
                    .Single(p => p.Id == resolved.PresetId)).Select(t => t.Id).ToHashSet();
                foreach (var id in _byPreset[resolved.PresetId])
                    if (!planned.Contains(id)) _pending.Remove(id);
            }
        }
    }
    public void Tick(TimeSpan now, bool paused)
    {
        // The paused flag stored by the previous call governs this interval, and a clock that goes
        // backwards adds nothing.
        if (!_paused && now > _last) _elapsed += now - _last;
        _last = now; _paused = paused;
    }
    /// <summary>
    /// A take is timed from the first "Recording ·" report without a receipt to its first report
    /// with one; takes whose start was never seen leave pending but are not used as measurements.
    /// </summary>
    public void Report(CaptureProgress p, TimeSpan now, bool paused)
    {
        Tick(now, paused);
        if (p.Take is null) return;
        if (p.Receipt is null && p.State.Contains("Recording ·") && _recording != p.Take.Id)
        { _recording = p.Take.Id; _takeStart = _elapsed; }
        if (p.Receipt is not null && _observed.Add(p.Take.Id)
            && _pending.Remove(p.Take.Id, out var nominal))
        {
            if (_recording == p.Take.Id)
            {
                // Example: a 5.5 s nominal take that really took 6.6 s adds 6.6 to _measured and
                // 5.5 to _nominalMeasured.
                _measured += _elapsed - _takeStart; _nominalMeasured += nominal; _measuredTakes++;
            }
            _recording = null;
        }
    }
    public TimeSpan Remaining
    {
        get
        {
            // Example: 33 s measured over 27.5 s nominal gives scale 1.2, so 110 s of pending
            // nominal time becomes 132 s.
            var scale = Measured && _nominalMeasured > 0 ? _measured.TotalSeconds / _nominalMeasured : 1;
            var seconds = _pending.Values.Sum() * scale + _followingSeconds;
            // Subtract the time already elapsed on the take in progress, at most its scaled nominal.
            if (_recording is not null && _pending.ContainsKey(_recording))
                seconds -= Math.Min(_pending[_recording] * scale,
                    (_elapsed - _takeStart).TotalSeconds);
            // Clamped so clock jitter never yields a negative remaining time.
            return TimeSpan.FromSeconds(Math.Max(0, seconds));
        }
    }
    /// <summary>
    /// Examples: 1.5 days gives "1d 12h 0m", 90 minutes gives "1h 30m", 75 seconds gives "1m 15s".
    /// </summary>
    public static string Duration(TimeSpan value) =>
        value.TotalDays >= 1 ? $"{(int)value.TotalDays}d {value.Hours}h {value.Minutes}m"
        : value.TotalHours >= 1 ? $"{(int)value.TotalHours}h {value.Minutes}m"
        : $"{value.Minutes}m {value.Seconds:00}s";
}
/// <summary>
/// Builds a short test run on the first preset only, with fixed timing, to check the connection
/// before a full capture.
/// </summary>
public static class ConnectionTestPlan
{
    public static int[] Notes(CaptureSettings settings, FactoryPreset preset)
    {
        // One-shot presets use a fixed three-note set instead of their planned keys.
        if (preset.OneShot) return [36, 38, 49];
        var keys = settings.NotesFor(preset);
        // First, middle and last of the planned keys; Distinct collapses duplicates, so a one-key
        // preset yields a single note.
        return new[] { keys[0], keys[keys.Length / 2], keys[^1] }.Distinct().ToArray();
    }
    /// <summary>
    /// Grids, zone plans and discovery data are dropped, so the test plan covers just explicit
    /// notes at two velocities with one repetition.
    /// </summary>
    public static CapturePlan Build(CapturePlan plan)
    {
        var preset = plan.Presets[0];
        return plan with
        {
            Grids = null, ZonePlans = null, DiscoveryRequest = null,
            DiscoveryVersion = null, Presets = [preset],
            Settings = plan.Settings with
            { ExplicitNotes = Notes(plan.Settings, preset), Velocities = [32, 127],
              Repetitions = 1, PreRollMs = 1000, HoldMs = 1000, PadHoldMs = 1000,
              MaxReleaseMs = 3000, MinReleaseMs = 500 }
        };
    }
    /// <summary>
    /// Selects only takes whose note is one of the explicit test notes, suitable as the filter for
    /// CaptureTimeEstimate.
    /// </summary>
    public static IReadOnlySet<string> TakeIds(CapturePlan plan)
    {
        var notes = plan.Settings.ExplicitNotes.ToHashSet();
        return plan.Takes().Where(t => notes.Contains(t.Note)).Select(t => t.Id).ToHashSet();
    }
}
public sealed record CaptureProfile(Pa700ProgramProfile Program, string Evidence);
