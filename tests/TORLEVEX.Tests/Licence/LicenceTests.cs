/*
 * Tests the licence pieces that run on this side: serial number checks, the activation client, the
 * token store and the refresh. The LoopbackServer refuses activation, account sign-in,
 * deactivation and checks, and a closed loopback port plays an unreachable server, so these tests
 * see only the refusing and offline paths. A forged token with a zero signature checks that
 * nothing unverified is stored or renewed.
 */
using System.Text;
using TORLEVEX.Engine.Licensing;
using TORLEVEX.Stubs;
using Xunit;

namespace TORLEVEX.Tests.Licence;

public sealed class LicenceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("licence-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The body is cut into three groups of four after the prefix and followed by the check group:
    /// ABCDEFGHJKLM gives TORLEVEX-ABCD-EFGH-JKLM- and then the computed group.
    /// </summary>
    private static string WellFormedSerial(string body = "ABCDEFGHJKLM")
        => $"TORLEVEX-{body[..4]}-{body[4..8]}-{body[8..]}-{SerialNumber.CheckGroup(body)}";

    [Fact]
    public void SerialNumber_WellFormedPasses_MistypedFails()
    {
        var serial = WellFormedSerial();
        Assert.True(SerialNumber.IsValid(serial));
        // Typed without dashes, in lower case, or without the prefix: the same serial.
        Assert.True(SerialNumber.IsValid(serial.Replace("-", "").ToLowerInvariant()));
        // serial[9..] drops the nine-character TORLEVEX- prefix; with spaces in place of dashes,
        // Normalize still rebuilds the full dashed form.
        Assert.Equal(serial, SerialNumber.Normalize(serial[9..].Replace("-", " ")));

        Assert.False(SerialNumber.IsValid(serial.Replace("ABCD", "ABCE")));   // one character mistyped
        Assert.False(SerialNumber.IsValid(serial.Replace("ABCD", "AB0D")));   // outside the alphabet
        Assert.False(SerialNumber.IsValid(serial[..^1]));                      // one short
    }

    [Fact]
    public async Task Activation_AndDeactivation_AreRefused()
    {
        using var server = new LoopbackServer();
        var client = new ActivationClient(server.Http, server.BaseUrl);

        // Sent in lower case so the request body shows whether the client normalized it.
        var bySerial = await client.ActivateWithSerialAsync(WellFormedSerial().ToLowerInvariant(), "Name", "a@b.example");
        Assert.False(bySerial.Ok);
        Assert.Null(bySerial.Token);
        Assert.Equal("invalid_serial", bySerial.ErrorCode);
        Assert.False(bySerial.Offline);
        // The serial passed the local check and went out normalized.
        Assert.Contains(server.Requests, r => r.Path == "/api/licence/activate" && r.Body.Contains(WellFormedSerial()));

        var byAccount = await client.ActivateWithAccountAsync("a@b.example", "secret");
        Assert.False(byAccount.Ok);
        Assert.Equal("invalid_credentials", byAccount.ErrorCode);
        Assert.Equal(ActivationClient.MessageFor("invalid_credentials", null), byAccount.Message);

        // Deactivation needs the server's yes too.
        Assert.False((await client.DeactivateAsync("token")).Ok);

        // A mistyped serial never reaches the server.
        var count = server.Requests.Count;
        // A changed character fails the check group, so the client answers invalid_serial without
        // sending a request.
        var mistyped = await client.ActivateWithSerialAsync(WellFormedSerial().Replace("ABCD", "ABCE"), null, null);
        Assert.Equal("invalid_serial", mistyped.ErrorCode);
        Assert.Equal(count, server.Requests.Count);
    }

    [Fact]
    public async Task Activation_WithoutServer_IsOffline()
    {
        // Nothing listens on this port, so the connection fails and the result is marked Offline
        // rather than refused.
        var client = new ActivationClient(new HttpClient(), "http://127.0.0.1:" + ClosedPort());
        var result = await client.ActivateWithSerialAsync(WellFormedSerial(), null, null);
        Assert.True(result.Offline);
        Assert.False(result.Ok);
    }

    private static string Forged()
    {
        // A full licence bound to this PC's machine hash and expiring far ahead, correct in every
        // field except its signature.
        var payload = Encoding.UTF8.GetBytes($$"""{"v":1,"kind":"full","sub":"someone","machine":"{{MachineId.ThisHash}}","plan":"p","issued":"2026-01-01","updatesUntil":"2027-01-01","exp":"2099-01-01"}""");
        // A zero-filled signature of the expected length keeps the token well formed, so only
        // signature verification can reject it.
        return LicenceToken.Encode(payload, new byte[EcdsaJwk.SignatureBytes]);
    }

    [Fact]
    public void OfflineToken_ThatDoesNotVerify_IsNotKept()
    {
        var file = Path.Combine(_dir, "licence.token");
        var store = new LicenceStore(file);
        Assert.IsType<LicenceState.Demo>(store.Load());

        var state = store.Save(Forged());
        var invalid = Assert.IsType<LicenceState.Invalid>(state);
        Assert.Contains("signature", invalid.Reason);
        // Saving an unverified token leaves no file behind.
        Assert.False(File.Exists(file));

        // A bad token never replaces what is stored.
        File.WriteAllText(file, "earlier");
        Assert.IsType<LicenceState.Invalid>(store.Save("not.a-token!"));
        // Blank input counts as no licence and reports Demo, still without touching the file.
        Assert.IsType<LicenceState.Demo>(store.Save("  "));
        Assert.Equal("earlier", File.ReadAllText(file));
        // The stored text is not a token, so loading it reports Invalid rather than Demo.
        Assert.IsType<LicenceState.Invalid>(store.Load());

        store.Delete();
        Assert.IsType<LicenceState.Demo>(store.Load());
    }

    [Fact]
    public async Task Refresh_WithNoLicence_IsNotDue_AndAsksNobody()
    {
        var stamp = Path.Combine(_dir, "stamp.txt");
        var asked = false;
        // Replaces the server check and records whether the refresh called it.
        Task<LicenceCheck?> Check(string _) { asked = true; return Task.FromResult<LicenceCheck?>(null); }

        // The store points at a file that does not exist, so there is no licence to renew.
        var none = await LicenceRefresh.RunAsync(new LicenceStore(Path.Combine(_dir, "none")), Check, stamp, DateTimeOffset.UtcNow);
        Assert.Equal(RefreshOutcome.NotDue, none.Outcome);

        // A licence file that does not verify has no token worth renewing either.
        var file = Path.Combine(_dir, "licence.token");
        File.WriteAllText(file, Forged());
        var forged = await LicenceRefresh.RunAsync(new LicenceStore(file), Check, stamp, DateTimeOffset.UtcNow);
        Assert.Equal(RefreshOutcome.NotDue, forged.Outcome);
        Assert.False(asked);
        // No stamp is written when nothing was checked, and the forged file is left in place.
        Assert.False(File.Exists(stamp));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task Check_WhenServerUnreachableOrRefusing_GivesNoRenewal()
    {
        var offline = new ActivationClient(new HttpClient(), "http://127.0.0.1:" + ClosedPort());
        Assert.Null(await offline.CheckAsync("token"));

        using var server = new LoopbackServer();
        var answer = await new ActivationClient(server.Http, server.BaseUrl).CheckAsync("token");
        Assert.NotNull(answer);
        Assert.False(answer.Valid);
        Assert.Null(answer.Token);
        // The refusal reason from the test server is not one that makes the client drop the stored
        // licence.
        Assert.False(ActivationClient.MustForget(answer.Reason));

        // The server's date of the demo is not there: nothing is adopted.
        var adopted = false;
        // The answer has no demo start, so the adopt callback is never invoked and the run reports
        // false.
        Assert.False(await DemoSync.RunAsync(server.Http, server.BaseUrl, "raw", _ => adopted = true));
        Assert.False(adopted);
    }

    /// <summary>
    /// Binds port 0 so the system picks a free loopback port, then stops listening; connections to
    /// it are refused as long as nothing else claims it. ReportTests uses it too.
    /// </summary>
    internal static int ClosedPort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
