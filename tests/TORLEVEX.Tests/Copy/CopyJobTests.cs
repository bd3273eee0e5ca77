using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Engine;
using TORLEVEX.Tests.Converter;
using Xunit;

namespace TORLEVEX.Tests.Copy;

/// <summary>Copies between SETs: each plan as the Copy page asks for it, then the written result of the
/// session the pipeline stages, committed behind the licence check.</summary>
public class CopyJobTests
{
    /// <summary>
    /// Relative bank paths shared by the tests. Path.Combine keeps the separator right for
    /// whichever OS runs them.
    /// </summary>
    static readonly string Sty = Path.Combine("STYLE", "USER01.STY"), Pcg = Path.Combine("SOUND", "USER01.PCG");

    [Fact]
    public void BrowsingListsTheBoxesAndCountsTheSamples()
    {
        using var s = new CopySets();
        // The sounds named here land in SOUND/USER01.PCG at the given slots, as the first assert
        // reads back.
        string root = s.Solmerex("A.SOLMEREX", ("Brass", 0), ("Choir", 3));
        // Two sample rows: the first has its PCM record (100 mono frames), the second has none.
        var rows = new byte[2][];
        // The two rows differ only in their slot and id bytes (slot i, id i + 1). Every other byte
        // stays zero.
        for (int i = 0; i < 2; i++) { rows[i] = new byte[Pa5xKmp.SampleSize]; (rows[i][Pa5xKmp.SampleSlotAt], rows[i][Pa5xKmp.SampleIdAt]) = ((byte)i, (byte)(i + 1)); }
        // The rows start 18 bytes in: six header bytes, then twelve zero bytes.
        byte[] kmp = [1, 3, 0, 0, 0, 2, .. new byte[12], .. rows[0], .. rows[1]];
        s.Bank(Path.Combine("A.SOLMEREX", "MULTISMP", "RAM.KMP"), KorfIndexFormat.Tlv, 0, ("RAM", 0, 0, kmp));
        var pcm = new byte[38 + 200];
        (pcm[8], pcm[9], pcm[12], pcm[13], pcm[17]) = (0x01, 0x10, 0xAC, 0x44, 100);
        // Only S0 is stored, so just one of the two rows finds its PCM record. That is the 1 in
        // MissingSamples below.
        s.Bank(Path.Combine("A.SOLMEREX", "PCM", "RAM01.PCM"), KorfIndexFormat.Tlv, 0, ("S0", 0, 0, pcm));
        var set = CopySets.Open(root);

        Assert.Equal([("Brass", 0), ("Choir", 3)], set.Items(SetCategory.Sound, Pcg).Select(i => (i.Name, i.Slot)));
        var samples = UsageService.Samples(set, null);
        // The counts mean nothing unless Known holds, so it is checked first. The Note says why
        // when it fails.
        Assert.True(samples.Known, samples.Note);
        Assert.Equal((2, 1), (samples.Samples, samples.MissingSamples));
        Assert.Equal(SampleType.Normal, SampleManagerModel.Load(root).Samples[0].Type);

        // A Pa4X SET's RAM.KMP is read too: three samples, the third without its PCM record.
        using var c = new ConvertSets();
        string pa4x = c.Pa4x("Show.SET", (121, 64, 5), ("Piano", 5));
        c.Samples("Show.SET");
        // Two PCM records for three samples leaves one without a record, hence (3, 1).
        c.Bank("Show.SET/PCM/RAM01.PCM", 0, ("S0", 0, 0, 0, pcm), ("S1", 0, 1, 0, pcm));
        var pa4xSamples = UsageService.Samples(CopySets.Open(pa4x), null);
        Assert.True(pa4xSamples.Known, pa4xSamples.Note);
        Assert.Equal((3, 1), (pa4xSamples.Samples, pa4xSamples.MissingSamples));
    }

