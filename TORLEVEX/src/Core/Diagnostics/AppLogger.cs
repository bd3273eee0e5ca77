using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace TORLEVEX.Core.Diagnostics
{
    /// <summary>
    /// A single immutable log event.
    /// </summary>
    public sealed record LogEntry(
        LogLevel Level,
        string Category,
        string Message,
        Exception? Exception,
        DateTime Timestamp,
        long SequenceNumber);

    /// <summary>
    /// Thread-safe asynchronous file logger with strict path sanitization.
    /// </summary>
    public static class AppLogger
    {
        /// <summary>
        /// Guards the queue, _lastAssignedSequence, _inFlightSequence and failure tracking; flush
        /// waiters block on this monitor and are woken by PulseAll.
        /// </summary>
        private static readonly object _queueLock = new object();
        private static readonly object _configLock = new object();
        private static string? _customLogDirectory;
        /// <summary>
        /// Public const, so its value is copied into callers at compile time; changing it needs
        /// them rebuilt.
        /// </summary>
        public const int MaxQueueCapacity = 2048;

        /// <summary>
        /// Cap on the number of failed sequence ids tracked for post-flush reporting.
        /// When exceeded the oldest ids are trimmed and tracked in
        /// <see cref="_failedTrackingTrimmedUpTo"/> so a post-flush failure report can be
        /// annotated as indicative once tracking has been trimmed past the queue window.
        /// </summary>
        private const int MaxTrackedFailures = 4096;

        private static readonly Queue<LogEntry> _queue = new Queue<LogEntry>();
        /// <summary>
        /// Auto-reset, so several Set calls before the writer wakes fold into one wake-up; the
        /// writer drains the whole queue per wake to make up for this.
        /// </summary>
        private static readonly AutoResetEvent _enqueueSignal = new AutoResetEvent(false);
        private static readonly Thread _writerThread;

        /// <summary>
        /// Starts at 0 and is pre-incremented, so the first entry gets 1 and 0 stays free as the
        /// "nothing in flight" marker.
        /// </summary>
        private static long _lastAssignedSequence;

        /// <summary>
        /// Sequence number of the entry currently being handled by the writer (written
        /// successfully or failed), or <c>0</c> when none is in flight. Together with the
        /// queue contents this lets <see cref="FlushWithOutcome"/> determine exactly which
        /// entries were handled.
        /// </summary>
        private static long _inFlightSequence;

        private static long _writtenCount;
        private static long _droppedCount;
        private static long _failedCount;

        /// <summary>
        /// Entries logged re-entrantly on the writer thread itself while it is writing.
        /// Such entries are discarded to avoid any possibility of a deadlock or unbounded
        /// recursion on the writer thread.
        /// </summary>
        private static long _suppressedRecursiveCount;

        /// <summary>
        /// Sequence numbers of entries whose synchronous write permanently failed during the
        /// current logger session (valid only within the bounded live-queue window).
        /// </summary>
        private static readonly SortedSet<long> _failedSequences = new SortedSet<long>();

        /// <summary>
        /// Highest sequence number that may have been dropped from <see cref="_failedSequences"/>
        /// because the tracking set exceeded <see cref="MaxTrackedFailures"/>, so a
        /// post-flush report can be annotated rather than claimed precise beyond that window.
        /// </summary>
        private static long _failedTrackingTrimmedUpTo;

        /// <summary>
        /// Per thread, so only logging from the writer thread while it writes is suppressed; other
        /// threads keep enqueuing during a write.
        /// </summary>
        [ThreadStatic]
        private static bool _isWritingOnThisThread;

        /// <summary>
        /// Test-only seam: atomically intercepts writes instead of touching the real file.
        /// </summary>
        private static Action<string, string>? _testWriterOverride;

        /// <summary>
        /// Test-only seam: overrides the clock used for daily-file naming and entry
        /// timestamps, so rollover and sequencing are testable deterministically.
        /// </summary>
        private static Func<DateTime>? _testClockOverride;

        // Destination Scrubbing Regex: Matches Windows user paths (e.g. C:/Users/Name/...)
        // Uses named capture groups for drive/root/user plus an optional file:// prefix and an
        // optional trailing rest-of-path (path suffix after the user folder), so e.g.
        // "C:/Users/Name/Documents/KORG/foo.torlevex" sanitizes to "C:/Users/[USER]/Documents/KORG/foo.torlevex"
        // instead of leaving ".../foo.torlevex" with the original username intact.
        private static readonly Regex WindowsUserPathRegex = new Regex(
            @"(?<file>file:///)?(?<drive>[A-Za-z]):[\\/](?<root>Users|Потребители|Documents and Settings)[\\/](?<user>[^\\/\r\n""'<>|:*?]+?)(?=[\\/]|[""'<>|\r\n]|$)(?<rest>(?:[\\/][^\\/\r\n""'<>|:*?]*)*)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Destination Scrubbing Regex: Matches Unix user paths (e.g. /home/username/...). The
        // lookbehind/boundary requirements prevent re-tokenizing "/home/[USER]/..." (which
        // would contain another "/home/[USER]") or an absolute path already in the pattern's
        // failure domain.
        private static readonly Regex UnixUserRegex = new Regex(
            @"(?<![\w.\-:/])/home/[^/\r\n""' ]+",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Optional configuration overriding the default local log directory. Mutation and
        /// snapshotting are serialized by <c>_configLock</c> so the writer thread never
        /// observes a half-published value mid-update.
        /// </summary>
        public static string? CustomLogDirectory
        {
            get { lock (_configLock) { return _customLogDirectory; } }
            set { lock (_configLock) { _customLogDirectory = value; } }
        }

        /// <summary>
        /// Test-only seam: intercepts writes with (absolutePath, content) instead of
        /// touching the real file system. Fully supported but only meaningful to tests.
        /// </summary>
        public static Action<string, string>? TestWriterOverride
        {
            get => System.Threading.Volatile.Read(ref _testWriterOverride);
            set => System.Threading.Volatile.Write(ref _testWriterOverride, value);
        }

        /// <summary>
        /// Test-only seam: returns the clock used for daily-file naming and entry
        /// timestamps instead of <see cref="DateTime.Now"/>, so rollover and sequencing
        /// are testable deterministically.
        /// </summary>
        public static Func<DateTime>? TestClockOverride
        {
            get => System.Threading.Volatile.Read(ref _testClockOverride);
            set => System.Threading.Volatile.Write(ref _testClockOverride, value);
        }

        /// <summary>The current time, honoring <see cref="TestClockOverride"/>.</summary>
        private static DateTime Now => TestClockOverride?.Invoke() ?? DateTime.Now;

        /// <summary>
        /// Runs on first use of AppLogger. The thread is a background thread, so it does not keep
        /// the process alive; entries still queued at exit are lost unless a flush ran first.
        /// </summary>
        static AppLogger()
        {
            _writerThread = new Thread(WriterLoop)
            {
                IsBackground = true,
                Name = "TORLEVEX.AppLogger.Writer",
                Priority = ThreadPriority.BelowNormal
            };
            _writerThread.Start();
        }

        /// <summary>
        /// Resolves the effective log directory path dynamically.
        /// </summary>
        public static string GetEffectiveLogDirectory()
        {
            // Read once so the check and the return see the same value even if another thread
            // changes it.
            string? configDir = CustomLogDirectory;
            if (!string.IsNullOrWhiteSpace(configDir))
            {
                return configDir!;
            }

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(localAppData))
            {
                // Falls back to the temp folder when no local application data folder is
                // available.
                localAppData = Path.GetTempPath();
            }
            return Path.Combine(localAppData, "KorgSetManager", "logs");
        }

        /// <summary>
        /// Daily log file name for a given local date: "korgsetstudio_yyyy-MM-dd.log".
        /// </summary>
        public static string GetDailyLogFileName(DateTime date)
            => $"korgsetstudio_{date:yyyy-MM-dd}.log";

        /// <inheritdoc cref="CurrentLogFilePath"/>
        public static string LogFilePath => Path.Combine(GetEffectiveLogDirectory(), GetDailyLogFileName(Now));

        /// <summary>
        /// Absolute path of today's log file, computed dynamically from the current
        /// clock, so a long-running session crossing local-date midnight reports the
        /// new day's file.
        /// </summary>
        public static string CurrentLogFilePath => LogFilePath;

        /// <summary>Number of events waiting in the queue (excludes the one currently being written).</summary>
        public static int QueuedCount
        {
            get { lock (_queueLock) { return _queue.Count; } }
        }

        /// <summary>Lifetime count of events successfully persisted by the background writer.</summary>
        public static long WrittenCount => Interlocked.Read(ref _writtenCount);

        /// <summary>Lifetime count of events dropped because the queue exceeded its bounded capacity.</summary>
        public static long DroppedCount => Interlocked.Read(ref _droppedCount);

        /// <summary>Lifetime count of events whose synchronous write failed.</summary>
        public static long FailedCount => Interlocked.Read(ref _failedCount);

        /// <summary>Lifetime count of events discarded because they were logged re-entrantly on the writer thread.</summary>
        public static long SuppressedRecursiveCount => Interlocked.Read(ref _suppressedRecursiveCount);

        /// <summary>
        /// Redacts system user profile folders from paths.
        /// </summary>
        public static string SanitizeText(string? input)
        {
            // Null and empty both come back as an empty string, never null.
            if (string.IsNullOrEmpty(input)) return string.Empty;
            try
            {
                // Pass 1: Specialized pattern replacing Users/Documents and Settings names with [USER].
                // Normalizes the slash style (/ for file:// forms, \ otherwise) and keeps the path
                // suffix after the user folder (e.g. "/Documents/KORG/foo.torlevex"), so disk letter
                // and file:// prefixes are preserved while the username is redacted.
                string step1 = WindowsUserPathRegex.Replace(input, m =>
                {
                    char sep = m.Groups["file"].Success ? '/' : '\\';
                    string rest = m.Groups["rest"].Value.Replace('\\', sep).Replace('/', sep);
                    return $"{m.Groups["file"].Value}{m.Groups["drive"].Value}:{sep}{m.Groups["root"].Value}{sep}[USER]{rest}";
                });

                // Pass 2: Replace the actual system user profile directory if found in logs.
                // Run this second to avoid partial string replacement errors.
                try
                {
                    string actual = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    // Length > 3 skips a bare drive root such as "C:\", which would otherwise
                    // rewrite the start of every path on that drive.
                    if (!string.IsNullOrWhiteSpace(actual) && actual.Length > 3)
                    {
                        // Both the native backslash form and the forward-slash form are replaced.
                        string[] variations = new[] { actual, actual.Replace('\\', '/') };
                        foreach (string pathStr in variations)
                        {
                            // The lookahead needs a separator, whitespace, quote or end of text
                            // after the profile path, so a longer folder name that only starts
                            // with it is left alone.
                            step1 = Regex.Replace(step1, Regex.Escape(pathStr) + @"(?=[\\/]|[\s""']|$)", "%USERPROFILE%", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        }
                    }
                }
                catch { }

                // Pass 3: Handle remaining Unix slash forms - /home/username/...
                return UnixUserRegex.Replace(step1, "/home/[USER]");
            }
            catch
            {
                return input;
            }
        }

        public static void Info(string message) => EnqueueEntry(LogLevel.Info, "General", message, null);
        public static void Info(string category, string message) => EnqueueEntry(LogLevel.Info, category, message, null);

        public static void Warning(string message) => EnqueueEntry(LogLevel.Warning, "General", message, null);
        public static void Warning(string category, string message) => EnqueueEntry(LogLevel.Warning, category, message, null);

        public static void Error(string message, Exception? ex = null) => EnqueueEntry(LogLevel.Error, "General", message, ex);
        public static void Error(string category, string message, Exception? ex = null) => EnqueueEntry(LogLevel.Error, category, message, ex);

        private static void EnqueueEntry(LogLevel level, string category, string message, Exception? ex)
        {
            try
            {
                // Entries logged re-entrantly while the writer thread is writing are
                // discarded and counted, so the writer can never deadlock or recurse.
                if (_isWritingOnThisThread)
                {
                    Interlocked.Increment(ref _suppressedRecursiveCount);
                    return;
                }

                // Taken outside the lock, so with concurrent callers a higher sequence number can
                // carry a slightly earlier timestamp.
                DateTime ts = Now;

                lock (_queueLock)
                {
                    // Drops the oldest entries. A dropped entry falls below the completion
                    // frontier, so a flush counts it as handled even though it was never written;
                    // only DroppedCount records it.
                    while (_queue.Count >= MaxQueueCapacity)
                    {
                        _queue.Dequeue();
                        Interlocked.Increment(ref _droppedCount);
                    }

                    long seq = ++_lastAssignedSequence;
                    // Null category and message are replaced here, so FormatEntry never sees null
                    // for either.
                    _queue.Enqueue(new LogEntry(level, category ?? "General", message ?? string.Empty, ex, ts, seq));
                    // Wakes flush waiters so they re-check the frontier.
                    Monitor.PulseAll(_queueLock);
                }

                _enqueueSignal.Set();
            }
            catch
            {
                // Logging must never throw into the host app — swallow everything.
            }
        }

        private static void WriterLoop()
        {
            while (true)
            {
                try
                {
                    // The 200 ms timeout re-checks the queue even when no signal arrives, so a
                    // missed Set delays writing by at most that long.
                    _enqueueSignal.WaitOne(200);

                    LogEntry entry;
                    while (true)
                    {
                        lock (_queueLock)
                        {
                            if (_queue.Count == 0)
                            {
                                break;
                            }
                            // Dequeue and record it in-flight atomically under the same
                            // lock, so a concurrent flush never observes an entry that
                            // has been removed from the queue but not yet handled.
                            entry = _queue.Dequeue();
                            // Set under the same lock as the dequeue, so CompletionFrontierLocked
                            // never sees a gap between the queue head and the in-flight entry.
                            _inFlightSequence = entry.SequenceNumber;
                        }

                        // Write outside the lock. Per-entry failure is recorded against
                        // the entry's own sequence number.
                        bool writeOk = TryWriteEntry(entry);

                        lock (_queueLock)
                        {
                            if (writeOk)
                            {
                                // Interlocked even under the lock, because the public counters
                                // read these fields without taking it.
                                Interlocked.Increment(ref _writtenCount);
                            }
                            else
                            {
                                Interlocked.Increment(ref _failedCount);
                                _failedSequences.Add(entry.SequenceNumber);
                                // Evicts the lowest ids first. For example, the 4097th tracked
                                // failure removes the smallest id and raises
                                // _failedTrackingTrimmedUpTo to at least that id.
                                while (_failedSequences.Count > MaxTrackedFailures)
                                {
                                    long evicted = _failedSequences.Min;
                                    _failedSequences.Remove(evicted);
                                    _failedTrackingTrimmedUpTo = Math.Max(_failedTrackingTrimmedUpTo, evicted);
                                }
                            }
                            // Cleared only after the counters and failure set are updated, so a
                            // flush woken here sees this entry's outcome.
                            _inFlightSequence = 0; // this entry is permanently handled
                            Monitor.PulseAll(_queueLock);
                        }
                    }
                }
                catch
                {
                    // Keep the writer thread alive, but never leave an entry looking
                    // permanently in-flight: a stuck _inFlightSequence would make every
                    // later flush time out even though the queue had drained.
                    lock (_queueLock)
                    {
                        _inFlightSequence = 0;
                        Monitor.PulseAll(_queueLock);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one entry. Returns whether the write itself succeeded — the caller
        /// is responsible for updating <see cref="_failedCount"/> based on this result.
        /// </summary>
        private static bool TryWriteEntry(LogEntry entry)
        {
            // Set before formatting, so any AppLogger call made during formatting or the write on
            // this thread, including from a test writer override, is suppressed instead of queued.
            _isWritingOnThisThread = true;
            try
            {
                string formatted = FormatEntry(entry);

                string dirPath = GetEffectiveLogDirectory();
                // Resolve the destination from the entry's own timestamp (rather than
                // today's name) so an entry queued before local-date midnight is still
                // appended to the day it was logged on, not silently rolled into the next.
                string filePath = Path.Combine(dirPath, GetDailyLogFileName(entry.Timestamp));

                // Read once into a local so a concurrent reset to null cannot take effect between
                // the check and the call.
                Action<string, string>? overrideWriter = TestWriterOverride;
                if (overrideWriter != null)
                {
                    overrideWriter.Invoke(filePath, formatted);
                    // A test writer that returns counts as written; if it throws, the entry counts
                    // as failed.
                    return true;
                }

                string? dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    // Runs on every write, so a log directory deleted mid-session is created
                    // again.
                    Directory.CreateDirectory(dir);
                }

                // Opens, appends and closes the file for each entry; the file is created if it
                // does not exist.
                File.AppendAllText(filePath, formatted);
                return true;
            }
            catch
            {
                // Cannot log failure itself safely from within the writer thread.
                return false;
            }
            finally
            {
                _isWritingOnThisThread = false;
            }
        }

        private static string FormatEntry(LogEntry entry)
        {
            string lvlString = entry.Level switch
            {
                LogLevel.Info => "[INFO]",
                LogLevel.Warning => "[WARN]",
                LogLevel.Error => "[ERROR]",
                _ => "[DIAG]"
            };

            // Only the message and exception text go through SanitizeText; the category is written
            // as given.
            string text = $"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff} {lvlString} [{entry.Category}] {SanitizeText(entry.Message)}";

            if (entry.Exception != null)
            {
                string exMsg = SanitizeText(entry.Exception.Message);
                string exStack = SanitizeText(entry.Exception.StackTrace ?? string.Empty);
                text += $"{Environment.NewLine}  Exception: {entry.Exception.GetType().FullName}: {exMsg}";
                if (!string.IsNullOrWhiteSpace(exStack))
                {
                    // Indents each stack line by two spaces. Only Environment.NewLine separators
                    // get the indent.
                    text += $"{Environment.NewLine}  StackTrace:{Environment.NewLine}  " + exStack.Replace(Environment.NewLine, Environment.NewLine + "  ");
                }
            }

            return text + Environment.NewLine;
        }

        /// <summary>
        /// Highest sequence number such that every entry with a sequence <= this value has
        /// been handled by the writer (written or failed). Caller must hold <c>_queueLock</c>.
        /// </summary>
        private static long CompletionFrontierLocked()
        {
            // Queue order matches sequence order, so everything below the in-flight entry or the
            // queue head has been handled (written, failed or dropped). For example, with 7 in
            // flight the frontier is 6; with nothing in flight and head 10 it is 9; with an empty
            // queue it is the last assigned id.
            if (_inFlightSequence != 0)
            {
                return _inFlightSequence - 1;
            }
            if (_queue.Count > 0)
            {
                return _queue.Peek().SequenceNumber - 1;
            }
            return _lastAssignedSequence;
        }

        /// <summary>
        /// Blocks up to <paramref name="timeoutMilliseconds"/> waiting for every entry
        /// assigned a sequence number up to the snapshot taken on entry to have completed
        /// (written or failed). A timeout does <b>not</b> cancel the writer:
        /// it keeps draining, so a later flush always observes forward progress.
        /// </summary>
        public static FlushOutcome FlushWithOutcome(int timeoutMilliseconds = 1500)
        {
            // A flush from the writer thread would wait on itself, so it returns at once.
            if (_isWritingOnThisThread)
            {
                return FlushOutcome.TimedOut;
            }

            try
            {
                // Wakes the writer now instead of letting it wait out its 200 ms poll.
                _enqueueSignal.Set();

                // TickCount64 is monotonic. A negative timeout counts as 0, so the flush succeeds
                // only if nothing is pending.
                long deadline = Environment.TickCount64 + Math.Max(0, timeoutMilliseconds);

                lock (_queueLock)
                {
                    // Entries at or below this id were handled before this flush began; the window
                    // checked for failures starts after it.
                    long frontier = CompletionFrontierLocked();
                    // Entries logged after this point do not extend the wait.
                    long snapshotTarget = _lastAssignedSequence;
                    while (CompletionFrontierLocked() < snapshotTarget)
                    {
                        long remaining = deadline - Environment.TickCount64;
                        if (remaining <= 0)
                        {
                            return FlushOutcome.TimedOut;
                        }
                        // Releases the lock while waiting; the writer pulses after each entry, so
                        // the frontier is re-checked per entry or at the deadline.
                        Monitor.Wait(_queueLock, (int)Math.Min(remaining, int.MaxValue));
                    }

                    // Tracking trimmed past the flush window: we can no longer prove the
                    // window is clean, so report indeterminate.
                    long start = frontier + 1;
                    // Keeps the range non-empty, since GetViewBetween throws when the lower bound
                    // is above the upper. For example, frontier 5 and snapshot 5 give start 6 and
                    // end 6.
                    long endInclusive = Math.Max(start, snapshotTarget);
                    bool windowTrimmed = frontier < _failedTrackingTrimmedUpTo;
                    bool hasFailures = !windowTrimmed && _failedSequences.GetViewBetween(start, endInclusive).Count > 0;

                    // With nothing pending (snapshotTarget == frontier) the window is empty and
                    // the result is Completed.
                    return windowTrimmed || (hasFailures && snapshotTarget > frontier)
                        ? FlushOutcome.Indeterminate
                        : FlushOutcome.Completed;
                }
            }
            catch
            {
                // Any unexpected exception is reported as TimedOut.
                return FlushOutcome.TimedOut;
            }
        }

        /// <summary>
        /// Compatibility wrapper returning true only when the flush completed without
        /// failures in its window. Prefer <see cref="FlushWithOutcome"/> which
        /// distinguishes the states precisely.
        /// </summary>
        public static bool Flush(int timeoutMilliseconds = 1500)
            => FlushWithOutcome(timeoutMilliseconds) == FlushOutcome.Completed;

        /// <summary>
        /// Resets logger state for unit/integration tests: drains the queue first, then
        /// clears test seams, queue, failure tracking and counters, and sets the
        /// optional log directory.
        /// </summary>
        public static void ResetForTesting(string? tempDir = null)
        {
            // Gives the writer up to 500 ms to drain; the reset goes ahead even if this times out.
            FlushWithOutcome(500);
            TestWriterOverride = null;
            TestClockOverride = null;
            CustomLogDirectory = tempDir;
            lock (_queueLock)
            {
                // Cleared entries are never written and are not counted as dropped.
                _queue.Clear();
                _failedSequences.Clear();
                // Sequence numbers are not reset. Raising the trim mark to the last id makes a
                // later flush whose window starts before this reset report Indeterminate, because
                // the failures for those ids were just cleared.
                _failedTrackingTrimmedUpTo = _lastAssignedSequence;
                Interlocked.Exchange(ref _writtenCount, 0);
                Interlocked.Exchange(ref _droppedCount, 0);
                Interlocked.Exchange(ref _failedCount, 0);
                Interlocked.Exchange(ref _suppressedRecursiveCount, 0);
                Monitor.PulseAll(_queueLock);
            }
        }
    }
}
