/*
 * Checks that the copy and edit jobs refuse what they must. Every public write entry point refuses
 * without a licence and leaves files alone. A copy into an occupied slot needs overwrite. A name
 * that is taken, or a parent folder inside a SET, is refused. Copies between SETs whose bank
 * formats or kinds differ are refused. Each test builds its SETs in a temporary folder through
 * CopySets, opens them, then calls a plan, stage or service method and inspects what comes back.
 */
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Engine;
using TORLEVEX.Engine.Licensing;
using Xunit;

namespace TORLEVEX.Tests.Copy;

/// <summary>The rules the copy jobs rest on: the licence, full banks, name clashes, SETs that do not go together.</summary>
public class CopyRuleTests
{
    /// <summary>
    /// The same relative bank path serves as source and destination inside each SET.
    /// </summary>
    static readonly string Pad = Path.Combine("PAD", "USER01.PAD");

    [Fact]
    public void EveryPublicWriteRefusesWithoutALicence()
    {
        using var s = new CopySets();
        s.Bank(Path.Combine("A.SET", Pad), KorfIndexFormat.Tlv, 0x20, ("Hit", 9, 0, null));
        s.Bank(Path.Combine("B.SET", Pad), KorfIndexFormat.Tlv, 0x20, ("Old", 9, 0, null));
        var a = CopySets.Open(Path.Combine(s.Root, "A.SET"));
        var b = CopySets.Open(Path.Combine(s.Root, "B.SET"));
        // The plan targets free slot 1 of B and must be valid, so any refusal below comes from the
        // licence and not from the plan.
        var plan = CopyService.Plan(new CopyRequest(a, SetCategory.Pad, Pad, [0], b, Pad, 1));
        Assert.True(plan.CanApply);
        var session = EntryTransfer.Stage(EntryTransfer.Plan(a.Root, Pad, [0], b.Root, Pad, 1, false));
        string folder = s.Dir("out"), undo = s.Dir("undo");
        // An empty journal gives Redo something to read, so its refusal too can only come from the
        // licence.
        File.WriteAllText(Path.Combine(undo, EditJournal.JournalFile), """{"Restore":[],"Delete":[]}""");
        // Kept to prove afterwards that B's bank is unchanged byte for byte.
        byte[] before = File.ReadAllBytes(Path.Combine(b.Root, Pad));

        Action[] writes =
        [
            () => CopyService.Apply(plan, folder),
            () => CopyService.ApplyInPlace(plan, undo, _ => true),
            () => session.Commit(new OutputOptions(OutputMode.NewFolder, folder)),
            () => WriteGuard.Run(o => session.CommitLicensed(o), folder, null, [b.Root]),
            () => SetSaveService.Save(b, folder, "Saved", false, []),
            () => UndoService.Redo(b.Root, undo, s.Dir("inverse")),
            () => NewSetService.CreatePa5x(folder, "New"),
            () => NewSetService.AddBank(b, SetCategory.Style, _ => true),
            () => NewSetService.RestoreBank(b.Root, Path.Combine("STYLE", "BANK01")),
        ];

        // The test process must run unlicensed, or the throws below would not happen.
        Assert.False(LicenceGate.IsLicensed);
        Assert.All(writes, w => Assert.Throws<LicenceRequiredException>(w));
        // An empty output folder shows that no write began before the licence check.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        Assert.Equal(before, File.ReadAllBytes(Path.Combine(b.Root, Pad)));
        // Neither AddBank nor RestoreBank created the style folder.
        Assert.False(Directory.Exists(Path.Combine(b.Root, "STYLE")));
    }

    [Fact]
    public void AFullBankTakesNothingMore()
    {
        using var s = new CopySets();
        s.Bank(Path.Combine("A.SET", Pad), KorfIndexFormat.Tlv, 0x20, ("Hit", 9, 0, null));
        // B holds eight items, P0 to P7, in slots 0 to 7.
        s.Bank(Path.Combine("B.SET", Pad), KorfIndexFormat.Tlv, 0x20,
            Enumerable.Range(0, 8).Select(i => ($"P{i}", (byte)9, (byte)i, (byte[]?)null)).ToArray());
        var a = CopySets.Open(Path.Combine(s.Root, "A.SET"));
        var b = CopySets.Open(Path.Combine(s.Root, "B.SET"));

        var plan = CopyService.Plan(new CopyRequest(a, SetCategory.Pad, Pad, [0], b, Pad, 0));

        // Without overwrite, the copy to occupied slot 0 is refused with at least one error.
        Assert.False(plan.CanApply);
        Assert.NotEmpty(plan.Errors);
        // With overwrite the first slot is taken over, and the plan says whose place it takes.
        var over = CopyService.Plan(new CopyRequest(a, SetCategory.Pad, Pad, [0], b, Pad, 0, Overwrite: true));
        // The overwrite plan has exactly one line, and it names P0 as the item replaced.
        Assert.Equal("P0", Assert.Single(over.Lines).Overwrites);
    }

    [Fact]
    public void ANameThatIsTakenIsRefused()
    {
        using var s = new CopySets();
        string sets = s.Dir("Sets");
        // An existing Live.SOLMEREX folder makes the name Live taken.
        s.Dir(Path.Combine("Sets", "Live.SOLMEREX"));

        Assert.Contains("already", NewSetService.FolderProblem(sets, "Live"));
        // A leading space does not get round the clash, and the licensed create throws instead of
        // returning a problem text.
        Assert.Throws<InvalidOperationException>(() => NewSetService.CreatePa5xLicensed(sets, " Live"));
        // CON is a reserved device name on Windows.
        Assert.NotNull(NewSetService.NameProblem("CON"));
        // A folder inside an existing SET is refused as a parent even for a free name.
        Assert.NotNull(NewSetService.FolderProblem(Path.Combine(sets, "Live.SOLMEREX"), "Other"));
    }

    [Fact]
    public void CopiesBetweenSetsThatDoNotGoTogetherAreRefused()
    {
        using var s = new CopySets();
        s.Bank(Path.Combine("A.SET", Pad), KorfIndexFormat.Tlv, 0x20, ("Hit", 9, 0, null));
        // A's pad bank is Tlv and B's is Fixed24, so the two banks differ only in index format.
        s.Bank(Path.Combine("B.SET", Pad), KorfIndexFormat.Fixed24, 0x20, ("Old", 9, 0, null));
        var a = CopySets.Open(Path.Combine(s.Root, "A.SET"));
        var b = CopySets.Open(Path.Combine(s.Root, "B.SET"));
        var pa5x = CopySets.Open(s.Solmerex("C.SOLMEREX", ("Brass", 0)));

        var formats = CopyService.Plan(new CopyRequest(a, SetCategory.Pad, Pad, [0], b, Pad, 1));
        // This compares a KORF SET with a Pa5X SOLMEREX for pads, with no plan involved.
        var kinds = CopyService.Compatibility(a, pa5x, SetCategory.Pad);

        Assert.False(formats.CanApply);
        Assert.Contains("different formats", formats.Errors[0]);
        Assert.Contains("Pa5X SOLMEREX", kinds.Refusal);
    }
}