    [Fact]
    public void BrowsingAStyleTellsTheSoundsItPlaysAndWhichAreMissing()
    {
        using var s = new CopySets();
        // Pop plays USER01 #6, which the SET holds, and #7, which it lacks.
        s.Bank(Path.Combine("A.SET", Sty), KorfIndexFormat.Tlv, 0x10,
            ("Pop", 2, 0, null), ("Pop", 7, 0, CopySets.Settings((0, 0x79, 64, 5), (1, 0x79, 64, 6))));
        // The PCG holds only Piano at slot 5. Program numbers are zero-based, so 5 is #6 and 6 is
        // #7: #6 is found and #7 is missing, giving Count 2, Missing 1.
        s.Bank(Path.Combine("A.SET", Pcg), KorfIndexFormat.Tlv, 9, ("Piano", 4, 5, null));
        var set = CopySets.Open(Path.Combine(s.Root, "A.SET"));

        var usage = UsageService.For(set, set.Items(SetCategory.Style, Sty).Single());
        Assert.True(usage.Known, usage.Note);
        Assert.Equal((2, 1), (usage.Count, usage.Missing));
        // Usage reports slots one-based: Piano is stored at slot 5 and listed as 6.
        Assert.Contains(usage.Sounds, u => u.Name == "Piano" && u.Slot == 6 && !u.Missing);
        // UsedBy runs the other way, from a sound to the styles that play it.
        Assert.Equal(["Pop"], UsageService.UsedBy(set, set.Items(SetCategory.Sound, Pcg).Single()));
    }

    [Fact]
    public void StyleGoesWithTheUserSoundItPlays()
    {
        using var s = new CopySets();
        // The source style plays USER01 #6 (MSB 0x79, LSB 64, program 5); the target has another sound there.
        s.Bank(Path.Combine("A.SET", Sty), KorfIndexFormat.Tlv, 0x10, ("Pop", 2, 0, null), ("Pop", 7, 0, CopySets.Settings((0, 0x79, 64, 5))));
        // B holds Lead at slot 5, so Pad cannot keep its own slot there.
        s.Bank(Path.Combine("A.SET", Pcg), KorfIndexFormat.Tlv, 9, ("Pad", 4, 5, [.. "another sound data"u8]));
        s.Bank(Path.Combine("B.SET", Sty), KorfIndexFormat.Tlv, 0x10, ("Rock", 2, 0, null), ("Rock", 7, 0, null));
        s.Bank(Path.Combine("B.SET", Pcg), KorfIndexFormat.Tlv, 9, ("Lead", 4, 5, null));
        var a = CopySets.Open(Path.Combine(s.Root, "A.SET"));
        var b = CopySets.Open(Path.Combine(s.Root, "B.SET"));

        // A's style at slot 0 goes to B's slot 1, which is empty.
        var shown = CopyService.Plan(new CopyRequest(a, SetCategory.Style, Sty, [0], b, Sty, 1));
        Assert.Equal("style", shown.Pipeline);
        Assert.True(shown.CanApply, string.Join("; ", shown.Errors));
        var line = Assert.Single(shown.Lines);
        Assert.Equal(("Pop", 1, null), (line.Name, line.TargetSlot, line.Overwrites));
        // The note is matched by the enum member's name, so renaming CopyNewSlot changes what this
        // checks.
        Assert.True(line.Notes.Any(n => n.Contains(nameof(SoundDecision.CopyNewSlot))), string.Join(" | ", line.Notes.Concat(shown.Warnings)));

        var plan = StyleTransfer.Plan(a.Root, Sty, [0], b.Root, Sty, 1, new StyleTransferOptions(true, false));
        var copy = Assert.Single(plan.SoundCopies);
        // Stage only builds the session. Nothing is written until CommitLicensed, and then into a
        // new folder.
        var result = StyleTransfer.Stage(plan).CommitLicensed(s.NewFolder());

        Assert.True(result.Success, string.Join("; ", result.Issues));
        var styles = CopySets.Items(Path.Combine(result.OutputRoot, Sty));
        Assert.Equal([("Pop", KorfKind.Style), ("Pop", KorfKind.StyleHeader)], styles[1]);
        // Into a bank of one style, the new data block still goes ahead of every settings block.
        Assert.Equal([KorfKind.Style, KorfKind.Style, KorfKind.StyleHeader, KorfKind.StyleHeader],
            KorfDocument.Load(Path.Combine(result.OutputRoot, Sty)).Items.Select(i => i.Kind));
        // Lead stays at slot 5, and Pad sits at whatever slot the plan chose for it.
        Assert.Equal(("Lead", "Pad"), (CopySets.Items(Path.Combine(result.OutputRoot, Pcg))[5].Single().Name,
            CopySets.Items(Path.Combine(result.OutputRoot, Pcg))[copy.TargetSlot].Single().Name));
        // The copied style now plays the sound where it landed.
        var settings = KorfDocument.Load(Path.Combine(result.OutputRoot, Sty)).Items.Single(i => i.Slot == 1 && i.Kind == KorfKind.StyleHeader).Decode();
        Assert.Equal(copy.TargetSlot, settings[125 + 6]);
        // If the target slot were 5, the check above would pass even with the settings left
        // unchanged.
        Assert.NotEqual(5, copy.TargetSlot);
    }

