/*
 * Checks the edit jobs inside one SET. Move, rename, delete with sounds, undo and redo, new SET
 * and new bank, and saving a working copy are covered. Most tests first ask EditService for a
 * preview and assert it can apply. They then build the same change with the lower-level plan and
 * stage types and commit it to a fresh output folder, or in place with a journal. The output banks
 * are then read back through CopySets.Items and checked slot by slot. The Pa5X cases work on
 * folder banks of clip files rather than KORF banks.
 */
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Engine;
using TORLEVEX.Engine.Licensing;
using Xunit;

namespace TORLEVEX.Tests.Copy;

/// <summary>Changes inside one SET: move, rename, delete, undo and redo, new SET and new bank, save.</summary>
public class EditJobTests
{
    static readonly string Sty = Path.Combine("STYLE", "USER01.STY"), Pcg = Path.Combine("SOUND", "USER01.PCG");

    /// <summary>
    /// Builds a Fixed24 style bank with Pop in slot 0 and Rock in slot 1, each with two items, and
    /// opens it. The caller owns the returned CopySets and must dispose it.
    /// </summary>
    static CopySets TwoStyles(out OpenedSet set)
    {
        var s = new CopySets();
        s.Bank(Path.Combine("A.SET", Sty), KorfIndexFormat.Fixed24, 0x10,
            ("Pop", 2, 0, null), ("Rock", 2, 1, null), ("Pop", 7, 0, null), ("Rock", 7, 1, null));
        set = CopySets.Open(Path.Combine(s.Root, "A.SET"));
        return s;
    }

    [Fact]
    public void MoveTakesAStyleToAnotherSlot()
    {
        using var s = TwoStyles(out var set);
        // Moves item index 0 of the bank to zero-based slot 5 of the same bank; the preview line
        // shows it as slot 6.
        var shown = EditService.Move(set, SetCategory.Style, Sty, [0], Sty, 5);
        Assert.True(shown.CanApply, string.Join("; ", shown.Plan.Errors));
        Assert.Contains("slot 6", Assert.Single(shown.Lines));

        // The same move is planned again at the batch level, since the preview does not write.
        var plan = EntryBatch.Plan(set.Root, SetCategory.Style, [new EntryAddress(Sty, 0)], EntryBatchMode.Move, Sty, 5);
        var result = EntryBatch.Stage(plan).CommitLicensed(s.NewFolder());

        Assert.True(result.Success, string.Join("; ", result.Issues));
        var items = CopySets.Items(Path.Combine(result.OutputRoot, Sty));
        // Slot 0 is emptied, both Pop items land in slot 5, and Rock's two items in slot 1 stay.
        Assert.Empty(items[0]);
        Assert.Equal([("Pop", KorfKind.Style), ("Pop", KorfKind.StyleHeader)], items[5].OrderBy(i => i.Kind));
        Assert.Equal(2, items[1].Count());
    }

