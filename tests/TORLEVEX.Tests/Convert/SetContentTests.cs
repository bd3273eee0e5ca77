using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Engine;
using Xunit;

namespace TORLEVEX.Tests.Converter;

/// <summary>The read-only pages of an open SET: memory, report and the health of its items.</summary>
public class SetContentTests
{
    [Fact]
    public void MemoryCountsTheSamplesTheUnusedAndTheCompressedOnes()
    {
        using var s = new ConvertSets();
        string root = s.Pa4x("Show.SET", (121, 64, 5), ("Piano", 5));
        s.Samples("Show.SET");
        long pcm = new FileInfo(s.Path("Show.SET/PCM/RAM01.PCM")).Length;

        var view = MemoryService.Read(ConvertSets.Open(root));

        var a = view.Analysis;
        Assert.Null(a.Refused);
        Assert.Equal((3, pcm, 1, 200L), (a.Samples, a.PcmBytes, a.CompressedSamples, a.CompressedBytes));
        Assert.Equal(["Sample2"], a.Unused.Select(u => u.Name));
        Assert.Equal(400, a.UnusedBytes);
        Assert.NotEmpty(view.AllModels);
        Assert.All(view.AllModels, f => Assert.Equal((pcm, 400L), (f.PcmBytes, f.UnusedBytes)));
    }

    [Fact]
    public void WithoutASampleTableTheAnalysisIsRefusedButThePcmIsMeasured()
    {
        using var s = new ConvertSets();
        string root = s.Pa4x("Show.SET", (121, 64, 5), ("Piano", 5));
        s.File("Show.SET/PCM/RAM01.PCM", new byte[5000]);
        s.File("Show.SET/MULTISMP/RAM.KMP", [1, 2, 3]);

        var plan = SampleCompress.Analyze(root);
        System.IO.File.Delete(s.Path("Show.SET/MULTISMP/RAM.KMP"));
        var none = SampleCompress.Analyze(root);

        Assert.NotNull(plan.Refused);
        Assert.NotNull(none.Refused);
        Assert.Equal((5000L, 5000L, 0, false), (plan.PcmBytes, none.PcmBytes, none.Samples, none.UnusedIsUpperBound));
        // The report shows no unused figure for a refused analysis.
        Assert.Contains("Unused samples:                -", ReportService.Text(ConvertSets.Open(root)));
    }

    [Fact]
    public void ReportListsTheItemsAndTheSampleFigures()
    {
        using var s = new ConvertSets();
        string root = s.Pa4x("Show.SET", (121, 64, 5), ("Piano", 5), ("Organ", 6));
        s.Samples("Show.SET");
        var set = ConvertSets.Open(root);

        string text = ReportService.Text(set);
        string saved = ReportService.Save(set, s.Path("Show report.txt"));

        Assert.Contains("Show.SET", text);
        Assert.Contains("Styles", text);
        Assert.Contains("Pop", text);
        Assert.Contains("Stage", text);
        Assert.Contains("Organ", text);
        Assert.Contains("Unused samples:                1 (0.0 MB)", text);
        Assert.Equal(text, System.IO.File.ReadAllText(saved));
        Assert.Throws<InvalidOperationException>(() => ReportService.Save(set, Path.Combine(root, "report.txt")));
    }

    [Fact]
    public void StyleThatPlaysAnEmptyUserSlotIsMissingASound()
    {
        using var s = new ConvertSets();
        var set = ConvertSets.Open(s.Pa4x("Show.SET", (121, 64, 9), ("Piano", 5)));
        var ok = ConvertSets.Open(s.Pa4x("Good.SET", (121, 64, 5), ("Piano", 5)));

        var style = Assert.Single(set.Items(SetCategory.Style, withHealth: true));
        Assert.Equal(("Pop", HealthStatus.Missing), (style.Name, style.Health));
        // The same style over a filled slot is not missing anything (its sound's format is not one the check reads).
        Assert.Equal(HealthStatus.Unknown, ok.Items(SetCategory.Style, withHealth: true).Single().Health);
        Assert.Null(set.Items(SetCategory.Style).Single().Health);
        // The usage panel names the missing sound; the sound side lists the style that plays it.
        var use = Assert.Single(UsageService.For(set, style).Sounds);
        Assert.Equal(("USER01", 10, true), (use.Bank, use.Slot, use.Missing));
        Assert.Equal(["Pop"], UsageService.UsedBy(ok, ok.Items(SetCategory.Sound).Single())!);
    }
}
