using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// The answer of the licence server to a check: whether the licence is still good,
/// why not if it isn't, and a fresh token if the server sent one.
/// </summary>
public sealed record LicenceCheck(bool Valid, string? Reason, string? Token)
{
    public override string ToString() => Valid ? "valid" : "invalid: " + Reason;
}

/// <summary>
/// Talks to the licence server: activates a serial number or an account on this PC,
/// deactivates a PC again, and checks from time to time whether a licence is still
/// good. The default client gives up after <see cref="DefaultTimeout"/>, so a slow
/// internet connection can never freeze the program.
/// </summary>
public sealed class ActivationClient
{
    /// <summary>
    /// Applied only by CreateDefault. An HttpClient passed to the constructor keeps whatever
    /// timeout it already has.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    /// <summary>The text to show the user when there is no internet connection.</summary>
    public const string OfflineMessage =
        "The licence server cannot be reached. Check the internet connection and try again. " +
        "Without internet, ask support for an offline token and paste it under " +
        "\"Offline token\".";

    /// <summary>
    /// Web defaults write camelCase names, so Body.Serial goes out as "serial". Null fields are
    /// left out entirely, so an account activation sends no serial and a serial activation sends no
    /// password.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _http;

    public ActivationClient(HttpClient http, string baseUrl)
    {
        _http = http;
        // Paths are appended with a leading '/', so a trailing slash here would otherwise produce
        // "//api/...".
        BaseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>A client that uses <see cref="LicenceKeys.BaseUrl"/>.</summary>
    public static ActivationClient CreateDefault() =>
        new(new HttpClient { Timeout = DefaultTimeout }, LicenceKeys.BaseUrl);

    public string BaseUrl { get; }

    // --- the calls ------------------------------------------------------------

    /// <summary>Activates this PC with a serial number.</summary>
    public Task<ActivationResult> ActivateWithSerialAsync(string serial, string? name, string? email,
        CancellationToken ct = default)
    {
        // Validation and the request both use the normalized form, so the server never receives
        // the user's raw spelling.
        var normal = SerialNumber.Normalize(serial);
        if (!SerialNumber.IsValid(normal))
        {
            // Rejected locally without any request, so Offline is false and no connection is
            // needed to see this message.
            return Task.FromResult(new ActivationResult(
                false, null, "invalid_serial",
                "That is not a serial number. It looks like TORLEVEX-XXXX-XXXX-XXXX-XXXX (no 0, O, 1 or I).",
                false));
        }
        return PostAsync("/api/licence/activate",
            new Body(Serial: normal, Email: Blank(email, 254), Name: Blank(name, 100)), ct);
    }

    /// <summary>Activates this PC with e-mail and password.</summary>
    public Task<ActivationResult> ActivateWithAccountAsync(string email, string password,
        CancellationToken ct = default)
    {
        // The e-mail may not be blank, but a password of only spaces is accepted and sent
        // untrimmed.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
        {
            return Task.FromResult(new ActivationResult(
                false, null, "invalid_credentials", "Enter the e-mail and password of your account.", false));
        }
        // This uses the same endpoint as serial activation. The two differ only in which fields
        // are present in the JSON.
        return PostAsync("/api/licence/activate",
            new Body(Email: Blank(email, 254), Password: password), ct);
    }

    /// <summary>
    /// Frees this PC again: afterwards the same licence can be used on another PC.
    /// </summary>
    public async Task<ActivationResult> DeactivateAsync(string token, CancellationToken ct = default)
    {
        // A cancellation through ct is not caught and reaches the caller. Only transport failures
        // and timeouts become "offline".
        try
        {
            using var response = await _http.PostAsJsonAsync(
                BaseUrl + "/api/licence/deactivate",
                new { token },
                Json, ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return new ActivationResult(true, null, null,
                    "This PC was deactivated. The licence can now be used on another PC.", false);
            }
            var (code, serverMessage) = await ReadError(response, ct).ConfigureAwait(false);
            // Counted as success, with the code kept, so callers can drop the local token just as
            // after a real deactivation.
            if (code == "invalid_token")
            {
                // the licence is already gone on the server - the same outcome as deactivating
                // it, so the token may be dropped locally as well
                return new ActivationResult(true, null, code,
                    "The server no longer knew this activation. The licence was removed from this PC.",
                    false);
            }
            return new ActivationResult(false, null, code, serverMessage, false);
        }
        catch (Exception ex) when (IsOffline(ex, ct))
        {
            // This is the only kind of failure with Offline set to true.
            return new ActivationResult(false, null, "offline", OfflineMessage, true);
        }
    }

    /// <summary>
    /// Asks whether the token is still good - and gets a fresh one back if the server
    /// sends one. Returns null when the server could not be reached or gave no clear
    /// answer; the caller then keeps the old token.
    /// </summary>
    public async Task<LicenceCheck?> CheckAsync(string token, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(
                BaseUrl + "/api/licence/check",
                new { token },
                Json, ct).ConfigureAwait(false);

            // Any non-success status, including server errors, is not a verdict. Returning null
            // keeps the caller on the old token instead of treating the licence as invalid.
            if (!response.IsSuccessStatusCode)
            {
                return null;                       // unclear answer - not a decision
            }
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = document.RootElement;
            // "valid" must be a JSON boolean. A string such as "true", or a missing field, gives
            // null rather than a guess.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("valid", out var validElement)
                || validElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return null;
            }
            var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString()
                : null;
            var fresh = root.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString()
                : null;
            return new LicenceCheck(validElement.GetBoolean(), reason, fresh);
        }
        catch (Exception ex) when (IsOffline(ex, ct) || ex is JsonException)
        {
            // An unparsable body is treated like an unreachable server: no answer, not "invalid".
            return null;
        }
    }

    /// <summary>The server's answer "this licence must not be used on this PC any more".</summary>
    public static bool MustForget(string? reason) =>
        reason == "revoked"
        || reason == "refunded"
        || reason == "deactivated";

    private async Task<ActivationResult> PostAsync(string path, Body payload, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(BaseUrl + path, payload, Json, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                // A success status is not enough. Without a string "token" in the body the result
                // is "bad_answer" and Ok stays false.
                var token = await ReadString(response, "token", ct).ConfigureAwait(false);
                return token is null
                    ? new ActivationResult(false, null, "bad_answer",
                        "The licence server sent an answer this program does not understand. Try again later.", false)
                    : new ActivationResult(true, token, null, "Activated.", false);
            }
            var (code, serverMessage) = await ReadError(response, ct).ConfigureAwait(false);
            return new ActivationResult(false, null, code, serverMessage, false);
        }
        catch (Exception ex) when (IsOffline(ex, ct))
        {
            return new ActivationResult(false, null, "offline", OfflineMessage, true);
        }
    }

    // --- message for the customer -----------------------------------------------

    /// <summary>
    /// Turns a machine-readable error code into something a customer can read. The
    /// message the server sent is preferred when there is one - it is already clear.
    /// </summary>
    public static string MessageFor(string? code, string? serverMessage)
    {
        // A non-blank server text always wins, even for known codes. The built-in texts below
        // appear only when the server sent none.
        if (!string.IsNullOrWhiteSpace(serverMessage))
        {
            return serverMessage.Trim();
        }
        return code switch
        {
            "invalid_serial" =>
                "This serial number is not known. Check it letter by letter (no 0, O, 1 or I).",
            "serial_already_used_on_other_machine" =>
                "This serial number is already used on another PC. Deactivate it there first, or contact support.",
            "invalid_credentials" =>
                "The e-mail or password is not right.",
            "no_licence_on_account" =>
                "This account has no licence yet. Buy a licence, then activate again.",
            "machine_limit_reached" =>
                "This licence is already active on as many PCs as it allows. Deactivate another PC first.",
            "move_limit_reached" =>
                "This licence was moved to other PCs too often lately. Try again later, or contact support.",
            "rate_limited" =>
                "Too many tries. Wait a few minutes and try again.",
            _ => "The licence server refused the request.",
        };
    }

    // --- plumbing -------------------------------------------------------------

    private static async Task<(string? Code, string? Message)> ReadError(HttpResponseMessage response, CancellationToken ct)
    {
        string? code = null;
        string? message = null;
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // A body that is not a JSON object leaves both code and message null, just like
            // unreadable JSON.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                {
                    code = e.GetString();
                }
                if (document.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                {
                    message = m.GetString();
                }
            }
        }
        catch (JsonException)
        {
            // no readable answer - fall back on the HTTP status alone
        }
        // A code from the body takes priority. The 429 status is used only when the body named no
        // error.
        if (code is null && response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            code = "rate_limited";
        }
        // The last fallback is the bare status, for example 503 becomes "http_503", which
        // MessageFor maps to the generic refusal text.
        code ??= "http_" + ((int)response.StatusCode);
        return (code, MessageFor(code, message));
    }

    private static async Task<string?> ReadString(HttpResponseMessage response, string name, CancellationToken ct)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty(name, out var v)
                   && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // "server not reachable". Two cases:
    // * HttpRequestException - TLS certificate, DNS, no route, refused connection
    // * TaskCanceledException that is NOT the program's own cancellation token but a timeout
    private static bool IsOffline(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException
        || (ex is TaskCanceledException && !ct.IsCancellationRequested);

    /// <summary>
    /// Blank or null input becomes null, so the field is left out of the request. Otherwise the
    /// text is trimmed and cut to max characters, for example a 120-character name keeps its first
    /// 100.
    /// </summary>
    private static string? Blank(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }
        var t = s.Trim();
        return t.Length <= max ? t : t.Substring(0, max);
    }

    /// <summary>
    /// The inputs of one activation. The machine ID and the name of the PC are read
    /// once and cannot be changed afterwards.
    /// </summary>
    private sealed record Body
    {
        /// <summary>
        /// Arguments left out stay null and are therefore not serialized.
        /// </summary>
        public Body(string? Serial = null, string? Email = null, string? Password = null, string? Name = null)
        {
            this.Serial = Serial;
            this.Email = Email;
            this.Password = Password;
            this.Name = Name;
            Machine = MachineId.Raw;
            // Falls back to "PC" so MachineName is never null or blank in the request, and it is
            // capped at 100 characters like the user's name.
            MachineName = Blank(Environment.MachineName, 100) ?? "PC";
        }

        public string? Serial { get; init; }
        public string? Email { get; init; }
        public string? Password { get; init; }
        public string? Name { get; init; }
        public string Machine { get; }
        public string MachineName { get; }

        /// <summary>
        /// This replaces the record's generated ToString, which would list every property including
        /// Password, e-mail and serial. Only the kind of activation is named.
        /// </summary>
        public override string ToString() => Serial is null ? "activation by account" : "activation by serial";
    }
}