    [Fact]
    public void SoundGoesIntoAPa5xSet()
    {
        using var s = new CopySets();
        var a = CopySets.Open(s.Solmerex("A.SOLMEREX", ("Brass", 0)));
        var b = CopySets.Open(s.Solmerex("B.SOLMEREX", ("Strings", 0)));

        var shown = CopyService.Plan(new CopyRequest(a, SetCategory.Sound, Pcg, [0], b, Pcg, 1));
        Assert.Equal("pa5x-sound", shown.Pipeline);
        Assert.True(shown.CanApply, string.Join("; ", shown.Errors));
        Assert.Equal(("Brass", 1), (shown.Lines.Single().Name, shown.Lines.Single().TargetSlot));

        var plan = Pa5xSoundTransfer.Plan(a.Root, Pcg, [0], b.Root, Pcg, 1, false);
        // Here the caller owns the session: Stage adds to it, and only the commit writes.
        var session = new SetEditSession(plan.TargetRoot);
        Pa5xSoundTransfer.Stage([plan], session);
        var result = session.CommitLicensed(s.NewFolder());

        Assert.True(result.Success, string.Join("; ", result.Issues));
        // Verify reads the written output back against the plan. An empty list means it matched.
        Assert.Empty(Pa5xSoundTransfer.Verify(plan, result.OutputRoot));
        Assert.EndsWith(".SOLMEREX", result.OutputRoot);
        var sounds = CopySets.Items(Path.Combine(result.OutputRoot, Pcg));
        // Strings keeps slot 0, and Brass lands in the requested slot 1.
        Assert.Equal(("Strings", "Brass"), (sounds[0].Single().Name, sounds[1].Single().Name));
    }

    [Theory]
    [InlineData(SetCategory.Pad, "PAD", "USER01.PAD", (byte)9)]
    [InlineData(SetCategory.Performance, "PERFORM", "USER01.PRF", (byte)1)]
    public void PadOrKeyboardSetIsCopiedIntoTheTargetBank(SetCategory category, string folder, string file, byte kind)
    {
        using var s = new CopySets();
        string rel = Path.Combine(folder, file);
        s.Bank(Path.Combine("A.SET", rel), KorfIndexFormat.Tlv, 0x20, ("Hit", kind, 3, null));
        // The target file's bank byte (0x21) differs from the source's (0x20) so the last assert
        // can tell them apart.
        s.Bank(Path.Combine("B.SET", rel), KorfIndexFormat.Tlv, 0x21, ("Old", kind, 0, null));
        var a = CopySets.Open(Path.Combine(s.Root, "A.SET"));
        var b = CopySets.Open(Path.Combine(s.Root, "B.SET"));

        var shown = CopyService.Plan(new CopyRequest(a, category, rel, [3], b, rel, 0));
        Assert.Equal("entry", shown.Pipeline);
        // The first slot is taken, so the entry goes to the next free one.
        Assert.Equal(("Hit", 1), (shown.Lines.Single().Name, shown.Lines.Single().TargetSlot));

        var plan = EntryTransfer.Plan(a.Root, rel, [3], b.Root, rel, 0, false, null);
        var result = EntryTransfer.Stage(plan).CommitLicensed(s.NewFolder());

        Assert.True(result.Success, string.Join("; ", result.Issues));
        var doc = KorfDocument.Load(Path.Combine(result.OutputRoot, rel));
        Assert.Equal([("Old", 0), ("Hit", 1)], doc.Items.Select(i => (i.Name, (int)i.Slot)));
        // Copied items take the target file's bank byte, not the source's.
        Assert.All(doc.Items, i => Assert.Equal((byte)0x21, i.Bank));
    }
}
