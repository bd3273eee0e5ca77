using System.Text.Json;

namespace TORLEVEX.Core.Explorer;

/// <summary>
/// Persists a small MRU of loaded SET folders and remembers the last active set path
/// for startup restore (Korg Set Studio).
/// </summary>
public sealed class SetHistoryService
{
    /// <summary>
    /// Cap on stored entries; once exceeded, the oldest entries at the end of the list are dropped.
    /// </summary>
    private const int MaxDefaultHistoryEntries = 50;

    private readonly object _lock = new();
    private readonly string _storageFilePath;
    private List<SetHistoryEntry> _entries = [];

    /// <summary>Environment variable that redirects the history file.</summary>
    public const string StorageOverrideEnvVar = "KORGSETSTUDIO_HISTORY_PATH";

    public IReadOnlyList<SetHistoryEntry> Entries
    {
        // Returns a copy taken under the lock, so callers can enumerate it while another thread
        // records a set.
        get { lock (_lock) return [.. _entries]; }
    }

    /// <summary>Full path of the first existing MRU entry, else of the most recent entry; null when the list is empty.</summary>
    public string? LastActiveSetPath
    {
        get
        {
            lock (_lock)
            {
                // Exists is the flag from the last load, record or refresh. It is not a live check
                // of the disk.
                string? path = _entries.FirstOrDefault(e => e.Exists)?.Path;
                if (path is null && _entries.Count > 0)
                    path = _entries[0].Path;
                return path;
            }
        }
    }

    public SetHistoryService(string? customStoragePath = null)
    {
        _storageFilePath = customStoragePath ?? GetDefaultStoragePath();
        LoadFromDisk();
    }

    public static string GetDefaultStoragePath()
    {
        // An empty or whitespace-only override is ignored, the same as an unset variable.
        string overridePath = Environment.GetEnvironmentVariable(StorageOverrideEnvVar) ?? "";
        if (!string.IsNullOrWhiteSpace(overridePath)) return overridePath;
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string dataDir = Path.Combine(appData, "KorgSetManager");
        return Path.Combine(dataDir, "set_history.json");
    }

    /// <summary>Record a successfully loaded SET path (most recent first).</summary>
    public void RecordLoadedSet(string setPath)
    {
        if (string.IsNullOrWhiteSpace(setPath)) return;

        string normalized;
        // Invalid paths are ignored without error. Trailing separators are trimmed so "C:\Sets\A\"
        // and "C:\Sets\A" land on one entry.
        try { normalized = Path.GetFullPath(setPath).TrimEnd('\\', '/'); }
        catch { return; }

        string fileName = Path.GetFileName(normalized);
        // A path with no final name part uses the full path as its display name.
        if (string.IsNullOrEmpty(fileName)) fileName = normalized;

        lock (_lock)
        {
            // Matching ignores case, so recording a known path again moves it to the top instead
            // of adding a duplicate.
            _entries.RemoveAll(e => string.Equals(e.NormalizedPath, normalized, StringComparison.OrdinalIgnoreCase));
            bool exists = Directory.Exists(normalized);
            _entries.Insert(0, new SetHistoryEntry(normalized, fileName, DateTime.Now, exists));
            // Example: recording a 51st set makes the count 51, and the oldest entry is cut,
            // leaving 50.
            if (_entries.Count > MaxDefaultHistoryEntries)
                _entries = _entries.Take(MaxDefaultHistoryEntries).ToList();
            // A failed save throws to the caller after the in-memory list has already changed.
            SaveToDisk();
        }
    }

    /// <summary>Remove one MRU entry by path. Returns false if nothing was removed.</summary>
    public bool RemoveEntry(string setPath)
    {
        if (string.IsNullOrWhiteSpace(setPath)) return false;

        string normalized;
        try { normalized = Path.GetFullPath(setPath).TrimEnd('\\', '/'); }
        catch { return false; }

        lock (_lock)
        {
            int removed = _entries.RemoveAll(e =>
                string.Equals(e.NormalizedPath, normalized, StringComparison.OrdinalIgnoreCase));
            if (removed <= 0) return false;
            SaveToDisk();
            return true;
        }
    }

    /// <summary>Remove all MRU entries.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            SaveToDisk();
        }
    }

    /// <summary>Update Exists flags for all known entries (true recents detection).</summary>
    public void RefreshExistence()
    {
        lock (_lock)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                SetHistoryEntry entry = _entries[i];
                // Only the in-memory flags change here and nothing is saved. Loading recomputes
                // them anyway.
                bool exists = Directory.Exists(entry.Path);
                if (entry.Exists != exists)
                    _entries[i] = entry with { Exists = exists };
            }
        }
    }

    private void LoadFromDisk()
    {
        lock (_lock)
        {
            _entries.Clear();
            if (!File.Exists(_storageFilePath)) return;
            try
            {
                string json = File.ReadAllText(_storageFilePath);
                List<SetHistoryEntry>? loaded = JsonSerializer.Deserialize<List<SetHistoryEntry>>(json);
                if (loaded is null) return;
                // Entries without a path are dropped. Exists is read from the disk rather than
                // taken from the file.
                _entries = loaded
                    .Where(e => !string.IsNullOrWhiteSpace(e.Path))
                    .Select(e => e with { Exists = Directory.Exists(e.Path) })
                    .ToList();
            }
            catch (JsonException)
            {
                // Start empty and keep the damaged copy beside the history file.
                _entries = [];
                // Any previous .bad copy is overwritten. If the copy fails, the list still starts
                // empty.
                try { File.Copy(_storageFilePath, _storageFilePath + ".bad", overwrite: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                LoadProblem = "The recent-SET list was damaged; it starts empty (old file: "
                    + Path.GetFileName(_storageFilePath) + ".bad).";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _entries = [];
                LoadProblem = "The recent-SET list could not be read: " + ex.Message;
            }
        }
    }

    /// <summary>Set when the recent-SET list could not be loaded, so the UI can say so.</summary>
    public string? LoadProblem { get; private set; }

    private void SaveToDisk()
    {
        // The lock is re-entrant, so callers that already hold it can call here.
        lock (_lock)
        {
            try
            {
                // Written to a temp file and renamed over the real one, so a crash mid-write
                // leaves the previous history intact.
                string tempPath = _storageFilePath + ".tmp";
                string? dir = Path.GetDirectoryName(_storageFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string json = JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(tempPath, json);
                // Renaming with overwrite replaces the old history in one step.
                File.Move(tempPath, _storageFilePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Drop the half-written copy, then let the caller know the save failed.
                try { if (File.Exists(_storageFilePath + ".tmp")) File.Delete(_storageFilePath + ".tmp"); }
                catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
                throw;
            }
        }
    }
}
