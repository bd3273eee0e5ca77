namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// What the licence is worth, decided once: a closed set because the program gate must have one answer per state.
/// A record for the value semantics the project standardises on.
/// </summary>
public abstract record LicenceState
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so the gate sees exactly
    /// three states.
    /// </summary>
    private LicenceState() { }

    /// <summary>The demo: no licence file at all, which is normal and needs no explanation.</summary>
    public sealed record Demo : LicenceState
    {
        public override string ToString() => "Demo";
    }

    /// <summary>A licence that verified; <c>Name</c> shows in the title so two copies are distinguishable.</summary>
    public sealed record Licensed(string? Name, DateTimeOffset UpdatesUntil, LicencePayload Payload, string Token)
        : LicenceState
    {
        /// <summary>
        /// A missing name falls back to the subject, so the title always shows an owner.
        /// </summary>
        public override string ToString()
            => $"Licensed ({Name ?? Payload.Subject}, updates until {UpdatesUntil:yyyy-MM-dd})";
    }

    /// <summary>
    /// A licence that does not verify, with the user's reason in English.
    /// <paramref name="RenewableToken"/> is the verified token when only its dates fail: exactly what
    /// <see cref="LicenceRefresh"/> exists for.
    /// </summary>
    public sealed record Invalid(string Reason, string? RenewableToken = null) : LicenceState
    {
        public override string ToString() => "Invalid: " + Reason;
    }

    public bool IsLicensed => this is Licensed;
}
