using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Style;
using TORLEVEX.Engine;
using Xunit;

namespace TORLEVEX.Tests.Converter;

/// <summary>Fix sounds: the plan RemapService makes for the open SET, and the new SET written behind the licence check.</summary>
public class RemapTests
{
    static readonly SoundRef Stage = new(121, 64, 3), Other = new(121, 64, 4);

    [Fact]
    public void PlannedRemapIsWrittenAsANewSetWithTheNewSound()
    {
        using var s = new ConvertSets();
        var set = ConvertSets.Open(s.Pa4x("Show.SET", (121, 64, 5), ("Piano", 3), ("Organ", 4)));

        Assert.Null(RemapService.Refusal(set));
        Assert.Equal(1, RemapService.Usage(set, RemapScopes.Performance)[Stage]);
        var plan = RemapService.Plan(set, [new RemapPair(Stage, Other)], RemapScopes.Performance);
        Assert.True(plan.CanApply, string.Join("; ", plan.Errors));
        var change = Assert.Single(plan.Changes);
        Assert.Equal((RemapScopes.Performance, "Stage", Other), (change.Scope, change.ItemName, change.To));

        var result = SoundRemap.Apply(plan, new OutputOptions(OutputMode.NewFolder, s.Path("out")), (session, o) => session.CommitLicensed(o));

        Assert.True(result.Success, string.Join("; ", result.Issues));
        Assert.StartsWith(s.Path("out"), result.OutputRoot);
        byte[] written = KorfDocument.Load(Path.Combine(result.OutputRoot, "KEYBOARDSET", "USER01.PRF")).Items.Single().Decode();
        Assert.True(SettingsSoundRows.TryRead(ConvertSets.FlatSettingsType, written, out var rows));
        Assert.Equal(Other, rows.Where(r => r.Group == 0).Select(r => new SoundRef(r.Msb, r.Lsb, r.Program)).First());
        // The open SET is left as it was.
        Assert.Equal(1, RemapService.Usage(set, RemapScopes.Performance)[Stage]);
    }

    [Fact]
    public void RemapToABankThatDoesNotExistIsRefusedOrFlagged()
    {
        using var s = new ConvertSets();
        var set = ConvertSets.Open(s.Pa4x("Show.SET", (121, 64, 5), ("Piano", 3)));

        var noBank = RemapService.Plan(set, [new RemapPair(Stage, new SoundRef(5, 0, 1))], RemapScopes.Performance);
        var unknownUserBank = RemapService.Plan(set, [new RemapPair(Stage, new SoundRef(121, 90, 1))], RemapScopes.Performance);

        Assert.False(noBank.CanApply);
        Assert.Contains(noBank.Errors, e => e.Contains("5/0/1"));
        Assert.Empty(noBank.Changes);
        Assert.Contains(unknownUserBank.Warnings, w => w.Contains("121/90/1"));
    }

    [Fact]
    public void Pa5xSetIsNotRemapped()
    {
        using var s = new ConvertSets();
        var set = ConvertSets.Open(s.Pa5x("Show.SOLMEREX", 36));

        Assert.NotNull(RemapService.Refusal(set));
        Assert.Empty(RemapService.Usage(set, RemapScopes.All));
        Assert.False(RemapService.Plan(set, [new RemapPair(Stage, Other)], RemapScopes.All).CanApply);
    }
}
