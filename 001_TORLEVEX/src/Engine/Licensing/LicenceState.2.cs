namespace TORLEVEX.Engine.Licensing;

/// <summary>Where a demo computation opens its evidence from.</summary>
public interface IDemoStore
{
    /// <summary>Null when the record is missing or unusable.</summary>
    string? ReadPrimary();

    /// <summary>Raises when the write cannot be made good.</summary>
    void WritePrimary(string text);

    /// <summary>
    /// Mirror copy of the record, read and written apart from the primary.
    /// </summary>
    string? ReadMirror();

    void WriteMirror(string text);
}

/// <summary>Current licence state and a way to refresh it.</summary>
public interface ILicenceGate
{
    LicenceState State { get; }

    /// <summary>
    /// Refresh returns nothing; read State afterwards to see its effect.
    /// </summary>
    void Refresh();
}

/// <summary>How a licence refresh ended.</summary>
public enum RefreshOutcome
{
    NotDue,
    Offline,
    Renewed,
    Confirmed,
    Forgotten,
    NotConfirmed
}
