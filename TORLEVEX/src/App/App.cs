using System.IO;

namespace TORLEVEX.App;

public static class App
{
    /// <summary>Crash report folder — next to manager settings, always writable for current user.</summary>
    public static string CrashFolder => AppLog.CrashFolder;

    /// <summary>
    /// Writes diagnostic file after crash. Never throws on I/O problems — problems
    /// while saving crash cannot cause another exception, which could cascade to main application.
    /// Returns path to file, or <c>null</c> when it cannot be written.
    /// </summary>
    public static string? WriteCrashReport(Exception ex, string where)
    {
        // Logged before writing the file, so the log has the entry even if the report cannot be
        // written.
        AppLog.Error("crash", where, ex);
        try
        {
            Directory.CreateDirectory(CrashFolder);
            // Names have one-second resolution; two crashes in the same second write to the same
            // file.
            string path = Path.Combine(CrashFolder, $"crash_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            Version? version = typeof(App).Assembly.GetName().Version;
            File.WriteAllText(path,
                $"Korg Set Manager {version}\r\n"
                    + $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {where}\r\n"
                    + $"Windows {Environment.OSVersion.Version}  .NET {Environment.Version}  "
                    + $"{(Environment.Is64BitProcess ? "x64" : "x86")}\r\n"
                    + $"Program folder {AppContext.BaseDirectory}\r\n\r\n"
                    + ex + "\r\n");
            return path;
        }
        catch (Exception ioEx) when (ioEx is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
