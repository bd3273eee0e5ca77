using System.Buffers.Text;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// A signed licence: two Base64Url segments, <c>payload.signature</c>, the signature is ECDSA P-256 (JWS ES256)
/// of the payload bytes. Written against the website rather than agreed in prose, so the fixtures pin it.
/// </summary>
public static partial class LicenceToken
{
    /// <summary>The licence format this build reads; nothing newer is understood.</summary>
    public const int CurrentVersion = 1;

    /// <summary>How long a licence still runs after its expiry date, with no internet at all.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(60);

    /// <summary>The last week before expiry in which a renewal is worth trying.</summary>
    public static readonly TimeSpan RenewBefore = TimeSpan.FromDays(7);

    /// <summary>A licence issued fractionally in the future is just the author's clock being close; more than a day is a complaint.</summary>
    public static readonly TimeSpan ClockSlack = TimeSpan.FromDays(1);

    /// <summary>A signed licence, however large, is a few KB; a megabyte is not one, and must not be parsed.</summary>
    private const int MaxTokenLength = 8 * 1024;

    public const string ExpiredReason = "The licence must be renewed online. "
        + "Connect this PC to the internet and start the program again (it renews by itself), or ask support for an offline token.";
    public const string ClockReason = "The date of this PC is earlier than the date the licence was issued. "
        + "Set the correct date and time, then start the program again.";
    public const string NoExpiryReason = "This licence is from an older licence server. "
        + "Activate this PC again with your serial number or account.";

    /// <summary>
    /// Whether a licence is due for renewal, judged from its payload; unknown is "renew while there is a network".
    /// Inside <see cref="RenewBefore"/> of expiry, which is where the server's own clause starts renewing.
    /// </summary>
    public static bool RenewalDue(LicencePayload payload, DateTimeOffset now)
        => payload.Expires is not { } expires || now >= expires - RenewBefore;

    /// <summary>The machine hash is 64 hex digits; pinned as a pattern of its own, source-generated like the rest.</summary>
    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Hex64();

    /// <param name="token">What is on disk; <c>null</c> or empty is the demo, which is not an error.</param>
    /// <param name="publicJwk">The licence server's key as JWK; <c>null</c> means this build has not been given one yet.</param>
    /// <param name="machineHash">This PC's hash; a licence for another PC is refused.</param>
    /// <param name="now">Injected so the rules are testable; <c>null</c> means now.</param>
    public static LicenceState Verify(string? token, string? publicJwk, string machineHash, DateTimeOffset? now = null)
    {
        // Whitespace-only counts as no licence too, so a blank file on disk yields the demo rather
        // than an error.
        if (string.IsNullOrWhiteSpace(token))
            return new LicenceState.Demo();
        token = token.Trim();
        // The length is checked after trimming and before any decoding, so an oversized file is
        // refused without Base64 or JSON work.
        if (token.Length > MaxTokenLength)
            return new LicenceState.Invalid("The licence is not in the right format.");

        // The key is checked before the token's shape, so a build with no key reports that
        // whatever the token holds.
        var key = EcdsaJwk.Parse(publicJwk);
        if (key is null)
            return new LicenceState.Invalid("This build has no licence key yet (development build).");

        // Exactly one dot is accepted: "a.b.c" splits into three parts and "abc" into one, and
        // both are refused.
        var parts = token.Split('.');
        if (parts.Length != 2)
            return new LicenceState.Invalid("The licence is not in the right format.");
        var payloadBytes = EcdsaJwk.Bytes(parts[0]);
        var signature = EcdsaJwk.Bytes(parts[1]);
        if (payloadBytes is null || signature is null)
            return new LicenceState.Invalid("The licence is not in the right format.");

        // The signature is checked before parsing, so nothing in the payload is read unless it
        // verified.
        if (!EcdsaJwk.Verify(payloadBytes, signature, publicJwk!))
            return new LicenceState.Invalid("The licence signature is not valid (the licence was changed or is not from us).");

        var payload = ParsePayload(payloadBytes, out var why);
        if (payload is null)
            return new LicenceState.Invalid(why ?? "The licence is not in the right format.");

        // Compared ignoring case because the payload's machine is lowered while machineHash comes
        // from the caller as is.
        if (!string.Equals(payload.Machine, machineHash, StringComparison.OrdinalIgnoreCase))
            return new LicenceState.Invalid("This licence belongs to another PC. Activate this PC with your serial number or account.");

        // Example: issued 10 June 00:00 with a day of slack; now 9 June 06:00 passes, 8 June 23:00
        // gets the clock message.
        var current = now ?? DateTimeOffset.UtcNow;
        // A payload with no expiry comes from an old server; it is accepted for no time at all. Renewal replaces it.
        if (payload.Expires is not { } expires)
            return new LicenceState.Invalid(NoExpiryReason, token);
        // The clock check comes before the expiry check, so a PC dated before issue gets the date
        // message, not the renewal one.
        if (current < payload.Issued - ClockSlack)
            return new LicenceState.Invalid(ClockReason, token);
        // Example: expires 1 March 00:00 with 60 days of grace; still licensed up to and including
        // 30 April 00:00, refused after.
        if (current > expires + OfflineGrace)
            return new LicenceState.Invalid(ExpiredReason, token);

        // Inside the grace period this is still Licensed; whether to renew is judged separately by
        // RenewalDue.
        return new LicenceState.Licensed(payload.Name, payload.UpdatesUntil, payload, token);
    }

