/*
 * Tests inspection and conversion between Pa4x SETs and Pa5x SOLMEREX folders, each built by the
 * ConvertSets helper and disposed at the end of its test. The licensed converters are called
 * directly, and the files they write are parsed back. Destinations inside the source, and a Pa5x
 * source given to the Pa4x converter, are refused before anything is written. While no licence is
 * held, the licence-checked entry points throw LicenceRequiredException and leave the output
 * folder empty.
 */
using TORLEVEX.Core.Format.Conversion;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Editing;
using TORLEVEX.Engine;
using TORLEVEX.Engine.Licensing;
using Xunit;

namespace TORLEVEX.Tests.Converter;

/// <summary>Inspection and conversion both ways, through the code the gated Convert calls run after their licence check.</summary>
public class ConvertJobTests
{
    [Fact]
    public void InspectionTellsAPa4xSetFromAFolderThatIsNoSet()
    {
        using var s = new ConvertSets();
        string set = s.Pa4x("Show.SET", (121, 64, 5), ("Piano", 5), ("Organ", 6));
        s.File("Show.SET/PCM/RAM01.PCM", new byte[3 * 1048576]);
        s.File("Photos/holiday.jpg", [1, 2, 3]);

        var pa4x = ConvertService.Inspect(set);
        var none = ConvertService.Inspect(s.Path("Photos"));

        Assert.True(pa4x.IsSupported && pa4x.IsPa4xSet && !pa4x.IsPa5xSolmerex);
        // The set holds one style, one keyboard set and one pad, two sound banks for Piano and
        // Organ, and the 3 MB written to RAM01.PCM.
        Assert.Equal((1, 1, 1, 2, 3L * 1048576), (pa4x.StyleCount, pa4x.KeyboardSetCount, pa4x.PadCount, pa4x.SoundBankCount, pa4x.PcmBytes));
        // A Pa4x set reports a 4096 MB limit; its 3 MB of samples stays under it.
        Assert.Equal((4096, false), (pa4x.RamLimitMb, pa4x.RamExceeded));
        // A folder holding only a picture is no Korg SET, is unsupported and has no memory limit.
        Assert.Equal((DetectedSetKind.NotAKorgSet, false, 0, false), (none.Kind, none.IsSupported, none.RamLimitMb, none.RamExceeded));
        Assert.NotNull(none.RejectReasonEn);
    }

