using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TORLEVEX.Core.Editing;

/// <summary>The TORLEVEX editor's own undo history: a stack of up to <c>maxSteps</c> steps (20 by default),
/// capped also at <c>maxBytes</c> in total (2 GiB by default), each step holding the journal + saved
/// pre-image files + per-file SHA-256 state of one edit.
/// The history lives OUTSIDE the Saves Folder, under the store's base folder in <c>&lt;hash&gt;\NNN\</c>
/// (hash of the folder's full path), so it survives restarting the app; recording a new source for
/// the folder starts a fresh history.
///
/// Undo restores the top step's pre-images and moves the step to <c>redo\</c>; redo moves it back.</summary>
public sealed class UndoStore
{
    private readonly string baseFolder;
    private readonly int maxSteps;
    private readonly long maxBytes;

    public const int DefaultMaxSteps = 20;
    /// <summary>
    /// The L suffix makes this a long: 2 GiB is 2147483648 bytes, beyond int.
    /// </summary>
    public const long DefaultMaxBytes = 2L * 1024 * 1024 * 1024;

    const string RedoFolder = "redo";
    const string SourceFile = "source.txt";

    public UndoStore(string baseFolder, int maxSteps = DefaultMaxSteps, long maxBytes = DefaultMaxBytes)
    {
        this.baseFolder = baseFolder;
        this.maxSteps = maxSteps;
        this.maxBytes = maxBytes;
    }

    /// <summary>Marker file inside each step folder. Its presence is what makes a step count: the
    /// numbered folder is created (as a place for the caller to write the journal and pre-images) as
    /// soon as an edit has been PREPARED, but the marker appears only once the folder is final — a
    /// prepare that dies part-way leaves an unfinished folder that is removed instead of becoming a
    /// history entry.</summary>
    public const string StepFile = "step.json";

    public sealed record FileState(string Path, string? Sha256);
    public sealed record StepInfo(string Title, DateTime Time, string Summary, FileState[] Files);
    public sealed record Step(string Folder, StepInfo Info);

