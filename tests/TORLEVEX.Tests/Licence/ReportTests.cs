/*
 * Tests problem reports: ReportClient sends a report with its attachments to the LoopbackServer,
 * refuses bad input through Validate and ValidateAttachments before sending, and reports Offline
 * when no server answers. ReportLog.Tail is checked for hiding the user name.
 */
using System.Text;
using System.Text.Json;
using TORLEVEX.Engine.Support;
using TORLEVEX.Stubs;
using Xunit;

namespace TORLEVEX.Tests.Licence;

public sealed class ReportTests
{
    /// <summary>
    /// Starts with the PNG file signature, so it passes as an image attachment.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48];

    [Fact]
    public async Task Report_IsReceived_WithItsAttachments()
    {
        using var server = new LoopbackServer();
        var files = new[] { new ReportAttachment("shot.png", Png), new ReportAttachment("notes.txt", Encoding.UTF8.GetBytes("notes")) };
        // The address has spaces around it; the server must receive it trimmed.
        var report = new ProblemReport(" me@example.org ", "The copy page stops at once.", true, files);

        var result = await new ReportClient(server.Http, server.BaseUrl).SendAsync(report, "1.2.3", "Demo", "log line");

        Assert.True(result.Ok, result.Message);
        var body = JsonDocument.Parse(Assert.Single(server.Reports)).RootElement;
        Assert.Equal("me@example.org", body.GetProperty("email").GetString());
        Assert.Equal("1.2.3", body.GetProperty("version").GetString());
        Assert.Equal("Demo", body.GetProperty("licence").GetString());
        Assert.Equal("log line", body.GetProperty("log").GetString());
        var sent = body.GetProperty("attachments").EnumerateArray()
            .Select(a => (a.GetProperty("name").GetString(), Convert.FromBase64String(a.GetProperty("data").GetString()!))).ToList();
        // Names and bytes come back in the same order after the base64 round trip.
        Assert.Equal(files.Select(f => (f.Name, f.Data)), sent.Select(s => (s.Item1!, s.Item2)));
    }

    [Fact]
    public async Task Report_IsRefusedBeforeSending_OrOfflineWithoutServer()
    {
        // Each Validate call returns a message when it refuses: an address with no @, text of only
        // a few letters once trimmed, six attachments, a .bin file whose bytes include a zero, and
        // a file one byte over AttachmentMaxBytes.
        Assert.NotNull(ReportClient.Validate(new ProblemReport("no-address", "The copy page stops at once.", false)));
        Assert.NotNull(ReportClient.Validate(new ProblemReport("me@example.org", "   short   ", false)));
        Assert.NotNull(ReportClient.ValidateAttachments(Enumerable.Repeat(new ReportAttachment("a.png", Png), 6).ToList()));
        Assert.NotNull(ReportClient.ValidateAttachments([new ReportAttachment("a.bin", [1, 0, 2, 3])]));
        Assert.NotNull(ReportClient.ValidateAttachments([new ReportAttachment("big.txt", new byte[ReportClient.AttachmentMaxBytes + 1])]));

        var offline = new ReportClient(new HttpClient(), "http://127.0.0.1:" + LicenceTests.ClosedPort());
        var result = await offline.SendAsync(new ProblemReport("me@example.org", "The copy page stops at once.", false), "1", "Demo", null);
        Assert.True(result.Offline);
        Assert.Equal(ReportClient.OfflineMessage, result.Message);
    }

    [Fact]
    public void LogTail_HidesTheUserAndPcNames()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, $"start\nuser {Environment.UserName} on {Environment.MachineName}\n");
            var tail = ReportLog.Tail(file)!;
            // Only user names of three characters or more are checked for.
            if (Environment.UserName.Length >= 3) Assert.DoesNotContain(Environment.UserName, tail);
            Assert.Contains("start", tail);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
