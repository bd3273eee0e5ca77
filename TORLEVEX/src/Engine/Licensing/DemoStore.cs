using System.IO;

namespace TORLEVEX.Engine.Licensing;

/// <summary>
/// The demo copies on the real machine. Two places are used and not one:
///
/// PRIMARY (per machine, reachable for everyone who uses the PC): <c>%ProgramData%\KorgSetManager</c>
/// and <c>%AppData%\KorgSetManager</c>; both are written, and the first usable one is read.
///
/// SECONDARY (per user): the registry <c>HKCU\Software\KorgSetManager</c> where it works,
/// and <c>%LocalAppData%\KorgSetManager</c>. What it is meant to resist is deleting the
/// PRIMARY copy on its own, which would otherwise rewind the demo. Nothing here makes
/// removing the copies impossible: anything that can be removed can also be created back,
/// and nothing here pretends otherwise.
///
/// The content is JSON whatever the file's extension.
/// </summary>
public sealed class DemoStore : IDemoStore
{
    /// <summary>The per-user place for the demo record on Windows.</summary>
    private const string RegistryPath = @"Software\KorgSetManager";

    /// <summary>The value under that path that holds the record.</summary>
    private const string RegistryValue = "DemoState";

    private readonly string[] _primaryFiles;
    private readonly string[] _mirrorFiles;
    private readonly bool _useRegistry;

    /// <param name="file">Overrides both copies with one file alone, so tests can be run.</param>
    public DemoStore(string? file = null)
    {
        if (file is not null)
        {
            // In test mode there is no mirror and no registry, so ReadMirror always returns null.
            _primaryFiles = new[] { file };
            _mirrorFiles = Array.Empty<string>();
            _useRegistry = false;
            return;
        }

        // The order matters: reads take the first usable file, so the ProgramData copy wins over
        // the roaming one.
        _primaryFiles = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "KorgSetManager", "demo.dat"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "KorgSetManager", "demo.json"),
        };
        _mirrorFiles = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "KorgSetManager", "state.dat"),
        };
        _useRegistry = OperatingSystem.IsWindows();
    }

    /// <summary>The copy from the first location that has a usable one.</summary>
    public string? ReadPrimary() => FirstFile(_primaryFiles);

    /// <summary>
    /// Every primary file is written, not just the first.
    /// </summary>
    public void WritePrimary(string text) => WriteFiles(_primaryFiles, text);

    /// <summary>The registry first, then the user's copy: the mirror that survives best.</summary>
    public string? ReadMirror() => (_useRegistry ? ReadRegistry() : null) ?? FirstFile(_mirrorFiles);

    public void WriteMirror(string text)
    {
        if (_useRegistry)
        {
            // A registry failure is swallowed so that the file mirror below is still written.
            try { WriteRegistry(text); }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
        }

        WriteFiles(_mirrorFiles, text);
    }

    private static string? FirstFile(string[] files)
    {
        foreach (var f in files)
        {
            try
            {
                if (File.Exists(f))
                {
                    var t = File.ReadAllText(f);
                    // An empty file is skipped and the next location is tried.
                    if (t.Length > 0)
                    {
                        return t;
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        return null;
    }

    /// <summary>
    /// Every location gets the copy, even when one of them fails, so a location that is
    /// denied to a limited account does not stop the others from carrying the record.
    /// </summary>
    private static void WriteFiles(string[] files, string text)
    {
        foreach (var f in files)
        {
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(f))!;
                // This is checked before CreateDirectory so that the access rule is only added to
                // a directory this call actually created.
                bool created = !Directory.Exists(dir);
                Directory.CreateDirectory(dir);
                if (created)
                {
                    TryShareWithAllUsers(dir);
                }

                // Temporary first and a move after, so no one reads half a copy.
                var tmp = f + ".tmp";
                // The temporary file sits beside the target, so the move stays within the one
                // folder.
                File.WriteAllText(tmp, text);
                File.Move(tmp, f, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// A folder created under ProgramData does not by default let every other account
    /// change the files that one account wrote there.
    ///
    /// Only directories this program created are changed, only where they are under
    /// CommonApplicationData, and only by adding a rule to the ones already there: Modify
    /// for Users, inherited by the files and folders inside. Whatever fails here is ignored,
    /// and none of it stops the PC from running.
    /// </summary>
    private static void TryShareWithAllUsers(string dir)
    {
        try
        {
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // A case-insensitive prefix match, so a directory outside ProgramData never has its
            // rules changed.
            if (!dir.StartsWith(common, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var info = new DirectoryInfo(dir);
            var acl = info.GetAccessControl();
            var users = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(users,
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
            or PlatformNotSupportedException or System.Security.SecurityException) { }
    }

#pragma warning disable CA1416 // ReadRegistry and WriteRegistry only run on Windows (see _useRegistry).
    private static string? ReadRegistry()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath);
            // A value of any type other than a string reads as null and is treated as an absent
            // copy.
            return key?.GetValue(RegistryValue) as string;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or IOException) { return null; }
    }

    private static void WriteRegistry(string text)
    {
        // CreateSubKey opens the key or creates it. Anything it throws is caught in WriteMirror.
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath);
        key.SetValue(RegistryValue, text);
    }
#pragma warning restore CA1416
}
