using System.Globalization;
using TORLEVEX.App;

namespace TORLEVEX.Engine.Licensing;

/// <summary>How a licence refresh ended, and the server's reason when it gave one.</summary>
public sealed record RefreshResult(RefreshOutcome Outcome, string? Reason = null);

/// <summary>
/// The licence check at start: asks the server about the stored token, keeps a renewed one and drops one
/// the server says must not be used any more. Without an answer nothing changes.
/// </summary>
public static class LicenceRefresh
{
    /// <summary>How often a licence that is not yet due for renewal is still confirmed online.</summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromDays(1);

    /// <summary>The time of the last answered check, beside the licence file.</summary>
    public static string DefaultStampFile => Path.Combine(AppSettings.DataRoot(Environment.SpecialFolder.LocalApplicationData), "licence-check.txt");

    /// <summary>
    /// Runs one refresh. <paramref name="check"/> asks the server (normally <see cref="ActivationClient.CheckAsync"/>)
    /// and returns <c>null</c> when there is no answer.
    /// </summary>
    public static async Task<RefreshResult> RunAsync(LicenceStore store, Func<string, Task<LicenceCheck?>> check,
        string stampFile, DateTimeOffset now)
    {
        var state = store.Load();
        // Only a licence, or one whose dates alone fail, has a token worth showing the server.
        var token = state switch
        {
            LicenceState.Licensed l => l.Token,
            LicenceState.Invalid { RenewableToken: { } t } => t,
            _ => null,
        };
        if (token is null)
        {
            return new RefreshResult(RefreshOutcome.NotDue);
        }

        if (state is LicenceState.Licensed licensed && !LicenceToken.RenewalDue(licensed.Payload, now)
            && LastCheck(stampFile) is { } last && now - last < CheckEvery && now >= last)
        {
            return new RefreshResult(RefreshOutcome.NotDue);
        }

        var answer = await check(token).ConfigureAwait(false);
        if (answer is null)
        {
            return new RefreshResult(RefreshOutcome.Offline);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(stampFile))!);
        File.WriteAllText(stampFile, now.ToString("O", CultureInfo.InvariantCulture));

        if (answer.Valid)
        {
            // A fresh token is kept only when it verifies; otherwise the old one stays as it is.
            return !string.IsNullOrWhiteSpace(answer.Token) && store.Save(answer.Token) is LicenceState.Licensed
                ? new RefreshResult(RefreshOutcome.Renewed)
                : new RefreshResult(RefreshOutcome.Confirmed);
        }

        if (ActivationClient.MustForget(answer.Reason))
        {
            store.Delete();
            return new RefreshResult(RefreshOutcome.Revoked, answer.Reason);
        }

        // Any other refusal keeps the token: the offline grace of the licence decides.
        return new RefreshResult(RefreshOutcome.NotConfirmed, answer.Reason);
    }

    private static DateTimeOffset? LastCheck(string stampFile)
        => File.Exists(stampFile) && DateTimeOffset.TryParse(File.ReadAllText(stampFile).Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var last) ? last : null;
}
