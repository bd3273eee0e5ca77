/*
 * Keeps a rolling plain-text log under the data root's logs folder, written by one background
 * thread so callers never wait on disk. Info, Warn and Error format a timestamped line and offer
 * it to a bounded queue. Loop joins whatever is queued into one append, trimming the file first
 * once it passes MaxBytes. Flush only polls the queue count for about a second, so a batch already
 * taken may still be unwritten.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace TORLEVEX.App;

/// <summary>Continuous operational log of TORLEVEX itself. <see cref="App.CrashFolder"/>.</summary>
public static class AppLog
{
    /// <summary>
    /// Checked before each append, so the file can grow to this size plus one batch before
    /// TrimOldest cuts it back.
    /// </summary>
    private const int MaxBytes = 1500000;
    private const int KeepBytes = 800000;

    private static readonly object Gate = new();
    private static readonly BlockingCollection<string> Queue = new(2000);
    private static Thread? _writer;

    public static string CrashFolder => Path.Combine(AppSettings.DataRoot(Environment.SpecialFolder.LocalApplicationData), "logs");
    public static string FilePath => Path.Combine(CrashFolder, "app.log");

    public static void StartRun()
    {
        try
        {
            Directory.CreateDirectory(CrashFolder);
            File.Delete(FilePath);
            File.Delete(FilePath + ".prev");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        EnsureWriter();
        Version? version = typeof(AppLog).Assembly.GetName().Version;
        Info("app", $"start Korg Set Manager {version} Windows {Environment.OSVersion.Version} .NET {Environment.Version}");
    }

    public static void Info(string area, string message) => Add("INFO", area, message);
    public static void Warn(string area, string message) => Add("WARN", area, message);
    public static void Error(string area, string message, Exception? ex = null)
        => Add("ERROR", area, ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    /// <summary>Waits briefly until writer flushes pending lines (before crash report).</summary>
    public static void Flush()
    {
        for (int i = 0; i < 40 && Queue.Count > 0; i++)
        {
            Thread.Sleep(25);
        }
    }

    private static void Add(string level, string area, string message)
    {
        EnsureWriter();
        // Carriage returns are dropped and each continuation line is indented four spaces, so only
        // the first line of an entry starts with a timestamp.
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} [{area}] {message.Replace("\r", "").Replace("\n", "\n    ")}\n";
        // bounded: při přetížení se řádek zahodí, log nesmí blokovat aplikaci
        Queue.TryAdd(line);
    }

    private static void EnsureWriter()
    {
        if (_writer is not null)
        {
            return;
        }
        // The second check under Gate stops two concurrent first callers from each starting a
        // writer thread.
        lock (Gate)
        {
            if (_writer is not null)
            {
                return;
            }
            _writer = new Thread(Loop) {IsBackground = true, Name = "AppLog", Priority = ThreadPriority.BelowNormal};
            _writer.Start();
        }
    }

    private static void Loop()
    {
        foreach (string first in Queue.GetConsumingEnumerable())
        {
            StringBuilder batch = new(first);
            // A burst of queued lines costs one file append instead of one per line.
            while (Queue.TryTake(out string? next))
            {
                batch.Append(next);
            }
            try
            {
                Directory.CreateDirectory(CrashFolder);
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                {
                    TrimOldest();
                }
                File.AppendAllText(FilePath, batch.ToString());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Keeps last <see cref="KeepBytes"/> bytes of log (beginning is pruned at newline).</summary>
    private static void TrimOldest()
    {
        byte[] all = File.ReadAllBytes(FilePath);
        int cut = Math.Max(0, all.Length - KeepBytes);
        // A 1,600,000-byte file starts at cut 800,000 and moves forward to the next newline, so
        // the kept tail begins on a whole line; with no later newline, nothing is kept.
        while (cut < all.Length && all[cut] != (byte)'\n')
        {
            cut++;
        }
        File.WriteAllBytes(FilePath, all[Math.Min(cut + 1, all.Length)..]);
    }
}
