namespace TORLEVEX.Engine.Licensing;

/// <summary>How a licence refresh ended.</summary>
public enum RefreshOutcome
{
    NotDue,
    Offline,
    Renewed,
    Confirmed,
    Revoked,
    NotConfirmed
}
