using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;

namespace TORLEVEX.Engine;

/// <summary>
/// The foundation of "work in a new set": create an empty Pa5X set (.SOLMEREX) in a chosen folder — the
/// standard folders STYLE, KEYBOARDSET, PAD, SOUND, MULTISMP and PCM, as the real sets have them —
/// and say which restructurings the opened set allows.
/// </summary>
public static class NewSetService {
    public const int MaxNameLength = 32;

    /// <summary>The set name is used as a folder name: Latin letters, digits, spaces, - and _.</summary>
    public static string? NameProblem(string name) {
        // A null name is treated as empty. The name is trimmed before every check, as TargetPath
        // trims it too.
        name = name?.Trim() ?? "";
        if (name.Length == 0) return "Type a name for the new set.";
        // The length limit applies to the trimmed name: at most 32 characters.
        if (name.Length > MaxNameLength || name.Any(ch => !(char.IsAsciiLetterOrDigit(ch) || ch is ' ' or '-' or '_')))
            return $"Only Latin letters, digits, space, - and _ (at most {MaxNameLength} characters).";
        // Invariant upper case makes con, Con and CON match alike.
        string upper = name.ToUpperInvariant();
        // Also refuses device names of exactly four characters, COM or LPT followed by one digit,
        // such as COM1 or LPT9.
        if (ReservedNames.Contains(upper) || (upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal) || upper.StartsWith("LPT", StringComparison.Ordinal)) && char.IsAsciiDigit(upper[3])))
            return "Windows does not allow this name: " + name;
        return null;
    }

    /// <summary>The folder a new set gets inside the chosen folder — the name with the `.SOLMEREX` extension of a SOLMEREX set.</summary>
    public static string TargetPath(string folder, string name)
        => Path.Combine(Path.GetFullPath(folder), name.Trim() + ".SOLMEREX");

    /// <summary>Why the new folder cannot be made in this folder right now, or null.</summary>
    /// <remarks>A set may not be made inside a set (<see cref="WriteGuard.InsideSetRefusal"/>).</remarks>
    public static string? FolderProblem(string folder, string name) {
        if (string.IsNullOrWhiteSpace(folder)) return "Choose the folder to save in.";
        string full;
        try { full = Path.GetFullPath(folder); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return "This folder cannot be used: " + ex.Message; }
        if (!Directory.Exists(full)) return "This folder does not exist.";
        string? inside = WriteGuard.InsideSetRefusal(full);
        if (inside != null) return inside;
        // The existing-target check runs only for a valid name, so TargetPath never gets a name
        // that NameProblem rejects. A bad name is reported by NameProblem itself.
        if (NameProblem(name) == null) {
            string target = TargetPath(full, name);
            if (Directory.Exists(target) || File.Exists(target)) return "There is already a set with this name: " + target;
        }
        return null;
    }

    /// <summary>The standard folders of a Pa5X set.</summary>
    public static readonly IReadOnlyList<string> Pa5xFolders = ["STYLE", "KEYBOARDSET", "PAD", "SOUND", "MULTISMP", "PCM"];

    /// <summary>The kinds of set the dialog offers.</summary>
    public static IReadOnlyList<NewSetKind> Kinds { get; } = [
        new NewSetKind("Pa5X (.SOLMEREX)", ".SOLMEREX", true, "An empty Pa5X set (.SOLMEREX) is created: the folders STYLE, KEYBOARDSET, PAD, SOUND, MULTISMP and PCM, as in real Pa5X sets. Banks, sound banks and the sample library are made by the first copy into them."),
        new NewSetKind("Pa800 / other keyboards (.SET)", ".SET", false, "Not available: an empty .SET needs the bank files of a SET of the same keyboard, and this program has no verified writer that builds them.")
    ];

    private static readonly string[] ReservedNames = { "CON", "PRN", "AUX", "NUL" };

    private static readonly Dictionary<SetCategory, string> CategoryFolder = new() {
        [SetCategory.Style] = "STYLE",
        [SetCategory.Performance] = "KEYBOARDSET",
        [SetCategory.Pad] = "PAD",
    };

    /// <summary>Creates the empty Pa5X set folder: the standard folders (<see cref="Pa5xFolders"/>) and
    /// nothing else — no bank, no file.</summary>
    /// <returns>The full path of the new set.</returns>
    public static string CreatePa5x(string folder, string name) {
        // Without a licence this throws before any check or folder is made.
        TORLEVEX.Engine.Licensing.LicenceGate.EnsureLicensed();
        return CreatePa5xLicensed(folder, name);
    }

    // The creation itself, run right after CreatePa5x's licence check.
    internal static string CreatePa5xLicensed(string folder, string name) {
        // NameProblem runs first so its message wins. FolderProblem checks the name again but only
        // to skip its target check.
        string? problem = NameProblem(name) ?? FolderProblem(folder, name);
        if (problem != null) throw new InvalidOperationException(problem);

        string target = TargetPath(folder, name);
        // FolderProblem has just confirmed that nothing exists at target, so the recursive delete
        // in the catch removes only what this call created.
        Directory.CreateDirectory(target);
        try {
            // The new folder must open as a Pa5X set at its own root.
            foreach (string folderName in Pa5xFolders) Directory.CreateDirectory(Path.Combine(target, folderName));
            OpenedSet created = OpenedSet.Open(target);
            // OpenedSet.Open may report a root other than the new folder. Only the same path
            // counts, ignoring case and a trailing backslash, and it must also be recognised as
            // Pa5X.
            if (!string.Equals(created.Root.TrimEnd('\\'), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                || !Pa5xSoundTransfer.IsPa5x(created.Root))
                throw new InvalidDataException("the new set does not open as a Pa5X set");
            return target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) {
            // Do not leave a half-made folder behind: a set that was not fully created is not created at all.
            try { Directory.Delete(target, true); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            // Every handled failure reaches the caller as an IOException, with the original kept
            // as the inner exception.
            throw new IOException("The new set could not be created: " + ex.Message, ex);
        }
    }

    /// <summary>Whether banks of this category are folders in a SOLMEREX set.</summary>
    public static bool HasFolderBanks(SetCategory category) => SetCatalog.SolmerexExtensions.ContainsKey(category);

    /// <summary>Why a new bank of this category cannot be added to the set, or null.</summary>
    public static string? AddBankRefusal(OpenedSet set, SetCategory category, Func<string, bool> isOwnOutput) {
        if (!Pa5xSoundTransfer.IsPa5x(set.Root))
            return "New banks can only be added to a Pa5X set (.SOLMEREX): a .SET has a fixed list of bank files.";
        if (!HasFolderBanks(category))
            return "A sound bank is made by the first sound copied into it (drag a sound from a bank of the source).";
        if (!isOwnOutput(set.Root))
            return "Only in a set this program made (New set…, or the copy it writes at the first change): an original set is never changed.";
        return null;
    }

    /// <summary>The first free BANKnn folder name of the category.</summary>
    public static string NextBankName(OpenedSet set, SetCategory category) {
        // CategoryFolder maps only Style, Performance and Pad. Any other category throws
        // KeyNotFoundException here.
        string dir = Path.Combine(set.Root, CategoryFolder[category]);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Existing subfolder names are compared ignoring case, so a folder named bank01 also
        // blocks BANK01.
        if (Directory.Exists(dir)) taken.UnionWith(Directory.GetDirectories(dir).Select(Path.GetFileName)!);
        // The first gap is reused. With BANK01 and BANK03 taken, the result is BANK02. D2 pads to
        // two digits, and the 100th bank becomes BANK100. The loop ends because the taken set is
        // finite.
        for (int n = 1; ; n++) {
            string bankName = $"BANK{n:D2}";
            if (!taken.Contains(bankName)) return bankName;
        }
    }

    /// <summary>Adds an empty folder bank to the set; returns its path relative to the set.</summary>
    public static string AddBank(OpenedSet set, SetCategory category, Func<string, bool> isOwnOutput) {
        TORLEVEX.Engine.Licensing.LicenceGate.EnsureLicensed();
        return AddBankLicensed(set, category, isOwnOutput);
    }

    // The new bank itself, made right after AddBank's licence check.
    internal static string AddBankLicensed(OpenedSet set, SetCategory category, Func<string, bool> isOwnOutput) {
        ArgumentNullException.ThrowIfNull(isOwnOutput);
        string? refusal = AddBankRefusal(set, category, isOwnOutput);
        if (refusal != null) throw new InvalidOperationException(refusal);
        string rel = Path.Combine(CategoryFolder[category], NextBankName(set, category));
        Directory.CreateDirectory(Path.Combine(set.Root, rel));
        return rel;
    }

    /// <summary>Removes a SOLMEREX bank folder when it holds nothing at all — the cleanup if an import produced nothing.</summary>
    public static bool RemoveEmptyBank(string root, string rel) {
        string path = Path.Combine(root, rel);
        // A missing folder or one with any file or subfolder is left alone. The non-recursive
        // Delete throws rather than remove content that appears in between.
        if (!Directory.Exists(path) || Directory.EnumerateFileSystemEntries(path).Any()) return false;
        Directory.Delete(path);
        return true;
    }

    /// <summary>Makes a bank folder exist again (for instance after <see cref="RemoveEmptyBank"/>). A writer,
    /// so the licence gate applies.</summary>
    public static void RestoreBank(string root, string rel) {
        TORLEVEX.Engine.Licensing.LicenceGate.EnsureLicensed();
        Directory.CreateDirectory(Path.Combine(root, rel));
    }

    /// <summary>The sounds of the source that are not in the target yet, by file name, as SOUND-relative
    /// paths — only between two Pa5X sets and only where the transport is allowed
    /// (<see cref="Pa5xSoundTransfer.NewBankRefusal"/>).</summary>
    public static IReadOnlyList<string> SoundPlaces(OpenedSet target, OpenedSet source) {
        // When either set is not Pa5X, nothing is offered.
        if (!Pa5xSoundTransfer.IsPa5x(target.Root) || !Pa5xSoundTransfer.IsPa5x(source.Root)) return Array.Empty<string>();
        var have = target.Banks(SetCategory.Sound).Select(b => Path.GetFileName(b.FilePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Sounds are matched by file name only, ignoring case, and the source bank is re-rooted
        // under SOUND as the transfer check expects.
        return source.Banks(SetCategory.Sound).Select(b => Path.Combine("SOUND", Path.GetFileName(b.FilePath)))
            .Where(rel => !have.Contains(Path.GetFileName(rel)) && Pa5xSoundTransfer.NewBankRefusal(source.Root, target.Root, rel) == null)
            .ToList();
    }
}

/// <summary>One filled cell of an opened set: its bank, slot, name and, when asked, its health.</summary>
public sealed record SetItem(
    SetCategory Category,
    string BankRel,
    string BankName,
    int Slot,
    string Name,
    HealthStatus? Health);

/// <summary>
/// An opened set: the folder, its banks and cells (<see cref="TORLEVEX.Core.Catalog.SetCatalog"/>), the summary line and the
/// keyboard.
/// </summary>
public sealed class OpenedSet {
    private readonly Lazy<SetHealth> _health;

    internal OpenedSet(SetCatalog catalog) {
        Catalog = catalog;
        Summary = TORLEVEX.Core.Explorer.SetSummary.FromCatalog(catalog);
        Model = TORLEVEX.Core.KeyboardModel.KeyboardModelDetector.DetectFromSetFolder(catalog.RootPath);
        // The health graph is built on first use only, and Lazy's default mode builds it at most
        // once across threads.
        _health = new Lazy<SetHealth>(() => SetHealth.Build(catalog));
    }

    public TORLEVEX.Core.Catalog.SetCatalog Catalog { get; }
    public TORLEVEX.Core.Explorer.SetSummary Summary { get; }
    public TORLEVEX.Core.KeyboardModel.KeyboardModelDetectionResult Model { get; }

    public string Root => Catalog.RootPath;
    /// <summary>The name the set is opened under — the folder's name.</summary>
    public string Name => Path.GetFileName(Root.TrimEnd('\\', '/'));

    /// <summary>The set read, with its banks — <see cref="TORLEVEX.Core.Catalog.SetCatalog.Load"/>.</summary>
    public static OpenedSet Open(string path, CancellationToken ct = default) {
        TORLEVEX.Engine.Licensing.LicenceGate.EnsureDemoActive();
        return new OpenedSet(TORLEVEX.Core.Catalog.SetCatalog.Load(path, ct));
    }

    public string RelPath(CatalogBank bank) => Path.GetRelativePath(Root, bank.FilePath);

    /// <summary>Slots in the bank — the category's usual size, grown to the highest filled cell.</summary>
    public int Capacity(CatalogBank bank) {
        // Filled slots count from zero, so entries at slots 0 and 52 need 53 slots.
        int used = bank.Entries.Count == 0 ? 0 : bank.Entries.Keys.Max() + 1;
        // A Style bank gets 40 as a folder bank and 48 with a non-default format. Otherwise it
        // gets 40 when any slot is 32 or above, else 32. Pad gets 48 in a set that has a
        // KEYBOARDSET folder.
        int slots = bank.Category switch {
            SetCategory.Sound => 128,
            SetCategory.Style => bank.IsFolderBank ? 40
                : bank.Format != default ? 48
                : bank.Entries.Keys.Any(s => s >= 32) ? 40 : 32,
            SetCategory.Pad => Directory.Exists(Path.Combine(Root, "KEYBOARDSET")) ? 48 : 32,
            _ => 32,
        };
        // A bank never reports fewer slots than it uses. A 40-slot bank with slot 45 filled
        // reports 46.
        return Math.Max(slots, used);
    }

    /// <summary>A category's banks.</summary>
    public IReadOnlyList<CatalogBank> Banks(SetCategory category) => Catalog.GetBanks(category);

    /// <summary>The structure's health graph — needed only where it is shown.</summary>
    internal SetHealth HealthGraph => _health.Value;

    public IReadOnlyList<SetItem> Items(SetCategory category, string? bankRel = null, bool withHealth = false) {
        var list = new List<SetItem>();
        foreach (CatalogBank bank in Banks(category)) {
            string rel = RelPath(bank);
            // A null bankRel lists every bank of the category.
            if (bankRel == null || string.Equals(rel, bankRel, StringComparison.OrdinalIgnoreCase))
                foreach (CatalogEntry e in bank.Entries.Values)
                    list.Add(new SetItem(category, rel, bank.FileName, e.Slot, e.Name, withHealth ? _health.Value.For(category, bank, e.Slot).Status : null));
        }
        return list;
    }

    public TORLEVEX.Core.SoundMemory.SoundMemoryReport Memory() => TORLEVEX.Core.SoundMemory.SoundMemoryService.Analyze(Root);
}

/// <summary>A folder this program CREATED FROM AN ORIGINAL (KEYBOARDTOOLS) — the trail that keeps
/// "extend an instance" possible after a restart without ever admitting a user's own folder:
/// a path ALONE is not enough (a user may already own Documents\KEYBOARDTOOLS), so the roots are
/// kept WITH the moment the folder was created — a folder with the same path but a different
/// moment is a different folder, not this program's output.</summary>
public sealed record OwnOutput(string Path, long Created);

/// <summary>
/// Which folders this program CREATED FROM AN ORIGINAL (KEYBOARDTOOLS): roots only, each together
/// with the creation moment (<see cref="OwnOutput"/>).
/// </summary>
public sealed class OwnOutputs {
    private readonly Dictionary<string, long> _roots = new(StringComparer.OrdinalIgnoreCase); // root → created (ticks)
    private readonly object _gate = new();

    public OwnOutputs(IEnumerable<OwnOutput>? known = null) {
        foreach (OwnOutput o in known ?? Array.Empty<OwnOutput>()) {
            string? root = TryNorm(o?.Path);
            // Null entries and unusable paths are skipped. Duplicates of the same normalised path
            // keep the last creation moment.
            if (root != null) _roots[root] = o!.Created;
        }
    }

    /// <summary>The trail built from roots alone — each existing root remembered with the folder's
    /// creation moment as it is now.</summary>
    public static OwnOutputs FromLegacy(IEnumerable<string> roots) {
        var own = new OwnOutputs();
        foreach (string raw in roots) {
            string? root = TryNorm(raw);
            // The stamp is the creation time read now, so a legacy root is accepted as it stands
            // today. Roots that no longer exist are dropped.
            if (root != null && Directory.Exists(root)) own._roots[root] = Stamp(root);
        }
        return own;
    }

    /// <summary>The recorded creations.</summary>
    public IReadOnlyList<OwnOutput> Entries {
        // Returns a copy made under the lock, so callers can enumerate while Add runs.
        get { lock (_gate) return _roots.Select(r => new OwnOutput(r.Key, r.Value)).ToList(); }
    }

    /// <summary>The folder is a remembered own output — the folder must still exist AND
    /// still be the folder that was remembered (<see cref="Stamp"/> agreement); a folder with the
    /// same path but another moment is somebody's folder, never own output.</summary>
    public bool Contains(string? root) {
        string? r = TryNorm(root);
        if (r == null) return false;
        // A folder deleted and made again at the same path gets a new creation time and no longer
        // counts.
        lock (_gate) return _roots.TryGetValue(r, out long at) && Directory.Exists(r) && Stamp(r) == at;
    }

    /// <summary>Remember a created output together with its moment; true only when the trail
    /// changed. A folder that does not exist is refused.</summary>
    public bool Add(string? root) {
        string? r = TryNorm(root);
        if (r == null || !Directory.Exists(r)) return false;
        long stamp = Stamp(r);
        lock (_gate) {
            // A root already recorded with the same stamp leaves the trail unchanged. A different
            // stamp replaces the old one and counts as a change.
            if (_roots.TryGetValue(r, out long at) && at == stamp) return false;
            _roots[r] = stamp;
            return true;
        }
    }

    /// <summary>
    /// Creation time in UTC ticks, so a change of local time zone does not alter the stamp.
    /// </summary>
    private static long Stamp(string dir) => Directory.GetCreationTimeUtc(dir).Ticks;

    // Malformed or foreign paths (NUL, > 260 chars, etc.) would throw _instead_ of an answer.
    private static string? TryNorm(string? path) {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Trailing separators are trimmed so C:\X\ and C:\X are one key.
        try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }
}

/// <summary>A style could not be played: nothing is sent, and the message is the explanation to show.</summary>
public sealed class StylePlayException : Exception {
    public StylePlayException(string message) : base(message) { }
}
