namespace TORLEVEX.App.Audio;

/// <summary>One GM program number (0..127) on its bank's wire.</summary>
/// <param name="DrumKit">True when the program is a drum kit.</param>
/// <param name="Program">GM program number.</param>
/// <param name="Family">Free-text category for the menu.</param>
/// <param name="Basis">How the mapping was established.</param>
public sealed record GmMapping(bool DrumKit, int Program, string Family, GmBasis Basis)
{
    /// <summary>
    /// Optional and settable only in an object initializer, since the positional constructor
    /// doesn't take it; otherwise it stays null.
    /// </summary>
    public string? ListModel { get; init; }

    /// <summary>True when the basis lies outside the established kinds.</summary>
    public bool Guessed => (int)Basis is < 0 or > 2;
}
