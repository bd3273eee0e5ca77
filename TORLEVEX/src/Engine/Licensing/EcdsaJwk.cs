using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// Checking an ECDSA signature whose only form of the key is a JWK, the format every WebCrypto-
/// based client in this project produces (P-256, 64-byte signature). Used by the licence
/// token and by the signed metadata of an update check. .NET cannot import a JWK directly
/// (ImportFromPem/ImportSubjectPublicKeyInfo only), so this builds the ECParameters.
///
/// Nothing here fails by throwing: whatever would have raised is reported as "does not
/// check out", and whoever did ask gets the same answer either way - and deliberately so,
/// because telling the two apart would say where to attack.
/// </summary>
public static class EcdsaJwk
{
    /// <summary>P-256 coordinate length in bytes.</summary>
    private const int CoordinateBytes = 32;

    /// <summary>Size of the signature in r||s form for P-256.</summary>
    public const int SignatureBytes = 64;

    /// <summary>
    /// The P-256 key in these parameters, or <c>null</c> when the JWK does not describe one:
    /// a different kty or crv, a missing part or one that is not base64url.
    /// </summary>
    public static ECParameters? Parse(string? jwk)
    {
        if (string.IsNullOrWhiteSpace(jwk))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(jwk);
            var e = doc.RootElement;
            if (e.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // These are exact, case-sensitive comparisons: "ec" or "P256" are rejected.
            if (Text(e, "kty") != "EC" || Text(e, "crv") != "P-256")
            {
                return null;
            }

            var x = Bytes(Text(e, "x"));
            var y = Bytes(Text(e, "y"));
            // Each coordinate must be exactly 32 bytes, so an encoder that drops leading zero
            // bytes produces a key that is refused.
            if (x is null || x.Length != CoordinateBytes || y is null || y.Length != CoordinateBytes)
            {
                return null;
            }

            // Only Q is set and no D, so these parameters can verify but never sign.
            return new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = x, Y = y },
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether <paramref name="signature"/> authenticates <paramref name="data"/> against the
    /// public key in <paramref name="jwk"/>. Only true together, all of them.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, string? jwk)
    {
        // 64 bytes is r and s at 32 each. The length is checked first, so a wrong-size signature
        // never gets as far as parsing the JWK.
        if (signature.Length != SignatureBytes || Parse(jwk) is not { } p)
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create(p);
            // IEEE P1363 is the fixed r||s form that WebCrypto produces, not DER.
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Base64url -> bytes, tolerating the "=" padding some encoders keep.</summary>
    public static byte[]? Bytes(string? base64Url)
    {
        if (string.IsNullOrEmpty(base64Url))
        {
            return null;
        }

        try
        {
            // The padding is trimmed before decoding, so "AQ==" and "AQ" both decode to the single
            // byte 0x01.
            return Base64Url.DecodeFromChars(base64Url.TrimEnd('=').AsSpan());
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
