/*
 * Opens SET folders as the program does and checks what it sees. For a KORF SET: banks, entries,
 * capacities, items, summary, model and recognition. For a Pa5X SOLMEREX: folder banks whose slots
 * come from number prefixes. The tests also cover how the style index format picks the generation,
 * and the refusal of a folder that is not a SET. Each test writes files through SetBuilder, opens
 * the root with SetBuilder.Open, then asserts on the resulting OpenedSet and on the recognizer and
 * inspect services.
 */
using System.Text;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Explorer;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Engine;
using Xunit;
using static TORLEVEX.Tests.Foundation.SetBuilder;

namespace TORLEVEX.Tests.Foundation;

/// <summary>Opening a SET as the program does after the demo check: SetCatalog.Load into OpenedSet's constructor.</summary>
public class OpenSetTests
{
    private const KorfIndexFormat Tlv = KorfIndexFormat.Tlv;

    /// <summary>
    /// Sums the length of every file under the root, which is the size the summary is expected to
    /// report.
    /// </summary>
    private static long SizeOf(string root) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    [Fact]
    public void Pa4xSetOpensWithItsBanksCountsAndModel()
    {
        using var b = new SetBuilder();
        b.File("Show.SET/STYLE/USER01.STY", Bank(Tlv, 0x10, ("Pop Ballad", 2, 0), ("Pop Ballad", 7, 0), ("Funk", 2, 5), ("Funk", 7, 5)));
        b.File("Show.SET/STYLE/USER02.STY", Bank(Tlv, 0x11, ("Swing", 2, 0), ("Swing", 7, 0)));
        b.File("Show.SET/KEYBOARDSET/USER01.PRF", Bank(Tlv, 1, ("My Stage", 1, 0)));
        b.File("Show.SET/PAD/USER01.PAD", Bank(Tlv, 0x20, ("Hit", 9, 3)));
        b.File("Show.SET/SOUND/USER01.PCG", Bank(Tlv, 9, ("Piano", 4, 0), ("Strings", 4, 1)));
        b.File("Show.SET/PCM/RAM01.PCM", new byte[100]);
        // The only place the model name appears, so recognition must rest on data inside the SET.
        b.File("Show.SET/GLOBAL/SETUP.GBL", Encoding.ASCII.GetBytes("model PA4X global setup"));
        string root = Path.Combine(b.Root, "Show.SET");

        var set = Open(root);

        Assert.Equal("Show.SET", set.Name);
        var styles = set.Banks(SetCategory.Style);
        Assert.Equal(["USER01.STY", "USER02.STY"], styles.Select(s => s.FileName));
        // Each slot with items gives one entry, listed by slot.
        Assert.Equal([(0, "Pop Ballad"), (5, "Funk")], styles[0].Entries.Values.Select(e => (e.Slot, e.Name)));
        Assert.All(styles[0].Entries.Values, e => Assert.Equal(2, e.Kind));
        // The test fixes the capacity of a user style bank at 48 slots.
        Assert.Equal(48, set.Capacity(styles[0]));
        Assert.Equal(["Piano", "Strings"], set.Items(SetCategory.Sound).Select(i => i.Name));
        Assert.Equal(3, set.Items(SetCategory.Pad).Single().Slot);

        // Three styles are counted over both style banks, two in USER01 and one in USER02. The SET
        // is not a SOLMEREX and has no problem.
        Assert.Equal(new SetSummary(set.Root, 3, 1, 1, 2, 1, SizeOf(root), false, null), set.Summary);
        Assert.Equal("PA4X", set.Model.Profile?.FamilyCode);
        var recognition = SetRecognizer.Recognize(set);
        Assert.Equal(("PA4X", RecognitionBasis.InSetData), (recognition.Profile?.FamilyCode, recognition.Basis));
        Assert.True(ConvertService.Inspect(root).IsPa4xSet);
    }

    [Fact]
    public void Pa5xSolmerexOpensWithItsFolderBanks()
    {
        using var b = new SetBuilder();
        b.File("Live.SOLMEREX/STYLE/BANK01/01 Pop Ballad.STG", new byte[10]);
        // A clip file's slot is its number prefix less one, so 03 gives slot 2.
        b.File("Live.SOLMEREX/STYLE/BANK01/03 Funk.STG", []);
        b.File("Live.SOLMEREX/STYLE/BANK02/01 Swing.STG", []);
        b.File("Live.SOLMEREX/KEYBOARDSET/BANK01/01 Piano Stage.KSC", []);
        b.File("Live.SOLMEREX/PAD/BANK01/02 Hit.PDC", []);
        b.File("Live.SOLMEREX/SOUND/USER01.PCG", Bank(Tlv, 9, ("Piano", 4, 0)));
        b.File("Live.SOLMEREX/PCM/RAM01.PCM", new byte[64]);
        string root = Path.Combine(b.Root, "Live.SOLMEREX");

        var set = Open(root);

        var styles = set.Banks(SetCategory.Style);
        Assert.Equal(["BANK01", "BANK02"], styles.Select(s => s.FileName));
        Assert.True(styles[0].IsFolderBank);
        Assert.Equal([(0, "Pop Ballad"), (2, "Funk")], styles[0].Entries.Values.Select(e => (e.Slot, e.Name)));
        // A Pa5X style folder bank has a capacity of 40.
        Assert.Equal(40, set.Capacity(styles[0]));
        // Pad file 02 Hit sits at slot 1.
        Assert.Equal(("Hit", 1), set.Items(SetCategory.Pad).Select(i => (i.Name, i.Slot)).Single());

        Assert.Equal(new SetSummary(set.Root, 3, 1, 1, 1, 1, SizeOf(root), true, null), set.Summary);
        var recognition = SetRecognizer.Recognize(set);
        Assert.Equal(("PA5X", RecognitionBasis.FromStructure), (recognition.Profile?.FamilyCode, recognition.Basis));
        Assert.True(ConvertService.Inspect(root).IsPa5xSolmerex);
    }

    [Theory]
    [InlineData(KorfIndexFormat.Fixed24, "PA800")]
    [InlineData(KorfIndexFormat.Tlv, "PA4X")]
    public void StyleIndexFormatDecidesTheGenerationWhenNothingNamesTheModel(KorfIndexFormat format, string family)
    {
        using var b = new SetBuilder();
        // Only a style bank is written, so no file names the model.
        b.File("Show.SET/STYLE/USER01.STY", Bank(format, 0x10, ("Pop", 2, 0), ("Pop", 7, 0)));

        var set = Open(Path.Combine(b.Root, "Show.SET"));

        var recognition = SetRecognizer.Recognize(set);
        Assert.Equal((family, RecognitionBasis.FromStructure), (recognition.Profile?.FamilyCode, recognition.Basis));
    }

    [Fact]
    public void FolderThatIsNotASetIsRefused()
    {
        using var b = new SetBuilder();
        b.File("Documents/Letters/a.txt", [1, 2, 3]);
        string dir = Path.Combine(b.Root, "Documents");

        // Load throws for a folder with no SET structure.
        var ex = Assert.Throws<DirectoryNotFoundException>(() => SetCatalog.Load(dir));
        Assert.Equal($"Not a SET folder: {dir}", ex.Message);
        // Read does not throw but reports the same message as its problem.
        Assert.Equal(ex.Message, SetSummary.Read(dir).Problem);
    }
}
