/*
 * Tests the update path against installed version 2.1.0. UpdateChecker asks the LoopbackServer for
 * the latest release and must refuse a manifest whose signature is missing or wrong before any
 * download. Evaluate decides which release is offered, and UpdateInstaller.VerifyRequest refuses a
 * release file that is not signed.
 */
using Semver;
using TORLEVEX.Engine.Updates;
using TORLEVEX.Stubs;
using Xunit;

namespace TORLEVEX.Tests.Licence;

public sealed class UpdateTests
{
    private static readonly SemVersion Current = SemVersion.Parse("2.1.0", SemVersionStyles.Strict);

    [Fact]
    public async Task Check_AnswersNoNewerVersion()
    {
        using var server = new LoopbackServer();
        var check = await new UpdateChecker(server.Http, server.BaseUrl).CheckAsync(Current);
        Assert.Null(check.Release);
        Assert.Equal("This is the newest version.", check.Message);
        Assert.Contains(server.Requests, r => r.Path == "/api/update/latest");
    }

    [Fact]
    public async Task Check_RefusesAnUnsignedOrForgedManifest()
    {
        using var server = new LoopbackServer();
        var checker = new UpdateChecker(server.Http, server.BaseUrl);
        // Claims a much newer version, so only the signature check stands between it and an offer.
        const string manifest = """{"version":"9.0.0","size":10,"sha256":"0000000000000000000000000000000000000000000000000000000000000000"}""";

        server.Release = (manifest, "");
        await Assert.ThrowsAsync<UpdateVerificationException>(() => checker.CheckAsync(Current));

        // An unpadded base64 signature of 64 zero bytes.
        server.Release = (manifest, Convert.ToBase64String(new byte[64]).TrimEnd('='));
        await Assert.ThrowsAsync<UpdateVerificationException>(() => checker.CheckAsync(Current));
        // Neither refused manifest led to a download request.
        Assert.DoesNotContain(server.Requests, r => r.Path.StartsWith("/api/update/download/"));
    }

    [Fact]
    public void Evaluate_OffersOnlyANewerReleaseOfTheChannel()
    {
        // Size and hash are fixed; only version, channel and minimum vary between cases.
        static UpdateManifest Release(string version, string? channel = null, string? min = null)
            => new(SemVersion.Parse(version, SemVersionStyles.Strict), channel,
                   min is null ? null : SemVersion.Parse(min, SemVersionStyles.Strict), 10, new string('0', 64));

        Assert.Null(UpdateChecker.Evaluate(Release("2.1.0"), Current).Release);
        // 2.2.0 on the beta channel is not offered, while 2.1.1 on stable is.
        Assert.Null(UpdateChecker.Evaluate(Release("2.2.0", "beta"), Current).Release);
        Assert.NotNull(UpdateChecker.Evaluate(Release("2.1.1", "stable"), Current).Release);
        // Build metadata does not make a version newer.
        Assert.Null(UpdateChecker.Evaluate(Release("2.1.0+abc"), Current).Release);

        // 3.0.0 needs at least 2.5.0 to update from, so 2.1.0 gets no release and a message
        // pointing to the website.
        var tooOld = UpdateChecker.Evaluate(Release("3.0.0", min: "2.5.0"), Current);
        Assert.Null(tooOld.Release);
        Assert.Contains("website", tooOld.Message);
    }

    [Fact]
    public void Helper_RefusesAReleaseFileThatIsNotSigned()
    {
        var root = Directory.CreateTempSubdirectory("updates-").FullName;
        try
        {
            var folder = Directory.CreateDirectory(Path.Combine(root, "9.0.0")).FullName;
            var releaseFile = Path.Combine(folder, UpdateInstaller.ReleaseFileName);
            File.WriteAllText(releaseFile, """{"manifest":"{\"version\":\"9.0.0\"}","signature":"AAAA"}""");
            // The version lookup returns Current and the last check passes, so the refusal comes
            // from the signature, as its message shows.
            var (release, refusal) = UpdateInstaller.VerifyRequest(Path.Combine(folder, UpdateInstaller.ExeName),
                Path.Combine(root, UpdateInstaller.ExeName), releaseFile, root,
                Engine.Licensing.LicenceKeys.UpdatePublicKeyJwk, _ => Current, _ => true);
            Assert.Null(release);
            Assert.StartsWith("The release information is not signed by us: ", refusal);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
