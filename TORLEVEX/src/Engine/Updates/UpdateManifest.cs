using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Semver;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Engine.Updates;

/// <summary>The answer of an update check: the release to offer, or none, and the text for the user.</summary>
public sealed record UpdateCheck(UpdateManifest? Release, string Message);

/// <summary>The release information, or the downloaded file, does not carry the publisher's signature.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>The server refused the download because the free-update period of this licence is over.</summary>
public sealed class UpdatesExpiredException()
    : Exception("The free updates of this licence have ended. The program keeps working; a newer version needs a new licence.");

/// <summary>
/// A release as the publisher signed it: the manifest is JSON text
/// (<c>{"version", "channel"?, "minVersion"?, "size", "sha256"}</c>) and the signature is the base64url
/// P-256 signature of its UTF-8 bytes. <see cref="Verify"/> makes one from a signed answer and keeps
/// both strings, which the update helper verifies again before it installs anything.
/// </summary>
public sealed partial record UpdateManifest(SemVersion Version, string? Channel, SemVersion? MinVersion, long Size, string Sha256)
{
    /// <summary>The manifest text exactly as verified, kept so the update helper can verify it again.</summary>
    public string? SignedManifest { get; init; }

    /// <summary>The signature exactly as verified.</summary>
    public string? Signature { get; init; }

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Hex64();

    /// <summary>Checks the signature first and reads the manifest after; throws <see cref="UpdateVerificationException"/> on any failure.</summary>
    public static UpdateManifest Verify(string? signed, string? signature, string publicJwk)
    {
        if (string.IsNullOrEmpty(signed) || string.IsNullOrEmpty(signature))
        {
            throw new UpdateVerificationException("The release information has no signature.");
        }

        var bytes = Encoding.UTF8.GetBytes(signed);
        if (EcdsaJwk.Bytes(signature) is not { } sig || !EcdsaJwk.Verify(bytes, sig, publicJwk))
        {
            throw new UpdateVerificationException("The signature of the release information is not valid.");
        }

        try
        {
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && SemVersion.TryParse(Text(root, "version"), SemVersionStyles.Strict, out var version)
                && Text(root, "sha256") is { } sha && Hex64().IsMatch(sha)
                && root.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number
                && size.TryGetInt64(out var bytesLong) && bytesLong > 0)
            {
                SemVersion? min = null;
                if (Text(root, "minVersion") is { } minText
                    && !SemVersion.TryParse(minText, SemVersionStyles.Strict, out min))
                {
                    throw new UpdateVerificationException("The release information is not readable.");
                }

                return new UpdateManifest(version, Text(root, "channel"), min, bytesLong, sha.ToLowerInvariant())
                {
                    SignedManifest = signed,
                    Signature = signature,
                };
            }
        }
        catch (JsonException)
        {
        }

        throw new UpdateVerificationException("The release information is not readable.");
    }

    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
