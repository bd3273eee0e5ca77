using TORLEVEX.Core.Editing;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Engine;

/// <summary>
/// Undo and redo of an in-place change: each plays back an <see cref="EditJournal"/> and writes
/// the journal of the way back into a fresh folder first.
/// </summary>
public static class UndoService
{
    /// <summary>Put <paramref name="root"/> back as <paramref name="journalFolder"/> recorded it;
    /// the journal that redoes the change goes to <paramref name="inverseFolder"/>.</summary>
    public static void Undo(string root, string journalFolder, string inverseFolder)
        => EditJournal.Apply(root, journalFolder, inverseFolder);

    /// <summary>Make an undone change again. A redo writes the SET, so it needs the licence.</summary>
    public static void Redo(string root, string journalFolder, string inverseFolder)
    {
        LicenceGate.EnsureLicensed();
        EditJournal.Apply(root, journalFolder, inverseFolder);
    }
}
