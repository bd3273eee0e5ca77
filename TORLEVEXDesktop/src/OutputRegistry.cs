using System.Collections.Generic;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>
/// The program's one record of the SETs it made itself (working copies and new SETs), kept in
/// outputs.json so a working copy can still be changed in place after a restart.
/// </summary>
public static class OutputRegistry
{
    private const string FileName = "outputs.json";

    private static readonly OwnOutputs Own = new(AppFiles.Read<List<OwnOutput>>(FileName));

    /// <summary>True when <paramref name="root"/> is a SET this program made, still as it was made.</summary>
    public static bool Contains(string root) => Own.Contains(root);

    /// <summary>Remember a SET this program made; true when the record changed (and was saved).</summary>
    public static bool Add(string root)
    {
        if (!Own.Add(root)) return false;
        AppFiles.Write(FileName, Own.Entries);
        return true;
    }
}
