namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// What a verified licence token says, read by <see cref="LicenceToken.ParsePayload"/> from the JSON keys
/// v, kind, sub, machine, plan, issued, updatesUntil, name and exp.
/// </summary>
/// <param name="Subject">The owner the licence server knows (the account or the serial's buyer).</param>
/// <param name="Machine">The hash of the PC the licence is for, lower-case hex.</param>
/// <param name="Expires">When the token must be renewed online; <c>null</c> for an older licence server.</param>
public sealed record LicencePayload(int Version, string Kind, string Subject, string Machine, string Plan,
    DateTimeOffset Issued, DateTimeOffset UpdatesUntil, string? Name, DateTimeOffset? Expires);
