using Microsoft.Win32;

namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// What the licence names is this PC: the Windows <c>MachineGuid</c> read-only, hashed with a salt, so the
/// licence server never sees the GUID and the GUID never has to leave the machine. A disk serial would break
/// someone's licence on a hardware change; this one changes for nobody's cable swap.
/// </summary>
public static class MachineId
{
    /// <summary>The namespace inside the hash: the same GUID under another product yields another value.</summary>
    private const string Salt = "KorgSetManager|machine|v1|";
    /// <summary>
    /// Lazy reads the registry once per process; with the default mode the value is built once even
    /// under concurrent first use.
    /// </summary>
    private static readonly Lazy<string> Cached = new(() => FromGuid(ReadMachineGuid(), Environment.MachineName));

    /// <summary>Lower-case hex, 64 digits; stable for the life of the Windows installation.</summary>
    public static string Raw => Cached.Value;

    /// <summary>The salted hash, the form a licence names.</summary>
    public static string ThisHash => Hash(Raw);

    // BCL-first: System.Convert.ToHexStringLower + System.Security.Cryptography.SHA256.

    public static string Hash(string raw)
        => System.Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw)));

    /// <summary>
    /// Pure, for tests: the GUID when there is one, else the name, so a machine with no readable GUID still has
    /// a stable identity rather than an empty one; a missing name too falls back to the constant namespace.
    /// </summary>
    public static string FromGuid(string? machineGuid, string? machineName)
    {
        // The GUID is lowered and the name upper-cased, so case differences between reads keep the
        // same hash; the prefixes keep a name apart from a GUID of the same text.
        var basis = string.IsNullOrWhiteSpace(machineGuid)
            ? "name:" + (machineName ?? "").Trim().ToUpperInvariant()
            : "guid:" + machineGuid.Trim().ToLowerInvariant();
        return Hash(Salt + basis);
    }

    /// <summary>The first eight hex digits, split by a dash, for the licence panel; the identity, not a secret.</summary>
    public static string Short(string hash) => hash.Length < 8 ? hash : hash[..4] + "-" + hash[4..8];

    /// <summary>
    /// Null on a locked-down machine: a null GUID still yields a stable identity (the name), never a throw,
    /// and the wording in the licence panel says so rather than blaming the user.
    /// </summary>
    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is opened so a 32-bit process reads the same key as a 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            // Only these exceptions become null; any other still propagates.
            return null;
        }
    }
}
