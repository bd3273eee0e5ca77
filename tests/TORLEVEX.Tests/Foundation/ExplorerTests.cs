/*
 * Checks how SET folders in a tree are found, filtered, counted and summarised. SetFinder walks a
 * built tree and reports each SET folder it finds. The found paths then feed SetExplorerFilter and
 * SetSummary.Read. The language test switches the process-wide language and puts it back
 * afterwards.
 */
using TORLEVEX.Core.Explorer;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;
using Xunit;
using static TORLEVEX.Tests.Foundation.SetBuilder;

namespace TORLEVEX.Tests.Foundation;

public class ExplorerTests
{
    [Fact]
    public void FinderFilterAndSummaryListTheSetsOfATree()
    {
        using var b = new SetBuilder();
        b.File("A.SET/STYLE/USER01.STY", Bank(KorfIndexFormat.Tlv, 0x10, ("Pop", 2, 0), ("Pop", 7, 0), ("Rock", 2, 1), ("Rock", 7, 1)));
        // A SET nested inside another SET.
        b.File("A.SET/STYLE/Inner.SET/STYLE/x.STY", []);
        b.File("Drive/Backups/B.SOLMEREX/STYLE/BANK01/01 Swing.STG", []);
        b.File("x/y/z/Deep.SET/PAD/USER01.PAD", Bank(KorfIndexFormat.Tlv, 0x20, ("Hit", 9, 0)));
        // Four folders deep, unlike Deep.SET at three.
        b.File("a/b/c/d/TooDeep.SET/STYLE/USER01.STY", []);
        // Plain has no SET suffix but holds category folders, and its style bank is unreadable.
        b.File("Plain/STYLE/BAD.STY", [1, 2, 3]);
        b.File("Plain/SOUND/USER01.PCG", Bank(KorfIndexFormat.Tlv, 9, ("Piano", 4, 0)));
        b.File(".hidden/H.SET/STYLE/x.STY", []);
        b.File("Windows/W.SET/STYLE/x.STY", []);

        var found = new List<string>();
        SetFinder.Find(b.Root, found.Add, CancellationToken.None);

        var items = found.Select(p => ExplorerItem.FromFileSystemInfo(new DirectoryInfo(p))).ToList();
        // Count below shows that only these three and B.SOLMEREX were found. The nested SET, the
        // four-deep one, the dot-named folder and the Windows folder are all skipped.
        Assert.Equal(["A.SET", "Deep.SET", "Plain"], SetExplorerFilter.Apply(items, null, includeSet: true, includeSolmerex: false).Select(i => i.Name));
        // The filter text is trimmed and matched without regard to case.
        Assert.Equal(["B.SOLMEREX"], SetExplorerFilter.Apply(items, " b.", includeSet: true, includeSolmerex: true).Select(i => i.Name));
        Assert.Equal((3, 1), SetExplorerFilter.Count(items));

        var summaries = found.ToDictionary(p => Path.GetFileName(p), p => SetSummary.Read(p));
        // A.SET's four items make two styles, Pop and Rock.
        Assert.Equal((2, false), (summaries["A.SET"].Styles, summaries["A.SET"].IsSolmerex));
        Assert.Equal((1, true), (summaries["B.SOLMEREX"].Styles, summaries["B.SOLMEREX"].IsSolmerex));
        Assert.Equal(1, summaries["Deep.SET"].Pads);
        // A bank that does not read leaves its category without a count; the others still count.
        Assert.Equal((null, 1, null), (summaries["Plain"].Styles, summaries["Plain"].Sounds, summaries["Plain"].Problem));
    }
}

/// <summary>Loc.Lang is process-wide, so the language test runs alone.</summary>
[CollectionDefinition(nameof(LanguageTests), DisableParallelization = true)]
public class LanguageCollection;

/// <summary>
/// Shares the collection defined above, so it never runs alongside other language tests.
/// </summary>
[Collection(nameof(LanguageTests))]
public class LanguageTests
{
    [Fact]
    public void PersistedLanguageSwitchesTheTexts()
    {
        try
        {
            // A language's own name normalises to a code for which German texts exist.
            Loc.Lang = Loc.Normalize("Deutsch");
            Assert.Equal("'{0}' wird überschrieben", Loc.X("'{0}' will be overwritten"));
            // A region suffix is dropped.
            Loc.Lang = Loc.Normalize("bg-BG");
            Assert.Equal("bg", Loc.Lang);
            // An unknown language falls back to English, the key text itself.
            Loc.Lang = Loc.Normalize("xx");
            Assert.Equal("'{0}' will be overwritten", Loc.X("'{0}' will be overwritten"));
        }
        finally
        {
            // Resets the language so that later tests see English texts.
            Loc.Lang = "en";
        }
    }
}