    /// <summary>
    /// The payload, read strictly: a future <c>v</c> is refused even if the rest parses, so a newer server's
    /// licence never silently becomes "works on this build"; an unknown <c>kind</c> parses and is refused by
    /// the gate rather than here, so the message can differ.
    /// </summary>
    public static LicencePayload? ParsePayload(byte[] json, out string? why)
    {
        // why is left null only when a payload is returned.
        why = null;
        try
        {
            // Malformed JSON throws JsonException, which is caught below as a format error.
            var root = JsonDocument.Parse(json).RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            { why = "The licence is not in the right format."; return null; }

            // The version must be a JSON number equal to CurrentVersion; a missing v, a string "1"
            // or a 2 are all refused alike.
            if (root.TryGetProperty("v", out var vElem) && vElem.ValueKind == JsonValueKind.Number
                && vElem.TryGetInt32(out var version) && version == CurrentVersion)
            { }
            else { why = "This licence was made for another version of the program."; return null; }

            // Str yields null for a missing or non-string property, so a number here reads as
            // absent.
            var kind = Str(root, "kind");
            var sub = Str(root, "sub");
            var machine = Str(root, "machine");
            var plan = Str(root, "plan");
            if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(plan))
            { why = "The licence is not in the right format."; return null; }
            if (string.IsNullOrWhiteSpace(sub))
            { why = "The licence has no owner."; return null; }
            if (machine is null || !Hex64().IsMatch(machine))
            { why = "The licence names no PC."; return null; }
            // issued and updatesUntil are required; exp is optional, but unreadable if present
            // means refused.
            if (!Date(Str(root, "issued"), out var issued) || !Date(Str(root, "updatesUntil"), out var until))
            { why = "The licence dates are not readable."; return null; }
            DateTimeOffset? expires = null;
            // A missing or non-string exp stays null, so Verify answers with NoExpiryReason.
            if (Str(root, "exp") is { } expText)
            {
                if (!Date(expText, out var parsed))
                { why = "The licence dates are not readable."; return null; }
                expires = parsed;
            }

            var name = Str(root, "name");
            // The machine is lowered so the stored form matches the lower-case hex of ThisHash.
            return new LicencePayload(version, kind, sub, machine.ToLowerInvariant(), plan, issued, until,
                string.IsNullOrWhiteSpace(name) ? null : name.Trim(), expires);
        }
        catch (JsonException)
        {
            why = "The licence is not in the right format.";
            return null;
        }
    }

    /// <summary>The compact form: payload and signature as Base64Url, joined by a dot.</summary>
    public static string Encode(byte[] payload, byte[] signature)
        => Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signature);

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Always UTC. A licence with no zone would read as whatever the verifying PC's zone is, which would make
    /// "expires 2027-06-01" a moving target and flip verdicts by timezone.
    /// </summary>
    private static bool Date(string? text, out DateTimeOffset value)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
}
