using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TORLEVEX.Engine.Licensing;

/// <summary>Where the demo record lives, so the core logic can be tested without the OS.</summary>
public interface IDemoStore
{
    /// <summary>The primary copy: the one that really controls the demo.</summary>
    string? ReadPrimary();

    /// <summary>Store the primary copy. Best effort: it may not be possible.</summary>
    void WritePrimary(string text);

    /// <summary>The mirror copy: it usually survives removing the primary one.</summary>
    string? ReadMirror();

    /// <summary>Store the mirror copy. Best effort: it may not be possible.</summary>
    void WriteMirror(string text);
}

/// <summary>
/// The 48-hour demo period: the record, its integrity, the reading of the clock and the
/// decision about whether the demo is over. Without a licence the whole application runs
/// under these rules, except saving.
///
/// WHY THIS IS NOT MEANT TO BE UNBREAKABLE. Nothing in this program owns the PC's clock or
/// the places where the record is stored: the administrator controls all of that, and
/// anyone can set the clock back. It cannot be prevented, and nothing will promise
/// otherwise. What this class does is make the trial behave like any other app's on ordinary
/// use, and make the tampering deliberate rather than something that happens by accident or
/// is found by moving one number:
///
/// - two independent copies (the primary one and the one in the user's own area), checked
///   against each other, each one authenticated - see the format comment below;
/// - refusal to rewind the start, and a check of the clock against the newest value this
///   program has ever stored;
/// - a server date when one answers (<see cref="AdoptStart"/>), which can only move the
///   start earlier, remembering that nothing stops the administrator pointing the address
///   at a fake.
/// </summary>
public sealed class DemoTrial
{
    /// <summary>How long the demo lasts from the date it starts.</summary>
    public static readonly TimeSpan Duration = TimeSpan.FromHours(48);

    /// <summary>How far the seen clock may differ from recorded truth before the demo stops.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    /// <summary>How often the copies are rewritten while this PC is running normally.</summary>
    private static readonly TimeSpan WriteEvery = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The record: V 1, start (unix seconds), seen (unix seconds) and the MAC as 64
    /// lower-case hex characters, serialized as JSON with the properties
    /// { "V", "Start", "Seen", "Mac" }. Both copies hold this same text.
    /// </summary>
    private sealed record Record(int V, long Start, long Seen, string Mac);

    private readonly IDemoStore _store;
    private readonly Func<DateTimeOffset> _clock;
    private readonly byte[] _key;
    /// <summary>
    /// The gate lets only one Check or AdoptStart on this instance run at a time, so reading both
    /// copies, comparing them and writing them back happens as one step within this process.
    /// </summary>
    private readonly object _gate = new();

    /// <param name="machineId">
    /// The machine this PC is on. It takes part in the MAC, so a copy cannot be moved to
    /// another PC or altered by hand with no key to sign it.
    /// </param>
    public DemoTrial(IDemoStore store, string machineId, Func<DateTimeOffset>? clock = null)
    {
        _store = store;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The key comes from the machine id alone, so the same PC always derives the same key, and
        // a record signed on one PC fails the MAC on another.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes("TORLEVEX|demo|v1|" + machineId));
    }

