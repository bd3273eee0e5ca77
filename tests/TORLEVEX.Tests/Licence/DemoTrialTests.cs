/*
 * Exercises the demo period through DemoTrial and its DemoStore. Each test gets its own temp file
 * and a clock that reads the mutable _now field, and it builds a fresh DemoTrial for every step,
 * so anything carried between steps has to go through the file. Moving _now forward or back
 * between checks plays time passing or the clock being set back.
 */
using System.Text.Json.Nodes;
using TORLEVEX.Engine.Licensing;
using Xunit;

namespace TORLEVEX.Tests.Licence;

/// <summary>The demo's rules, each with a store of its own in a temp file and a clock of its own.</summary>
public sealed class DemoTrialTests : IDisposable
{
    private readonly string _file = Path.Combine(Directory.CreateTempSubdirectory("demo-").FullName, "demo.json");
    /// <summary>
    /// A fixed instant, so every run sees the same times whatever the real clock says.
    /// </summary>
    private DateTimeOffset _now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_file)!, true);

    /// <summary>
    /// The lambda reads _now at each call, so later changes to the field reach trials that were
    /// already built.
    /// </summary>
    private DemoTrial Trial(string machine = "machine-a") => new(new DemoStore(_file), machine, () => _now);

    [Fact]
    public void Demo_RunsFor48Hours_FromTheFirstCheck()
    {
        var start = _now;
        var first = Trial().Check();
        Assert.False(first.Expired);
        Assert.Null(first.Reason);
        Assert.Equal(start + DemoTrial.Duration, first.Ends);

        _now = start + TimeSpan.FromHours(47);
        var running = Trial().Check();
        Assert.False(running.Expired);
        Assert.Equal(start, running.Start);
        // With one hour of 48 left, Fraction sits near 1/48, about 0.021, hence this range.
        Assert.InRange(running.Fraction, 0.01, 0.03);

        // Half-open: at exactly 48 hours the demo is over.
        _now = start + DemoTrial.Duration;
        var over = Trial().Check();
        Assert.True(over.Expired);
        Assert.Equal(TimeSpan.Zero, over.Remaining);
    }

    [Fact]
    public void Demo_Ends_WhenTheRecordIsChanged_OrMovedToAnotherPc()
    {
        Trial().Check();
        var record = JsonNode.Parse(File.ReadAllText(_file))!;
        // Shifts the stored start an hour later by hand; the trial must treat the edited record as
        // changed instead of granting an extra hour.
        record["Start"] = record["Start"]!.GetValue<long>() + 3600;
        File.WriteAllText(_file, record.ToJsonString());
        var changed = Trial().Check();
        Assert.True(changed.Expired);
        Assert.Equal("The demo record on this PC was changed.", changed.Reason);

        File.WriteAllText(_file, "{ not json");
        Assert.True(Trial().Check().Expired);

        File.Delete(_file);
        // The record written for machine-a is refused when the same file is read as machine-b.
        Trial("machine-a").Check();
        Assert.True(Trial("machine-b").Check().Expired);
    }

    [Fact]
    public void Demo_Ends_WhenTheClockIsSetBack()
    {
        Trial().Check();
        _now += TimeSpan.FromHours(1);
        Trial().Check();
        // Four minutes behind the last check is still accepted; the next step puts the clock
        // fourteen minutes behind it, which ends the demo.
        _now -= TimeSpan.FromMinutes(4);
        Assert.False(Trial().Check().Expired);
        _now -= TimeSpan.FromMinutes(10);
        var back = Trial().Check();
        Assert.True(back.Expired);
        Assert.Contains("clock", back.Reason);
    }

    [Fact]
    public void ServerStart_OnlyMovesTheStartEarlier()
    {
        var start = _now;
        Trial().Check();
        Assert.False(Trial().AdoptStart(start + TimeSpan.FromHours(1)));
        Assert.True(Trial().AdoptStart(start - TimeSpan.FromHours(10)));
        Assert.Equal(start - TimeSpan.FromHours(10), Trial().Check().Start);

        // Never over a damaged record.
        File.WriteAllText(_file, "{}");
        Assert.False(Trial().AdoptStart(start - TimeSpan.FromHours(20)));
    }
}
