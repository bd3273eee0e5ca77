using TORLEVEX.App;

namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// The licence file of this PC: the token as the server signed it. What it is worth is decided by
/// <see cref="LicenceToken.Verify"/> on every read, so the file itself proves nothing.
/// </summary>
public sealed class LicenceStore
{
    private readonly string _file;

    /// <param name="file">Another file than <see cref="DefaultFile"/>, so tests never touch this PC's licence.</param>
    public LicenceStore(string? file = null)
    {
        _file = file ?? DefaultFile;
    }

    /// <summary>The licence file in the program's local data folder.</summary>
    private static string DefaultFile => Path.Combine(AppSettings.DataRoot(Environment.SpecialFolder.LocalApplicationData), "licence.token");

    /// <summary>The stored licence, verified: no file is the demo. Never throws, because the gate reads it bare.</summary>
    public LicenceState Load()
    {
        string? token;
        try
        {
            token = File.Exists(_file) ? File.ReadAllText(_file) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new LicenceState.Invalid("The licence file on this PC cannot be read: " + e.Message);
        }

        return Verify(token);
    }

    /// <summary>
    /// Verifies a token and keeps it only when it is a licence for this PC, so a token that does not
    /// verify never replaces a good licence. Returns what the token is worth.
    /// </summary>
    public LicenceState Save(string token)
    {
        var state = Verify(token);
        if (state is not LicenceState.Licensed)
        {
            return state;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        // Temporary first and a move after, so the gate never reads half a licence.
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, token.Trim());
        File.Move(tmp, _file, overwrite: true);
        return state;
    }

    /// <summary>Removes the licence file: this PC is a demo afterwards.</summary>
    public void Delete()
    {
        if (File.Exists(_file))
        {
            File.Delete(_file);
        }
    }

    private static LicenceState Verify(string? token)
        => LicenceToken.Verify(token,
            LicenceKeys.IsDevKey ? LicenceKeys.DevLicencePublicKeyJwk : LicenceKeys.LicencePublicKeyJwk,
            MachineId.ThisHash);
}