    [Fact]
    public void RenameNamesEveryItemOfTheSlot()
    {
        using var s = TwoStyles(out var set);
        // Slot 1 holds Rock.
        var item = set.Items(SetCategory.Style, Sty).Single(i => i.Slot == 1);
        // The preview accepts a name with surrounding spaces.
        Assert.True(EditService.Rename(set, item, " Disco ").CanApply);

        // StageRename returns null on success and a problem text otherwise, handing back the
        // session through its out argument.
        Assert.Null(EntryEdit.StageRename(set.Root, Sty, 1, "Disco", out var session));
        var result = session!.CommitLicensed(s.NewFolder());

        Assert.True(result.Success, string.Join("; ", result.Issues));
        Assert.All(CopySets.Items(Path.Combine(result.OutputRoot, Sty))[1], i => Assert.Equal("Disco", i.Name));
        // Slot 9 holds nothing, so the rename comes back with a problem.
        Assert.NotNull(EntryEdit.StageRename(set.Root, Sty, 9, "Disco", out _));

        // A Pa5X pad file carries no number: it is found at the slot the catalog gives it and stays unnumbered.
        string pa5x = s.Solmerex("B.SOLMEREX"), pads = Path.Combine("PAD", "BANK01"), pads2 = Path.Combine("PAD", "BANK02");
        s.Clip(Path.Combine("B.SOLMEREX", pads, "Conga.pdc"), 121, 64, 0);
        // An empty second bank is made as the target of the move below.
        s.Dir(Path.Combine("B.SOLMEREX", pads2));
        Assert.Null(EntryEdit.StageRename(pa5x, pads, 0, "Bongo", out var padRename));
        // The renamed pad file is Bongo.pdc with no number prefix, and it is the only file left in
        // the bank.
        Assert.Equal(["Bongo.pdc"], Directory.GetFiles(Path.Combine(padRename!.CommitLicensed(s.NewFolder()).OutputRoot, pads)).Select(Path.GetFileName));
        var padMove = new SetEditSession(pa5x);
        Assert.Null(EntryEdit.MoveSolmerexToBank(padMove, pa5x, pads, 0, pads2, 3));
        string moved = padMove.CommitLicensed(s.NewFolder()).OutputRoot;
        // The moved file keeps its name in BANK02, and nothing else remains under PAD.
        Assert.Equal([Path.Combine(pads2, "Conga.pdc")], Directory.GetFiles(Path.Combine(moved, "PAD"), "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(moved, f)));
    }

    [Fact]
    public void DeleteWithSoundsKeepsTheSoundsOthersStillPlay()
    {
        using var s = new CopySets();
        // Pop plays USER01 #6 and #7; Rock plays #7 too.
        s.Bank(Path.Combine("A.SET", Sty), KorfIndexFormat.Tlv, 0x10,
            ("Pop", 2, 0, null), ("Pop", 7, 0, CopySets.Settings((0, 0x79, 64, 5), (1, 0x79, 64, 6))),
            ("Rock", 2, 1, null), ("Rock", 7, 1, CopySets.Settings((2, 0x79, 64, 6))));
        // The sound bank holds Only in slot 5 and Both in slot 6. Only is played by Pop alone;
        // Rock still plays Both.
        s.Bank(Path.Combine("A.SET", Pcg), KorfIndexFormat.Tlv, 9, ("Only", 4, 5, null), ("Both", 4, 6, null));
        var set = CopySets.Open(Path.Combine(s.Root, "A.SET"));

        var shown = EditService.Delete(set, SetCategory.Style, Sty, [0], withSounds: true);
        Assert.True(shown.CanApply, string.Join("; ", shown.Plan.Errors));
        Assert.Contains(shown.Lines, l => l.Contains("Only"));
        // Both stays because Rock plays it, and the preview warns of that one kept sound.
        Assert.Contains(shown.Plan.Warnings, w => w.StartsWith("1 sound(s) stay"));

        var plan = StyleDelete.Plan(SetCategory.Style, set.Root, Sty, [0], withSounds: true);
        Assert.Equal("Pop", plan.Entries.Single());
        // The plan splits Pop's sounds into Only, which is deleted, and Both, which is shared and
        // kept.
        Assert.Equal(("Only", "Both"), (plan.Sounds.Single().Name, plan.Shared.Single().Name));
        var result = StyleDelete.Stage(plan).CommitLicensed(s.NewFolder());

        Assert.True(result.Success, string.Join("; ", result.Issues));
        // Only Rock's slot 1 remains in the style bank, and only Both's slot 6 remains in the
        // sound bank.
        Assert.Equal([1], CopySets.Items(Path.Combine(result.OutputRoot, Sty)).Select(g => g.Key));
        Assert.Equal([6], CopySets.Items(Path.Combine(result.OutputRoot, Pcg)).Select(g => g.Key));

        // A Pa5X SET with no sample library: the check after writing has no samples to compare.
        string pa5x = s.Solmerex("B.SOLMEREX", ("Solo", 0)), styles = Path.Combine("STYLE", "BANK01");
        File.Delete(Path.Combine(pa5x, "MULTISMP", "RAM.KMP"));
        // The clip plays the sound Solo at slot 0, so deleting the style takes Solo with it.
        s.Clip(Path.Combine("B.SOLMEREX", styles, "01 Pop.stg"), 121, 64, 0);
        var p5 = StyleDelete.Plan(SetCategory.Style, pa5x, styles, [0], withSounds: true);
        Assert.Equal("Solo", p5.Sounds.Single().Name);
        var written = StyleDelete.Stage(p5).CommitLicensed(s.NewFolder());
        Assert.True(written.Success, string.Join("; ", written.Issues));
        Assert.Empty(StyleDelete.VerifySolmerex(p5, written.OutputRoot));

        // A Pa5X sound that alone plays a multisample: its zone and sample row go with it.
        string c5 = s.Solmerex("C.SOLMEREX");
        // The sound's data is the eight-byte id twice. The multisample block carries a count of 1
        // and the same id, so Solo alone plays that multisample.
        byte[] id = [0, 0, 0, 0, 0, 0, 0, 7], sample = new byte[Pa5xKmp.SampleSize], zone = new byte[Pa5xKmp.ZoneSize], multi = new byte[Pa5xKmp.MultiSize];
        (multi[Pa5xKmp.MultiCountAt], multi[Pa5xKmp.MultiIdAt + 7]) = (1, 7);
        s.Bank(Path.Combine("C.SOLMEREX", Pcg), KorfIndexFormat.Tlv, 9, ("Solo", KorfKind.Sound, 0, [.. id, .. id]));
        s.Bank(Path.Combine("C.SOLMEREX", "MULTISMP", "RAM.KMP"), KorfIndexFormat.Tlv, 0,
            ("RAM", 0, 0, [1, 3, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 1, .. sample, .. zone, .. multi]));
        s.Clip(Path.Combine("C.SOLMEREX", styles, "01 Pop.stg"), 121, 64, 0);
        var p6 = StyleDelete.Plan(SetCategory.Style, c5, styles, [0], withSounds: true);
        // The plan counts one multisample and one sample to remove along with Solo.
        Assert.Equal((1, 1), (p6.Multisamples, p6.Samples));
        var emptied = StyleDelete.Stage(p6).CommitLicensed(s.NewFolder());
        Assert.True(emptied.Success, string.Join("; ", emptied.Issues));
        Assert.Empty(Pa5xKmp.Load(Path.Combine(emptied.OutputRoot, "MULTISMP", "RAM.KMP")).Samples);
    }

    [Fact]
    public void NewPa5xSetAndNewBank()
    {
        using var s = new CopySets();
        // Making the SET opens it, and opening stops once this PC's demo is over.
        if (LicenceGate.DemoExpired)
        {
            Assert.Throws<LicenceRequiredException>(() => NewSetService.CreatePa5xLicensed(s.Dir("Sets"), "My Set"));
            return;
        }
        string root = NewSetService.CreatePa5xLicensed(s.Dir("Sets"), "My Set");

        // The SET name gets the .SOLMEREX suffix inside the folder given.
        Assert.Equal(Path.Combine(s.Root, "Sets", "My Set.SOLMEREX"), root);
        // The new SET holds exactly the standard Pa5X top-level folders.
        Assert.Equal(NewSetService.Pa5xFolders.Order(), Directory.GetDirectories(root).Select(Path.GetFileName).Order()!);
        var set = CopySets.Open(root);
        Assert.Null(NewSetService.AddBankRefusal(set, SetCategory.Style, _ => true));
        Assert.Equal(Path.Combine("STYLE", "BANK01"), NewSetService.AddBankLicensed(set, SetCategory.Style, _ => true));
        // Opened again, the SET already has BANK01, so the next bank is BANK02.
        Assert.Equal(Path.Combine("STYLE", "BANK02"), NewSetService.AddBankLicensed(CopySets.Open(root), SetCategory.Style, _ => true));
        // A SET the program did not make itself gets no new bank.
        Assert.NotNull(NewSetService.AddBankRefusal(CopySets.Open(root), SetCategory.Style, _ => false));
    }

    [Fact]
    public void UndoThenRedoOfAnInPlaceChange()
    {
        using var s = TwoStyles(out var set);
        // The bank is changed in place, so this path is both the input and the output.
        string bank = Path.Combine(set.Root, Sty);
        byte[] before = File.ReadAllBytes(bank);
        Assert.Null(EntryEdit.StageRename(set.Root, Sty, 0, "Disco", out var session));
        string journal = s.Dir("undo1");
        // An in-place commit writes the journal into undo1, which Undo reads next.
        var result = session!.CommitLicensed(new OutputOptions(OutputMode.InPlace, null, null, true, journal));
        Assert.True(result.Success, string.Join("; ", result.Issues));
        byte[] after = File.ReadAllBytes(bank);
        Assert.Equal("Disco", CopySets.Items(bank)[0].First().Name);

        // Undo replays undo1 and writes its own inverse into undo2.
        UndoService.Undo(set.Root, journal, s.Dir("undo2"));
        Assert.Equal(before, File.ReadAllBytes(bank));
        // The body of Redo behind its licence check.
        EditJournal.Apply(set.Root, Path.Combine(s.Root, "undo2"), s.Dir("undo3"));
        Assert.Equal(after, File.ReadAllBytes(bank));
    }

    [Fact]
    public void SaveCopiesTheWorkingCopyUnderItsFinalName()
    {
        using var s = new CopySets();
        // A working copy whose name has a suffix after the base name Show.
        string work = Path.Combine(s.Dir("Work"), "Show_KS_20260101_120000.SET");
        s.Bank(Path.Combine(work, Sty), KorfIndexFormat.Tlv, 0x10, ("Pop", 2, 0, null), ("Pop", 7, 0, null));
        Directory.CreateDirectory(Path.Combine(work, "PAD", "BANK01"));
        string dest = s.Dir("Saved");
        // The paths in use: the working copy and the folder that holds it.
        string[] open = [work, Path.Combine(s.Root, "Work")];

        Assert.Equal("Show", SetSaveService.SuggestedName(work));
        // The name is trimmed and given the .SET suffix.
        Assert.Equal("Live.SET", SetSaveService.FinalName(work, " Live ", out _));
        Assert.Null(SetSaveService.FinalName(work, "a/b", out var problem));
        Assert.NotNull(problem);
        // Never into a SET, nor into the work folder.
        Assert.Contains("inside the SET", SetSaveService.Refusal(work, Path.Combine(work, "STYLE"), "Live", open));
        Assert.NotNull(SetSaveService.Refusal(work, Path.Combine(s.Root, "Work"), "Live", open));

        var saved = SetSaveService.SaveChecked(work, dest, "Live", open, null);

        // No report is written, and one file is counted: the style bank, since the pad folder is
        // empty.
        Assert.Equal((Path.Combine(dest, "Live.SET"), (string?)null, 1), (saved.SavedRoot, saved.ReportPath, saved.Files));
        Assert.Equal(File.ReadAllBytes(Path.Combine(work, Sty)), File.ReadAllBytes(Path.Combine(saved.SavedRoot, Sty)));
        // The empty bank folder is copied as well.
        Assert.True(Directory.Exists(Path.Combine(saved.SavedRoot, "PAD", "BANK01")));
        // The same name a second time is refused: the saved SET is there already.
        Assert.Contains("already", SetSaveService.Refusal(work, dest, "Live", open));
    }
}
