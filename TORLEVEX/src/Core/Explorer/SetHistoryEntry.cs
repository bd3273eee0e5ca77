using System;
using System.IO;

namespace TORLEVEX.Core.Explorer;

/// <summary>
/// One recently loaded library folder for the Explorer/Browser toolbar History.
/// </summary>
public sealed record SetHistoryEntry(
    string Path,
    string Name,
    DateTime LastLoadedTime,
    bool Exists = true)
{
    /// <summary>
    /// Canonical absolute path for de-duplication (full path, no trailing
    /// separator).
    /// </summary>
    public string NormalizedPath =>
        System.IO.Path.GetFullPath(this.Path).TrimEnd('\\', '/');
}
