/*
 * Looks for a keyboard model name inside a set folder's GLOBAL/SETUP.GBL and wraps the outcome in
 * a result record. Every path in the detector returns status Undetermined, and a profile is
 * attached only when exactly one listed code appears and the registry resolves it.
 * HasReliableModel and IsConfirmedMismatch therefore report true only for results built elsewhere
 * with ReliablyDetected status.
 */
namespace TORLEVEX.Core.KeyboardModel;

/// <summary>
/// Set klasöründen yalnız offline model ipucu tespiti.
/// </summary>
public static class KeyboardModelDetector
{
    /// <summary>
    /// GLOBAL/SETUP.GBL içinde tek bir model adı bulunursa onu ipucu olarak döner;
    /// sonuç her zaman doğrulanmamıştır, seçimi kullanıcı yapar.
    /// </summary>
    public static KeyboardModelDetectionResult DetectFromSetFolder(string setFolderPath)
    {
        if (string.IsNullOrWhiteSpace(setFolderPath) || !Directory.Exists(setFolderPath))
        {
            return new KeyboardModelDetectionResult(null, KeyboardModelDetectionStatus.Undetermined,
                "Папката не съществува или не е достъпна.");
        }

        string setup = Path.Combine(setFolderPath, "GLOBAL", "SETUP.GBL");
        if (File.Exists(setup))
        {
            try
            {
                var bytes = File.ReadAllBytes(setup);
                // Files shorter than 16 bytes are skipped and get the generic result at the end.
                if (bytes.Length >= 16)
                {
                    // ASCII decoding turns non-ASCII bytes into '?', so binary content can still
                    // be searched as text.
                    string ascii = System.Text.Encoding.ASCII.GetString(bytes);
                    var found = new List<string>();
                    foreach (var code in new[] { "PA4X", "PA1000", "PA700", "PA900", "PA600", "PA3X", "PA2X", "PA1X", "PA800", "PA500", "PA300" })
                    {
                        // The lookarounds reject codes glued to letters, digits, underscore,
                        // hyphen or dot, so "XPA700" or "PA4X-OS" do not count, while "pa700"
                        // does.
                        if (System.Text.RegularExpressions.Regex.IsMatch(ascii, @"(?<![A-Za-z0-9_\-\.])" + code + @"(?![A-Za-z0-9_\-\.])", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            found.Add(code);
                        }
                    }
                    // Two different codes, for example PA700 and PA900 together, yield no profile.
                    if (found.Count > 1)
                    {
                        // Conflicting metadata — user must pick a working model
                        return new KeyboardModelDetectionResult(null, KeyboardModelDetectionStatus.Undetermined,
                            "Открити са противоречиви данни за модела в системните файлове. Изберете работещ модел.");
                    }
                    else if (found.Count == 1)
                    {
                        var profile = TORLEVEX.Core.KeyboardModel.KeyboardModelRegistry.FindProfile(found[0]);
                        if (profile is not null)
                        {
                            // Even a single clear hit stays Undetermined, leaving the choice to
                            // the user.
                            return new KeyboardModelDetectionResult(profile, KeyboardModelDetectionStatus.Undetermined,
                                $"Model-name hint {profile.FamilyCode} in GLOBAL/SETUP.GBL."
                                + " File signature is unverified.");
                        }
                    }
                }
            }
            catch
            {
                // Dosya okunamadı, detection yok.
            }
        }

        // Reached when the file is missing, too short, unreadable, has no hits, or names a code
        // the registry cannot resolve.
        return new KeyboardModelDetectionResult(null, KeyboardModelDetectionStatus.Undetermined,
            "Изберете работещ модел");
    }

}

/// <summary>Offline model tespitinin sonucu.</summary>
public sealed record KeyboardModelDetectionResult(
    KeyboardModelProfile? Profile,
    KeyboardModelDetectionStatus Status,
    string Message)
{
    /// <summary>
    /// HasReliableModel is evaluated first and checks Profile for null, which backs the
    /// null-forgiving access.
    /// </summary>
    public bool IsConfirmedMismatch(string selectedFamily) =>
        HasReliableModel
        && !string.Equals(Profile!.FamilyCode, selectedFamily, StringComparison.OrdinalIgnoreCase);

    public bool HasReliableModel =>
        Status == KeyboardModelDetectionStatus.ReliablyDetected && Profile is not null;
}