    [Fact]
    public void Pa4xSetConvertsToPa5xFilesThatReadBack()
    {
        using var s = new ConvertSets();
        string src = s.Pa4x("Show.SET", (121, 64, 5), ("Piano", 5));
        string dst = s.Path("out/Show.SOLMEREX");

        // ConvertLicensed is the path the gated Convert runs after its check, so this test needs
        // no licence.
        var report = Pa4xToSolmerex.ConvertLicensed(src, dst);

        Assert.Equal((1, 1, 1, 1), (report.StylesConverted, report.PadsConverted, report.KeyboardSetsConverted, report.SoundBanksCopied));
        // No *.converting_* folder remains in out after the conversion.
        Assert.Empty(Directory.GetDirectories(s.Path("out"), "*.converting_*"));
        Assert.True(File.Exists(Path.Combine(dst, "ConversionReport.txt")));
        var files = Directory.GetFiles(dst, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dst, f).Replace('\\', '/')).Order().ToList();
        Assert.Contains(files, f => f.StartsWith("STYLE/") && f.EndsWith("Pop.stg"));
        Assert.Contains(files, f => f.StartsWith("PAD/") && f.EndsWith("Hit.pdc"));
        Assert.Contains(files, f => f.StartsWith("KEYBOARDSET/") && f.EndsWith("Stage.ksc"));
        // Each converted style, pad and keyboard set file must parse as a Pa5x tree.
        foreach (var f in files.Where(f => f.EndsWith(".stg") || f.EndsWith(".pdc") || f.EndsWith(".ksc")))
            Assert.NotNull(Pa5xTree.Parse(File.ReadAllBytes(Path.Combine(dst, f))));
        Assert.Equal("Pop", Pa5xStyle.LoadStyle(Path.Combine(dst, files.Single(f => f.EndsWith(".stg")))).Name);
        // The keyboard set's part that plays 121/64/3 selects that sound in its clip.
        var ksc = Pa5xTree.Load(Path.Combine(dst, files.Single(f => f.EndsWith(".ksc"))));
        var programs = ksc.Root.Children.Where(c => c.Name.StartsWith("Upper") || c.Name == "Lower.mid")
            .SelectMany(c => Smf.Parse(c.Data).Events).Where(e => (e.Status & 0xF0) == 0xC0).Select(e => e.D1).ToList();
        // The program changes (status 0xC0 to 0xCF) are gathered from the Upper parts and
        // Lower.mid.
        Assert.Equal(4, programs.Count);
        Assert.Contains(3, programs);
    }

    [Fact]
    public void Pa5xStylesBecomeMidiFilesThatReadBack()
    {
        using var s = new ConvertSets();
        string src = s.Pa5x("Show.SOLMEREX", 36, 38, 42);
        var check = ConvertService.Inspect(src);
        Assert.True(check.IsPa5xSolmerex && check.IsSupported, check.RejectReasonEn);
        // A Pa5x SOLMEREX reports a 1536 MB limit, which its one drum style stays under.
        Assert.Equal((1536, false), (check.RamLimitMb, check.RamExceeded));
        // OutputName with toPa5x false gives the name whose start is checked at the end of this
        // test.
        string dst = s.Path("out/" + ConvertService.OutputName(src, toPa5x: false));

        // The converter gets ResolvedRoot, the folder that inspection settled on, rather than src.
        var report = SolmerexToPa4x.ConvertLicensed(check.ResolvedRoot, dst);

        Assert.Equal((1, 1, false), (report.StylesExported, report.SoundBanksCopied, report.NativePa5xLibraryDetected));
        Assert.True(File.Exists(Path.Combine(dst, "SOUND", "USER01.PCG")));
        var smf = Smf.Parse(File.ReadAllBytes(Path.Combine(dst, "STYLES_MIDI", "BANK01", "Pop.mid")));
        // The drum track plays on MIDI channel 10 (status 0x99), from the start of the first element.
        Assert.Equal([(0, 36), (384, 38), (768, 42)], smf.Events.Where(e => e.Status == 0x99 && e.D2 > 0).Select(e => (e.Tick, e.D1)));
        Assert.StartsWith("Show_Pa4X_ImportSMF", Path.GetFileName(dst));
    }

    [Fact]
    public void OutputInsideTheSourceAndAPa5xSourceForThePa4xConverterAreRefused()
    {
        using var s = new ConvertSets();
        string pa4x = s.Pa4x("Show.SET", (121, 64, 5));
        string pa5x = s.Pa5x("Show.SOLMEREX", 36);

        // A destination inside the source and the helper's root are refused; the out folder is
        // accepted.
        Assert.NotNull(ConvertService.OutputRefusal(pa4x, Path.Combine(pa4x, "STYLE", "Show.SOLMEREX")));
        Assert.NotNull(ConvertService.OutputRefusal(pa4x, s.Root));
        Assert.Null(ConvertService.OutputRefusal(pa4x, s.Path("out/Show.SOLMEREX")));
        // The licensed converter itself also refuses a destination inside its source.
        Assert.Throws<InvalidOperationException>(() => Pa4xToSolmerex.ConvertLicensed(pa4x, Path.Combine(pa4x, "Show.SOLMEREX")));
        var wrongWay = Assert.Throws<InvalidOperationException>(() => Pa4xToSolmerex.ConvertLicensed(pa5x, s.Path("out/Back.SOLMEREX")));
        Assert.Contains("Pa5X", wrongWay.Message);
        // Neither refused call created the out folder, so both refusals came before any write.
        Assert.False(Directory.Exists(s.Path("out")));
    }

    [Fact]
    public void ConversionsAndFixSoundsRefuseToWriteWithoutALicence()
    {
        using var s = new ConvertSets();
        string pa4x = s.Pa4x("Show.SET", (121, 64, 3), ("Piano", 3), ("Organ", 4));
        string pa5x = s.Pa5x("Show.SOLMEREX", 36);
        string folder = Directory.CreateDirectory(s.Path("out")).FullName;
        var set = ConvertSets.Open(pa4x);
        // The plan maps 121/64/3 to 121/64/4 over all scopes; it must be applicable, so that the
        // throws below come from the licence and not from a bad plan.
        var plan = RemapService.Plan(set, [new RemapPair(new(121, 64, 3), new(121, 64, 4))], RemapScopes.All);
        Assert.True(plan.CanApply, string.Join("; ", plan.Errors));

        Action[] writes =
        [
            () => ConvertService.Convert(pa4x, Path.Combine(folder, "Show.SOLMEREX")),
            () => ConvertService.ConvertToPa4x(pa5x, Path.Combine(folder, "Show_Pa4X")),
            () => Pa4xToSolmerex.Convert(pa4x, Path.Combine(folder, "Show.SOLMEREX")),
            () => SolmerexToPa4x.Convert(pa5x, Path.Combine(folder, "Show_Pa4X")),
            () => RemapService.Apply(set, plan, folder),
            () => SoundRemap.Apply(plan, new OutputOptions(OutputMode.NewFolder, folder)),
        ];

        // The test needs a closed gate: it holds only while no licence is held.
        Assert.False(LicenceGate.IsLicensed);
        Assert.All(writes, w => Assert.Throws<LicenceRequiredException>(w));
        // The folder is still empty, so each of the six calls threw before writing anything.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }
}
