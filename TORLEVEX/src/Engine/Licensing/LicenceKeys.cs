namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// The public keys the client trusts. They are PUBLIC keys - the private ones live on
/// the licence server and never reach a program.
///
/// A licence token is the proof of buying the program: a program that decides whether it is
/// paid for must decide with a key the user cannot swap on the PC, or tampering with it
/// would be easier than buying. Licence tokens and update information are signed with
/// independent key pairs.
/// </summary>
public static class LicenceKeys
{
    /// <summary>Base URL of the licence server when no override is set.</summary>
    public const string DefaultBaseUrl = "https://licences.example";

    /// <summary>
    /// Override of the licence server base URL, for a developer or for a restructured deployment.
    /// The connection is always HTTPS; an override never accepts another scheme.
    /// </summary>
    public const string BaseUrlVariable = "TORLEVEX_LICENCE_URL";

    /// <summary>
    /// Whether the keys in use are intended for development or for production.
    /// </summary>
    public const bool IsDevKey = false;

    /// <summary>Development key for licence tokens.</summary>
    public const string DevLicencePublicKeyJwk = "{\"kty\":\"EC\",\"crv\":\"P-256\",\"x\":\"rfFpP89GoHQ2Lp0C3nxhl69raxL89XEBjmNWvlt_CH8\",\"y\":\"6eGeFP87Yu5x2PsI7bdB_mLs6OCi_7F95vqjZu6NSww\"}";

    /// <summary>Development key for the update information.</summary>
    public const string DevUpdatePublicKeyJwk = "{\"kty\":\"EC\",\"crv\":\"P-256\",\"x\":\"8pnEc_i-XlukhRbEHz2EhqP74CZ5iKhpf_RPOfNVm00\",\"y\":\"pxmD8ODfMsoP7JF8W-U0rR8Sii_0GWp9k3aryCvBH-Y\"}";

    /// <summary>
    /// The key of the server that signs LICENCE TOKENS.
    /// Distinct from the update key but with the same format: an independent key pair, rather
    /// than one shared between two meanings, so that compromising one never implies the other.
    /// </summary>
    public const string LicencePublicKeyJwk = "{\"kty\":\"EC\",\"crv\":\"P-256\",\"x\":\"kcJBCRUK3yIOahKsSKYWSgkgiZ0MDgA9bGeziT9fuLc\",\"y\":\"SYoJl4Noq7u9rMBcMm10TMPbSHnsQ7Xlproqisvkwgc\"}";

    /// <summary>
    /// Base URL of the licence server: the HTTPS override from <see cref="BaseUrlVariable"/>
    /// when it is valid, otherwise <see cref="DefaultBaseUrl"/>.
    /// </summary>
    public static string BaseUrl => NormalizeOverride(Environment.GetEnvironmentVariable(BaseUrlVariable)) ?? DefaultBaseUrl;

        /// <summary>
        /// The normalized URL when it is an HTTPS address, otherwise <c>null</c>.
        /// </summary>
        public static string? NormalizeOverride(string? url)
        {
            // NormalizeBaseUrl also accepts http, so this check is what turns an http override
            // into a fallback to DefaultBaseUrl.
            var normalized = NormalizeBaseUrl(url);
            return normalized is null || !normalized.StartsWith("https://", StringComparison.Ordinal)
                ? null
                : normalized;
        }

        /// <summary>
        /// Normalizes a URL entered as a base address: scheme, host and path are kept, the query and
        /// fragment are dropped, surrounding spaces and any trailing slash are removed.
        /// Returns <c>null</c> for anything that is not an absolute http/https URL, so a mistyped
        /// address is refused at entry time instead of hanging for the whole connection timeout.
        /// </summary>
        public static string? NormalizeBaseUrl(string? url)
        {
            // Surrounding spaces are trimmed before parsing, and a relative address is refused.
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u))
            {
                return null;
            }

            // Any other absolute scheme, such as file or ftp, is refused.
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)
            {
                return null;
            }

            return u.GetLeftPart(UriPartial.Path).TrimEnd('/');
        }

    /// <summary>
    /// Verification key of the server that signs the update information. Same format as the
    /// licence key.
    /// </summary>
    public const string UpdatePublicKeyJwk = "{\"kty\":\"EC\",\"crv\":\"P-256\",\"x\":\"8DswaOkastiVa3I2aPz-tdkWcMlO19CIaTSqT2i8vFk\",\"y\":\"pXteqfmygPaR56huS_g1ku9dJmV1B05oJILKLQ5DeiQ\"}";
}