    /// <summary>The history folder of a Saves Folder: the first 16 hex digits of the SHA-256 of its
    /// upper-cased full path, under the store's base folder.</summary>
    public string FolderFor(string root)
    {
        // Trimming the trailing separator and upper-casing make "C:\Saves\" and "c:\saves" share
        // one history. 16 hex digits keep 64 bits of the hash.
        var key = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
        return Path.Combine(baseFolder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16));
    }

    /// <summary>The step a new edit at this Saves Folder would use (NNN). The caller journals the
    /// edit into this folder before Record() seals it.</summary>
    public string NextStepFolder(string root) => NextIn(FolderFor(root));

    /// <summary>Undo steps, oldest first.</summary>
    public IReadOnlyList<Step> UndoSteps(string root) => StepsIn(FolderFor(root));
    /// <summary>Redo steps, oldest first.</summary>
    public IReadOnlyList<Step> RedoSteps(string root) => StepsIn(Path.Combine(FolderFor(root), RedoFolder));

    /// <summary>Seal a prepared step (its folder already holds the journal and pre-image files):
    /// record the per-file states, push it, and trim the stack to the step and size caps, returning
    /// the steps trimmed away. A new edit clears the redo stack.</summary>
    public IReadOnlyList<Step> Record(string root, string stepFolder, string title, string summary)
    {
        // The redo stack is cleared before the journal is read, so a failing read still leaves
        // redo empty.
        DeleteDir(Path.Combine(FolderFor(root), RedoFolder)); // a new edit invalidates the redo branch
        var journal = EditJournal.Read(stepFolder);
        // The files this step remembers are exactly the ones it would change or remove — the AFTER
        // content of each rides here, SHA-256'd.
        var after = StateOf(root,
            journal.Restore.Concat(journal.Delete).Distinct(StringComparer.OrdinalIgnoreCase));
        File.WriteAllText(Path.Combine(stepFolder, StepFile),
            JsonSerializer.Serialize(new StepInfo(title, DateTime.Now, summary, after)));

        // A numbered folder without the step marker ISN'T a history entry — it's a prepare that died
        // part-way. It is removed so it never becomes one.
        foreach (var dir in Directory.EnumerateDirectories(FolderFor(root)))
            if (int.TryParse(Path.GetFileName(dir), out _) && !File.Exists(Path.Combine(dir, StepFile)))
                DeleteDir(dir);

        var trimmed = new List<Step>();
        // Steps are oldest first, so trimming from index 0 drops the oldest.
        var stale = UndoSteps(root).ToList();
        long size = stale.Sum(s => SizeOf(s.Folder));
        // The newest step is never trimmed, even when it alone is over maxBytes. With 21 steps and
        // the default caps, only the oldest one goes.
        while (stale.Count > 1 && (stale.Count > maxSteps || size > maxBytes))
        {
            size -= SizeOf(stale[0].Folder);
            DeleteDir(stale[0].Folder);
            trimmed.Add(stale[0]);
            stale.RemoveAt(0);
        }
        return trimmed;
    }

    /// <summary>The Saves Folder files a step's edit changed: ones that no longer hold the content
    /// the step recorded for them (hashed).</summary>
    public static IReadOnlyList<string> ChangedFiles(string root, Step step) => ChangedFiles(root, new[] { step });

    /// <summary>The Saves Folder files the given steps changed — ones that no longer hold the content
    /// the LAST of these steps recorded for them.</summary>
    public static IReadOnlyList<string> ChangedFiles(string root, IEnumerable<Step> steps)
    {
        var states = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Later steps overwrite earlier entries for the same path, so the last step's state is the
        // one compared.
        foreach (var f in steps.SelectMany(s => s.Info.Files))
            states[f.Path] = f.Sha256;
        // A missing file hashes to null, so a file recorded as absent that is still absent counts
        // as unchanged.
        return states.Where(f => !string.Equals(HashOf(Path.Combine(root, f.Key)), f.Value, StringComparison.OrdinalIgnoreCase))
                     .Select(f => f.Key).ToList();
    }

    /// <summary>Undo the last <paramref name="count"/> history steps, newest first, one at a time.
    /// When one of the entries CAN'T be undone because of an I/O failure (the drive is out of space,
    /// a file is held open) the ones already undone are applied again afterwards, so the whole call
    /// is all-or-nothing: a <see cref="SetChangedException"/> keeps its specific message, anything
    /// else is reported as a failed undo with its reason.</summary>
    public IReadOnlyList<Step> UndoMany(string root, int count)
    {
        var undone = new List<Step>();
        try
        {
            for (var i = 0; i < count; i++)
                undone.Add(Undo(root) ?? throw new InvalidOperationException(
                    "The history has fewer steps than expected."));
            return undone;
        }
        catch (SetChangedException ex)
        {
            throw new SetChangedException(
                $"{undone.Count} of {count} steps were undone before this failure. {ex.Message}", ex);
        }
        catch (Exception undoFailed) when (IsIoFailure(undoFailed))
        {
            // Put the steps already undone back, so the SET is left as it was before the call.
            var current = UndoSteps(root) is { } s && s.Count > 0 ? "'" + s[^1].Info.Title + "'" : "a step";
            var restored = 0;
            try
            {
                for (; restored < undone.Count; restored++) Redo(root);
            }
            catch (SetChangedException guardFailed)
            {
                throw new SetChangedException(
                    $"Undoing {current} failed ({undoFailed.Message}); applying the undone steps again failed too. {guardFailed.Message}", guardFailed);
            }
            catch (Exception redoFailed) when (IsIoFailure(redoFailed))
            {
                // The inner exception is the undo failure; the apply-again failure appears only in
                // the message.
                throw new SetChangedException(
                    $"Undoing {current} failed ({undoFailed.Message}), and applying the undone steps again failed too " +
                    $"({redoFailed.Message}). The SET is now as it was before '{undone[^(1 + restored)].Info.Title}': " +
                    $"{undone.Count - restored} of {count} steps are undone and listed under Redo in the History. " +
                    "Close what uses the SET, then use Undo or Redo from there.", undoFailed);
            }
            // This is reached only when every step already undone was applied again.
            throw new IOException(undone.Count == 0
                ? $"Undoing {current} failed: {undoFailed.Message}. Nothing was changed."
                : $"Undoing {current} failed: {undoFailed.Message}. The {undone.Count} steps already undone " +
                  "were applied again, so nothing was changed.", undoFailed);
        }
    }

    /// <summary>The failures that send <see cref="UndoMany"/> to its apply-again fallback: I/O,
    /// permission, invalid data or operation, and unreadable JSON.</summary>
    static bool IsIoFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException
            or JsonException;

    public void RecordSource(string output, string source)
    {
        var history = FolderFor(output);
        // A new source clears redo and every numbered step. kept-… folders and the source file
        // stay; the source file is then overwritten.
        DeleteDir(Path.Combine(history, RedoFolder));
        if (Directory.Exists(history))
            foreach (var dir in Directory.EnumerateDirectories(history))
                if (int.TryParse(Path.GetFileName(dir), out _)) DeleteDir(dir);
        // This ensures the folder exists for the first write when the SET has no history yet.
        Directory.CreateDirectory(history);
        File.WriteAllText(Path.Combine(history, SourceFile), Path.GetFullPath(source));
    }

    public string? SourceOf(string output)
    {
        try
        {
            var file = Path.Combine(FolderFor(output), SourceFile);
            // An empty or whitespace-only file counts as no source.
            return File.Exists(file) ? File.ReadAllText(file).Trim() is { Length: > 0 } s ? s : null : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Drop a prepared-but-never-applied step (the apply failed).</summary>
    public static void Discard(string stepFolder) => DeleteDir(stepFolder);

    /// <summary>Apply the top undo step: write back its pre-images, moving the step to redo.
    /// Returns the step undone, or null when the undo stack is empty.</summary>
    public Step? Undo(string root) => Move(root, UndoSteps(root), Path.Combine(FolderFor(root), RedoFolder),
        FolderFor(root));

    /// <summary>Apply the top redo step (reverse of Undo).</summary>
    public Step? Redo(string root) => Move(root, RedoSteps(root), FolderFor(root),
        FolderFor(root));

    /// <summary>Apply a stack's top step over the SET (<see cref="EditJournal.Apply"/>) and move it to
    /// <paramref name="toStack"/>. The space check happens up front; if the write-back fails part-way
    /// or the history can't be updated afterwards, the new step folder is set aside under
    /// <paramref name="history"/> and the refusal names where it went.</summary>
    static Step? Move(string root, IReadOnlyList<Step> from, string toStack, string history)
    {
        if (from.Count == 0) return null;
        var step = from[^1];
        var target = NextIn(toStack);
        // The space check runs before anything is written, so a refusal leaves the SET and both
        // stacks untouched.
        if (SpaceProblemOf(root, step.Folder, target) is { } noRoom) throw new IOException(noRoom);
        try { EditJournal.Apply(root, step.Folder, target); }
        // Half-written: the files as they were go aside so their contents aren't lost.
        catch (EditJournal.HalfAppliedException ex)
        {
            throw new SetChangedException(
                $"The SET is only partly changed: {ex.Message} The files as they were before are kept in {KeepAside(target, history)}. " +
                "Copy them back into " + root + " by hand, or free space and close what uses the SET, then try again.", ex);
        }
        catch { DeleteDir(target); throw; }
        // Re-record the SET's CURRENT per-file states on the step that just moved, so its guard
        // matches the files as they are now.
        var undoneInfo = step.Info with { Time = DateTime.Now };
        try
        {
            undoneInfo = undoneInfo with
            {
                Files = StateOf(root, step.Info.Files.Select(f => f.Path))
            };
        }
        catch (Exception) { /* a failed read keeps the recorded states */ }
        try
        {
            // The new marker is written before the old one is deleted. In the other order, a
            // failed write would leave the step in neither list.
            File.WriteAllText(Path.Combine(target, StepFile), JsonSerializer.Serialize(undoneInfo));
            File.Delete(Path.Combine(step.Folder, StepFile));
        }
        catch (Exception ex)
        {
            // The files on disk are already as the action left them; the new step folder is set
            // aside so the lists don't offer it.
            throw new SetChangedException(
                $"'{step.Info.Title}' was applied, but the undo history could not be updated: {ex.Message} " +
                $"The files as they were before are kept in {KeepAside(target, history)}. " +
                "Reopen the SET to see its current state.", ex);
        }
        // DeleteDir ignores I/O failures. A leftover folder without step.json is skipped by
        // StepsIn and swept by the next Record.
        DeleteDir(step.Folder);
        return new Step(target, undoneInfo);
    }

    /// <summary>Move a step folder aside under <paramref name="history"/> and say where — when the
    /// rename is refused the folder is copied whole instead, and only when even that fails is it left
    /// in place with its own path named.</summary>
    static string KeepAside(string folder, string history)
    {
        // Kept-aside names are not numeric, so StepsIn and the Record sweep never touch them. The
        // name has a one-second stamp.
        var parked = Path.Combine(history, $"kept-{DateTime.Now:yyyyMMdd-HHmmss}-{Path.GetFileName(folder)}");
        try
        {
            Directory.Move(folder, parked);
            return parked;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(parked, Path.GetRelativePath(folder, path));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(path, to);
            }
            return parked;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Both the rename and the copy failed, so the folder stays where it is and its own
            // path is returned.
            return folder + " (copy it elsewhere before the next edit)";
        }
    }

    /// <summary>Why writing step <paramref name="stepFolder"/>'s restores and deletes over the files
    /// they belong to would pull a drive below its 64 MB floor (null when the room is there).
    /// Restores are sized by the bytes being put BACK (the pre-images); deletes by what they free.
    /// Unknown lengths (a missing file) count as nothing.</summary>
    static string? SpaceProblemOf(string root, string stepFolder, string target)
    {
        var journal = EditJournal.Read(stepFolder);
        // Pre-images are sized from the step's files\ subfolder, while freed is the current size
        // of every touched file. For example, restoring a 10 MB pre-image over a 4 MB file gives
        // put 10 MB and freed 4 MB.
        var put = journal.Restore.Sum(rel => LengthOf(Path.Combine(stepFolder, EditJournal.FilesFolder, rel)));
        var freed = journal.Restore.Concat(journal.Delete).Distinct(StringComparer.OrdinalIgnoreCase)
                          .Sum(rel => LengthOf(Path.Combine(root, rel)));
        return SetEditSession.SpaceProblem(OutputOptions.DefaultReserveBytes, (root, put), (target, freed));
    }

    static long LengthOf(string file) => File.Exists(file) ? new FileInfo(file).Length : 0;

    static IReadOnlyList<Step> StepsIn(string stack) =>
        !Directory.Exists(stack) ? Array.Empty<Step>() : Directory.EnumerateDirectories(stack)
            .Where(d => int.TryParse(Path.GetFileName(d), out _)).Select(d =>
            {
                try
                {
                    var info = JsonSerializer.Deserialize<StepInfo>(File.ReadAllText(Path.Combine(d, StepFile)));
                    // A step.json holding the JSON literal null deserializes to null and is
                    // skipped like a damaged entry.
                    return info is null ? null : new Step(d, info);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    // A damaged or half-readable entry can't be offered; skipping it keeps the
                    // History opening and the healthy entries working.
                    return null;
                }
            })
            .Where(s => s is not null).Select(s => s!).OrderBy(s => int.Parse(Path.GetFileName(s.Folder))).ToList();

    static string NextIn(string stack)
    {
        var existing = Directory.Exists(stack)
            ? Directory.EnumerateDirectories(stack).Select(d => int.TryParse(Path.GetFileName(d), out var n) ? n : 0)
                       .DefaultIfEmpty(0).Max() : 0;
        return Path.Combine(stack, (existing + 1).ToString("D3"));
    }

    static FileState[] StateOf(string root, IEnumerable<string> rels) =>
        rels.Select(rel => new FileState(rel, HashOf(Path.Combine(root, rel)))).ToArray();

    static string? HashOf(string file)
    {
        // A missing file is recorded as a null hash; that is how removed files are remembered.
        if (!File.Exists(file)) return null;
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    static long SizeOf(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    static void DeleteDir(string d)
    {
        // Failures to delete are swallowed, so callers cannot tell a folder survived.
        try { if (Directory.Exists(d)) Directory.Delete(d, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public sealed class SetChangedException : IOException
    {
        public SetChangedException(string message, Exception? inner = null) : base(message, inner)
        {
        }
    }
}
