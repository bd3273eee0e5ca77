using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Editing;

/// <summary>
/// The undo inverse of a multi-file SET edit. The journal records, for the edit, which files
/// existed before (saved byte-for-byte under <c>files/</c>) and which did not (the inverse
/// deletes them).
/// </summary>
/// <remarks>
/// Layout under the snapshot folder: <c>journal.json</c> (<see cref="Journal"/>) beside a
/// <c>files/</c> tree that mirrors the SET.
/// </remarks>
public static class EditJournal
{
    public const string JournalFile = "journal.json";
    public const string FilesFolder = "files";

    /// <summary>True when <paramref name="folder"/> holds an undo journal.</summary>
    public static bool Exists(string folder) => File.Exists(Path.Combine(folder, JournalFile));

    /// <summary>
    /// Record an edit BEFORE it touches the SET: <paramref name="oldVersions"/> are the current
    /// files (SET-relative, SET-absolute sources) the edit is about to replace; <paramref name="created"/>
    /// are the SET-relative files the edit is about to create.
    /// </summary>
    public static void Save(string folder,
        IReadOnlyDictionary<string, string> oldVersions, IEnumerable<string> created)
    {
        Directory.CreateDirectory(folder);

        foreach (var (relative, source) in oldVersions)
        {
            // Each key is checked to stay inside files/, so a key like "..\x" throws before that
            // copy is made.
            string destination = Inside(Path.Combine(folder, FilesFolder), relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination, overwrite: true);
        }

        var journal = new Journal(
            [.. oldVersions.Keys],
            [.. created.Distinct(StringComparer.OrdinalIgnoreCase)]);
        // Written after every copy, so a folder only counts as a journal (see Exists) once all its
        // saved files are in place.
        File.WriteAllText(Path.Combine(folder, JournalFile),
            System.Text.Json.JsonSerializer.Serialize(journal));
    }

    /// <summary>Read an edit's journal back. Throws on a missing or malformed journal — including
    /// one whose paths try to leave the snapshot folder.</summary>
    public static Journal Read(string folder)
    {
        string journalFile = Path.Combine(folder, JournalFile);
        Journal journal = System.Text.Json.JsonSerializer.Deserialize<Journal>(
                              File.ReadAllText(journalFile))
                          ?? throw new InvalidDataException("Empty undo journal.");

        // Paths are checked against the snapshot folder here. Apply checks them again against the
        // SET root.
        foreach (var relative in journal.Restore.Concat(journal.Delete))
            Inside(folder, relative);

        return journal;
    }

    /// <summary>
    /// Perform a journalled undo against <paramref name="root"/>: <paramref name="folder"/>'s files
    /// go back and its created files go away. The return trip is itself a journal,
    /// written to <paramref name="inverseFolder"/> BEFORE any file is touched — so "the current
    /// state" is exact (present files stored, absent files listed) and re-undoing reproduces the
    /// SET bit-for-bit.
    /// </summary>
    public static void Apply(string root, string folder, string inverseFolder)
    {
        Journal journal = Read(folder);

        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var toDelete = new List<string>();
        // A path listed in both Restore and Delete is inspected once.
        foreach (string relative in journal.Restore.Concat(journal.Delete).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string inside = Inside(root, relative);
            // Files present now become the inverse's restore list, and absent ones its delete
            // list.
            if (File.Exists(inside)) current[relative] = inside; else toDelete.Add(relative);
        }
        // The inverse is complete before the root is touched. If saving it throws, the SET is
        // unchanged.
        Save(inverseFolder, current, toDelete);

        // If the restore fails part-way, put back what it already wrote from the inverse journal;
        // if that fails too, report a half-applied undo that names the inverse folder.
        var touched = new List<string>();
        try
        {
            Put(root, folder, journal, touched);
        }
        catch (Exception whileRestoring)
        {
            try
            {
                // Best effort: put back only what the FAILED put actually wrote — a file it had not
                // reached still holds the user's state and must not be rewritten by this path.
                Journal inverse = Read(inverseFolder);
                // Touched files that already match the inverse are left alone, so only what this
                // undo changed gets rewritten.
                HashSet<string> stillDone = touched.Where(rel
                    => !AsBefore(root, inverseFolder, inverse, rel)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                Put(root, inverseFolder, new Journal(
                    [.. inverse.Restore.Where(stillDone.Contains)],
                    [.. inverse.Delete.Where(stillDone.Contains)]));
            }
            catch (Exception whileUndoingTheRestore)
            {
                throw new HalfAppliedException(
                    whileRestoring.Message + " Putting the files back failed too: "
                    + whileUndoingTheRestore.Message,
                    inverseFolder, whileRestoring);
            }
            // The rollback succeeded, so the original restore error is rethrown with its stack.
            throw;
        }
    }

    private static void Put(string root, string folder, Journal journal,
        List<string>? touched = null)
    {
        foreach (string relative in journal.Restore)
        {
            string destination = Inside(root, relative);
            // Added before the copy, so a file whose copy threw part-way still counts as touched.
            touched?.Add(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(Inside(Path.Combine(folder, FilesFolder), relative), destination, overwrite: true);
        }
        foreach (string relative in journal.Delete)
        {
            string target = Inside(root, relative);
            touched?.Add(relative);
            // An already-missing file is not an error, so repeating a delete does nothing.
            if (File.Exists(target)) File.Delete(target);
        }
    }

    /// <summary>
    /// True when <paramref name="relative"/> is ALREADY in the state <paramref name="inverse"/>
    /// records. Delete-side paths compare by absence; restore-side paths by content
    /// (size first, then SHA-256).
    /// </summary>
    private static bool AsBefore(string root, string inverseFolder,
        Journal inverse, string relative)
    {
        string current = Inside(root, relative);
        if (inverse.Delete.Contains(relative, StringComparer.OrdinalIgnoreCase))
            return !File.Exists(current);

        string saved = Inside(Path.Combine(inverseFolder, FilesFolder), relative);
        // A size difference decides without hashing. A missing current file never matches a
        // restore-side entry.
        if (!File.Exists(current) || new FileInfo(current).Length != new FileInfo(saved).Length)
            return false;
        using FileStream a = File.OpenRead(current), b = File.OpenRead(saved);
        return SHA256.HashData(a).AsSpan().SequenceEqual(SHA256.HashData(b));
    }

    /// <summary>
    /// An undo part-applied to the SET: the restore failed part-way and putting the files back
    /// through the inverse journal failed too. <see cref="Kept"/> is the inverse snapshot folder
    /// a later attempt can still read.
    /// </summary>
    public sealed class HalfAppliedException(string message, string kept, Exception inner)
        : IOException(message, inner)
    {
        public string Kept { get; } = kept;
    }

    /// <summary>Resolves <paramref name="rel"/> under <paramref name="root"/>; throws when it would leave it.</summary>
    private static string Inside(string root, string rel)
    {
        string full = Path.GetFullPath(Path.Combine(root, rel));
        // The trailing separator keeps a sibling such as "C:\Set2" from passing as inside
        // "C:\Set". A rel resolving to the root itself ("C:\Set") fails as well.
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A rooted rel is rejected because Path.Combine would drop the root for it.
        if (Path.IsPathRooted(rel) || !full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Undo journal path outside the SET: " + rel);
        return full;
    }

    /// <param name="Restore">SET-relative files saved under <c>files/</c> before the edit.</param>
    /// <param name="Delete">SET-relative files the edit created (absent before it).</param>
    public sealed record Journal(string[] Restore, string[] Delete);
}