    /// <summary>
    /// Only start and seen are signed, and V is not. Both are formatted with the invariant culture
    /// so regional settings cannot change the text: start 1700000000 and seen 1700000030 sign
    /// "1700000000|1700000030".
    /// </summary>
    private string Mac(long start, long seen) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(_key,
            Encoding.UTF8.GetBytes(start.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "|" + seen.ToString(System.Globalization.CultureInfo.InvariantCulture))));

    private string Serialize(long start, long seen) =>
        JsonSerializer.Serialize(new Record(1, start, seen, Mac(start, seen)));

    /// <summary>A copy that could not be read for a reason that is not tampering.</summary>
    private static string? Safe(Func<string?> read)
    {
        // Only I/O and permission failures become null, which Parse reads as an absent copy rather
        // than a damaged one. Any other exception propagates to the caller.
        try { return read(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    private static void SafeWrite(Action write)
    {
        try { write(); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }

    /// <summary>
    /// One copy that cannot be parsed, that breaks a stated rule or whose MAC does not match
    /// is clearly damaged: the caller treats it like any other bad copy.
    /// </summary>
    private (Record? Record, bool Bad) Parse(string? text)
    {
        // A missing or blank copy is absent, not bad, so a store that was never written does not
        // end the demo.
        if (string.IsNullOrWhiteSpace(text))
        {
            return (null, false);
        }

        try
        {
            var r = JsonSerializer.Deserialize<Record>(text);
            // Serialize can never produce a start of zero or less, or a seen earlier than start,
            // so either one counts as damage before the MAC is even checked.
            if (r is null || r.V != 1 || r.Mac is null || r.Start <= 0 || r.Seen < r.Start)
            {
                return (null, true);
            }

            // The hex strings are compared in constant time. A Mac of the wrong length simply
            // compares unequal.
            return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(r.Mac),
                       Encoding.ASCII.GetBytes(Mac(r.Start, r.Seen)))
                ? (r, false) : (null, true);
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or ArgumentException)
        {
            // Malformed JSON or a property of the wrong type counts as damage, the same as a wrong
            // MAC.
            return (null, true);
        }
    }

    /// <summary>
    /// Uses the date the server reported for this PC as the start of the demo, instead of
    /// this PC's own clock. Returns whether the start was adopted.
    ///
    /// This is not "a more secure clock" and it is not proof of anything: the address the
    /// program is pointed at can be redirected by the administrator.
    ///
    /// It is adopted only when it is BEFORE the start already on file (or when there is no
    /// record yet), and never when a copy is damaged. It is therefore never a way of
    /// restarting the demo.
    /// </summary>
    public bool AdoptStart(DateTimeOffset serverFirstSeen)
    {
        lock (_gate)
        {
            long nowU = _clock().ToUnixTimeSeconds();
            var p = Parse(Safe(_store.ReadPrimary));
            var a = Parse(Safe(_store.ReadMirror));
            if (p.Bad || a.Bad)
            {
                // While either copy is bad, a server date cannot replace the damaged record with a
                // valid one.
                return false;
            }

            // A server date that is AFTER this PC's own clock never brings the start forward.
            long nep = nowU;
            // Example: if the server reports 1000 and the clock reads 900, the adopted start is
            // 900.
            long ns = Math.Min(serverFirstSeen.ToUnixTimeSeconds(), nep);
            // With no record at all this is long.MaxValue, so any server date is adopted and
            // becomes the first record.
            long currentStart = Math.Min(p.Record?.Start ?? long.MaxValue, a.Record?.Start ?? long.MaxValue);
            // A start on file that is no later than the server's is never moved.
            if (currentStart <= ns)
            {
                return false;
            }

            // Seen never moves backwards: it is the newest of both copies and the clock.
            long ne = Math.Max(Math.Max(p.Record?.Seen ?? 0, a.Record?.Seen ?? 0), nowU);
            var s = Serialize(ns, ne);
            // Both copies get the same text, which also fills in a copy that was absent.
            SafeWrite(() => _store.WritePrimary(s));
            SafeWrite(() => _store.WriteMirror(s));
            return true;
        }
    }

    /// <summary>Reads the demo state, and creates the record the first time it is read.</summary>
    public DemoStatus Check()
    {
        lock (_gate)
        {
            var now = _clock();
            long nowU = now.ToUnixTimeSeconds();
            var p = Parse(Safe(_store.ReadPrimary));
            var a = Parse(Safe(_store.ReadMirror));

            // There is no record at all: this is the first time this PC has run. Created now,
            // so the window does not start at some invented moment.
            if (p.Record is null && a.Record is null && !p.Bad && !a.Bad)
            {
                // Start and seen are equal here, which Parse accepts because it only rejects Seen
                // < Start.
                var fresh = Serialize(nowU, nowU);
                SafeWrite(() => _store.WritePrimary(fresh));
                SafeWrite(() => _store.WriteMirror(fresh));
                return new DemoStatus(now, now + Duration, now, false, null);
            }

            // A copy is damaged, so the demo stops: a damaged copy cannot be an excuse to
            // start over.
            if (p.Bad || a.Bad)
            {
                var base_ = p.Record ?? a.Record;
                // With both copies damaged there is no start to report, so one is placed a full
                // Duration back, which puts the window's end at now.
                var started = base_ is not null ? DateTimeOffset.FromUnixTimeSeconds(base_.Start) : now - Duration;
                return new DemoStatus(started, started + Duration, now, true,
                    "The demo record on this PC was changed.");
            }

            // MIN takes the earliest start when the two copies disagree, so moving one copy's
            // start forward gains nothing.
            long start = Math.Min(p.Record?.Start ?? long.MaxValue, a.Record?.Start ?? long.MaxValue);
            // The newest seen of either copy is the value a clock set back is measured against.
            long storedSeen = Math.Max(p.Record?.Seen ?? 0, a.Record?.Seen ?? 0);
            var started2 = DateTimeOffset.FromUnixTimeSeconds(start);
            var window = started2 + Duration;

            // A clock set back past what this program has already recorded ends the demo
            // there and then.
            if (now < DateTimeOffset.FromUnixTimeSeconds(storedSeen) - ClockTolerance)
            {
                return new DemoStatus(started2, window, now, true,
                    "The PC clock was set back: the demo is over.");
            }

            // If the clock is behind the stored seen but within tolerance, seen keeps its stored
            // value.
            long newSeen = Math.Max(storedSeen, nowU);
            // A write is skipped only when little time has passed AND the copies are in
            // agreement - a repair always writes both halves.
            if (p.Record is null || a.Record is null || p.Record.Start != start
                || a.Record.Start != start || newSeen - storedSeen >= WriteEvery.TotalSeconds)
            {
                var s = Serialize(start, newSeen);
                SafeWrite(() => _store.WritePrimary(s));
                SafeWrite(() => _store.WriteMirror(s));
            }

            // The window is half-open: at exactly start plus 48 hours the demo is already over.
            bool over = now >= window;
            return new DemoStatus(started2, window, now, over, over ? "The 48-hour demo is over." : null);
        }
    }
}
