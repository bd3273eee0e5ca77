using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Semver;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Engine.Updates;

/// <summary>
/// Asks the licence server whether a newer version exists, checks the manifest signature and downloads the
/// installer, always verified.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>How long the check may take.</summary>
    public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;
    private readonly string _jwk;
    private readonly string _base;

    public UpdateChecker(HttpClient http, string baseUrl, string? publicJwk = null)
    {
        _http = http;
        // The key the manifest signature is checked against when the caller gives none.
        // UpdateInstaller checks the release file with its own copy of the key, so a change to one
        // belongs in both.
        _jwk     = publicJwk ?? "{\"kty\":\"EC\",\"crv\":\"P-256\",\"x\":\"8DswaOkastiVa3I2aPz-tdkWcMlO19CIaTSqT2i8vFk\",\"y\":\"pXteqfmygPaR56huS_g1ku9dJmV1B05oJILKLQ5DeiQ\"}";
        _base    = baseUrl.TrimEnd('/');
    }

    /// <summary>A checker for the licence server, with no client timeout: each check bounds itself.</summary>
    public static UpdateChecker CreateDefault() => new(
        new HttpClient { Timeout = Timeout.InfiniteTimeSpan },
        LicenceKeys.BaseUrl);

    /// <summary>Whether there is a release and how to download it. An unsigned, unverifiable answer throws.</summary>
    public async Task<UpdateCheck> CheckAsync(SemVersion current, string channel = "stable",
        CancellationToken ct = default)
    {
        // the wait is bounded; the caller's token and the timeout both end it
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // CreateDefault gives the client no timeout, so this is the only bound on the request and
        // on reading the body. Both calls use this token.
        timeout.CancelAfter(CheckTimeout);

        // Both values are escaped so that a channel holding "&" or "=" stays one query value and
        // cannot add parameters.
        var path = $"{_base}/api/update/latest?current={Uri.EscapeDataString(current.ToString())}&channel={Uri.EscapeDataString(channel)}";
        using var response = await _http.GetAsync(path, timeout.Token).ConfigureAwait(false);

        // This is checked before EnsureSuccessStatusCode, which would throw on 404. Both 204 and
        // 404 mean there is no release to offer.
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound)
        {
            return new UpdateCheck(null, "This is the newest version.");
        }

        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // A root that is not an object, or a "manifest" or "signature" that is missing or not a
        // string, gives null here instead of throwing.
        string? signed = root.ValueKind == JsonValueKind.Object
                      && root.TryGetProperty("manifest", out var m) && m.ValueKind == JsonValueKind.String
            ? m.GetString() : null;
        string? signature = root.ValueKind == JsonValueKind.Object
                         && root.TryGetProperty("signature", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString() : null;

        // Without a manifest there is nothing to verify, so the answer counts as no update. Only
        // Verify looks at the signature.
        if (signed is null)
        {
            return new UpdateCheck(null, "This is the newest version.");
        }

        // checked before any decision: a forged "update" must never tell the PC to download
        var release = UpdateManifest.Verify(signed, signature, _jwk);
        return Evaluate(release, current, channel);
    }

    /// <summary>Whether a checked release is one this app should take.</summary>
    public static UpdateCheck Evaluate(UpdateManifest release, SemVersion current, string channel = "stable")
    {
        // a release for another channel is not offered on this one
        if (release.Channel is not null && !string.Equals(release.Channel, channel, StringComparison.Ordinal))
        {
            // A release with no channel fits every channel. The comparison is ordinal, so "Stable"
            // does not match "stable".
            return new UpdateCheck(null, "This is the newest version.");
        }

        // An equal version is no update: release 2.1.0 against current 2.1.0 returns here.
        if (SemVersion.ComparePrecedence(release.Version, current) <= 0)
        {
            return new UpdateCheck(null, "This is the newest version.");
        }

        // Only a newer release reaches this check. With minimum 2.0.0, current 1.9.0 and release
        // 2.3.0, nothing is offered and the user is sent to the website.
        if (release.MinVersion is { } min && SemVersion.ComparePrecedence(current, min) < 0)
        {
            return new UpdateCheck(null,
                $"Version {release.Version} cannot be installed over {current}: download it from the website.");
        }

        return new UpdateCheck(release, $"Version {release.Version} is available.");
    }

    /// <summary>
    /// Downloads the new installer to <paramref name="folder"/> and verifies it against the signed manifest.
    /// The licence token authorises the download.
    /// </summary>
    /// <remarks>
    /// Trusting the signed manifest, not the download itself: an attacker who controls the response must not
    /// win by serving their own file. A file already there that matches is used without a new download.
    /// </remarks>
    public async Task<string> DownloadAsync(
        UpdateManifest release,
        string licenceToken,
        string folder,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(licenceToken);
        Directory.CreateDirectory(folder);

        // This is the same name as UpdateInstaller.ExeName. The helper accepts the installer only
        // under exactly this name, in the signed version's folder.
        var final = Path.Combine(folder, "KorgSetManager.exe");

        if (File.Exists(final) && await MatchesAsync(final, release, ct).ConfigureAwait(false))
        {
            progress?.Report(1);
            return final;
        }

        // Bytes land in the ".part" file, so the final name only ever receives a file that passed
        // MatchesAsync. The finally below removes the part file on any failure.
        var part = final + ".part";
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"{_base}/api/update/download/{Uri.EscapeDataString(release.Version.ToString())}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenceToken);

        // ResponseHeadersRead lets the status be checked before the body is read, and the body is
        // streamed instead of buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                                      .ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.PaymentRequired)
        {
            throw new UpdatesExpiredException();
        }

        if (!response.IsSuccessStatusCode)
        {
            var refusal = await DownloadRefusal(response, ct).ConfigureAwait(false);
            throw new InvalidOperationException(refusal);
        }

        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None,
                                                     bufferSize: 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // The size is checked before the write, so the part file never grows past the
                    // signed size. A release size of 0 throws on the first byte, before the
                    // division below.
                    if (total > release.Size)
                    {
                        throw new UpdateVerificationException("The download is larger than the release says. It was thrown away.");
                    }
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    // Progress is the fraction of the signed size received so far: 40,960 of
                    // 163,840 bytes reports 0.25.
                    progress?.Report((double)total / release.Size);
                }
            }

            // A body shorter than the signed size gets through the loop, and this size and SHA-256
            // check catches it. Both streams are already closed here, so the file can be hashed
            // and moved.
            if (!await MatchesAsync(part, release, ct).ConfigureAwait(false))
            {
                throw new UpdateVerificationException(
                    "The downloaded file does not match the signed release (size or SHA-256). It was thrown away.");
            }

            File.Move(part, final, overwrite: true);
            return final;
        }
        finally
        {
            if (File.Exists(part))
            {
                File.Delete(part);
            }
        }
    }

    /// <summary>
    /// The reason the server gave for refusing the download. A body without a message is ignored, and the
    /// HTTP status stands in its place.
    /// </summary>
    private static async Task<string> DownloadRefusal(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(message.GetString()))
            {
                return message.GetString()!.Trim();
            }
        }
        catch (JsonException)
        {
            // a refusal that is not JSON
        }

        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized   => "The server did not accept the licence of this PC for downloads. Activate the licence again.",
            HttpStatusCode.Forbidden      => "This licence can no longer download updates (it was revoked, refunded or deactivated).",
            HttpStatusCode.Gone           => "This version was withdrawn. Check for updates again later.",
            HttpStatusCode.TooManyRequests => "Too many downloads. Try again in an hour.",
            _                             => $"The update server answered {(int)response.StatusCode}.",
        };
    }

    /// <summary>Whether a file is the release, by size and by SHA-256 together.</summary>
    public static async Task<bool> MatchesAsync(
        string file,
        UpdateManifest release,
        CancellationToken ct = default)
    {
        var info = new FileInfo(file);
        // Size is checked first, so a file of the wrong length is refused without being hashed. A
        // missing file is no match.
        if (!info.Exists || info.Length != release.Size)
        {
            return false;
        }

        // hashed as a stream, so a large installer is not held in memory
        await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                bufferSize: 81920, FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);

        // Case is ignored, so a manifest hash in upper- or lowercase hex both match.
        return string.Equals(Convert.ToHexStringLower(hash), release.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
