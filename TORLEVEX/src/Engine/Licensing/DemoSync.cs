using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// Fixes the start of the demo with the date the server records for this PC.
///
/// NOTHING GUARANTEES HONESTY. The date comes from the address the program is pointed at,
/// and the administrator controls that address through the system settings or a certificate
/// that intercepts traffic: no signature here changes that, and a date is not proof of
/// anything in any case. Kept as what it is, not sold as a trust mechanism.
///
/// If the server does not answer (see <see cref="DemoTrial.AdoptStart"/> for the rest) the
/// 48-hour demo starts normally, on the machine's own clock, and nothing changes about that
/// path. This is not certificate pinning and it does not claim to be: it adopts the date
/// from an HTTPS reply.
/// </summary>
public static class DemoSync
{
    /// <summary>How long the program waits for the server before going ahead on its own.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Asks the server (POST /api/demo/start) to create this machine's demo record the
    /// first time and to report what was recorded, and hands the date to
    /// <paramref name="adopt"/>, normally <see cref="LicenceGate.AdoptServerDemoStart"/>,
    /// which only accepts a start earlier than the one on file.
    ///
    /// Returns whether a date was adopted. Every failure - no connection, HTTP error, a
    /// reply that is not what is expected, a timeout - returns false and lets the demo run
    /// on the machine's own clock.
    /// <paramref name="http"/> is injected so the tests have no real network dependency.
    /// </summary>
    /// <param name="machineRaw">This PC's machine fingerprint - the same one a licence is bound to.</param>
    public static async Task<bool> RunAsync(HttpClient http, string baseUrl, string machineRaw,
        Func<DateTimeOffset, bool> adopt, CancellationToken ct = default)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(baseUrl.TrimEnd('/') + "/api/demo/start",
                new { machineRaw }, ct).ConfigureAwait(false);
            // Any non-success status adopts nothing.
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            // The reply must be an object whose firstSeen is a string date. A date with no offset
            // is read as UTC (AssumeUniversal).
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("firstSeen", out var first)
                || first.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(first.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            {
                return false;
            }

            return adopt(date);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // TaskCanceledException covers both the HttpClient timeout and cancellation through
            // ct. Any other exception type propagates.
            return false;
        }
    }
}
