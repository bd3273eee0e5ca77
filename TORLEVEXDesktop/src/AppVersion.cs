using System.Reflection;
using Semver;
using TORLEVEX.Engine.Updates;

namespace TORLEVEX.Desktop;

/// <summary>
/// The running build's version, from the assembly's
/// <c>InformationalVersion</c>, else from its assembly version.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Read once, the first time this type is used.
    /// </summary>
    public static SemVersion Current { get; } = Read();

    private static SemVersion Read()
    {
        Assembly assembly = typeof(AppVersion).Assembly;
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // A missing or unparseable informational version falls through to the assembly version.
        if (SemVersion.TryParse(informational, out SemVersion? parsed))
        {
            return parsed;
        }

        // Without an assembly version this reports 1.0.0.
        return SemVersion.FromVersion(assembly.GetName().Version ?? new Version(1, 0, 0));
    }
}
