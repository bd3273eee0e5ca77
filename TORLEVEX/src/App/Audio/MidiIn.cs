/*
 * Opens a Windows multimedia MIDI input with a function callback, unpacks each short message and
 * raises note, control and bend events. Every message also passes through a monitor that logs
 * transport, program and bank changes at once, and batches note counts and clock ticks into a
 * summary that a lazily created timer logs every two seconds. If opening fails, the handle stays
 * zero and Error is set.
 */
using System.Runtime.InteropServices;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.App.Audio;

/// <summary>
/// Callback-based keyboard input through the Windows multimedia MIDI API.
/// </summary>
public sealed class MidiIn : IDisposable
{
    /// <summary>
    /// Field order and the fixed 32-character Name must match the native capabilities structure
    /// that the driver fills in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MidiInCaps { public ushort Mid, Pid; public uint DriverVersion; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; public uint Support; }

    private const uint CallbackFunction = 0x00030000;
    /// <summary>
    /// Only this callback message carries a packed short message; OnMessage drops every other kind.
    /// </summary>
    private const uint MimData = 0x3C3;
    [DllImport("winmm.dll")] private static extern uint midiInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int midiInGetDevCapsW(nuint device, ref MidiInCaps caps, uint size);
    [DllImport("winmm.dll")] private static extern int midiInOpen(out nint h, uint device, MidiInProc callback, nint instance, uint flags);
    [DllImport("winmm.dll")] private static extern int midiInStart(nint h);
    [DllImport("winmm.dll")] private static extern int midiInStop(nint h);
    [DllImport("winmm.dll")] private static extern int midiInClose(nint h);
    private delegate void MidiInProc(nint h, uint msg, nint instance, nint param1, nint param2);

    public static IReadOnlyList<(int Id, string Name)> Devices()
    {
        var res = new List<(int, string)>();
        uint count = midiInGetNumDevs();
        for (uint i = 0; i < count; i++)
        {
            var c = new MidiInCaps();
            // Device ids are the loop indexes, and a port whose query fails is skipped, so the
            // list can have gaps.
            if (midiInGetDevCapsW(i, ref c, (uint)Marshal.SizeOf<MidiInCaps>()) == 0) res.Add(((int)i, c.Name));
        }
        return res;
    }

    private nint _h;
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable while this object
    /// lives.
    /// </summary>
    private readonly MidiInProc _proc;
    public string Name { get; }
    public string? Error { get; }
    /// <summary>Note On/Off from the keyboard: channel, key, velocity (0 = release).</summary>
    public event Action<int, int, int>? Note;
    /// <summary>Note On/Off with a release flag — true for a Note Off, and for Note On
    /// velocity 0 (Yamaha sends the latter as its note-off).</summary>
    public event Action<int, int, int, bool>? NoteEvent;
    /// <summary>Control Change (CC64 sustain, panel knobs, bank select): channel, controller, value.</summary>
    public event Action<int, int, int>? Control;
    /// <summary>Pitch bend: 0..16383 with 8192 centre.</summary>
    public event Action<int, int>? Bend;

    public MidiIn(int device)
    {
        _proc = OnMessage;
        // An id not in the list yields a default tuple, whose null Name becomes an empty string.
        Name = Devices().FirstOrDefault(d => d.Id == device).Name ?? "";
        int r = midiInOpen(out _h, (uint)device, _proc, 0, CallbackFunction);
        if (r != 0) { _h = 0; Error = Loc.T("MIDI girişi açılamadı (kod {0})", r); return; }
        midiInStart(_h);
    }

    private void OnMessage(nint h, uint msg, nint instance, nint p1, nint p2)
    {
        if (msg != MimData) return;
        // param1 packs status in byte 0, the first data byte in byte 1 and the second in byte 2;
        // for example, 0x643C91 is Note On, channel index 1, key 60, velocity 100.
        int m = (int)p1.ToInt64();
        int status = m & 0xF0, ch = m & 0x0F, d1 = m >> 8 & 0x7F, d2 = m >> 16 & 0x7F;
        Monitor(m & 0xFF, status, ch, d1, d2);
        if (status is 0x80 or 0x90)
        {
            bool off = status == 0x80 || d2 == 0;     // Note On velocity 0 = release (Yamaha)
            NoteEvent?.Invoke(ch, d1, d2, off);
            Note?.Invoke(ch, d1, off ? 0 : d2);
        }
        else if (status == 0xB0) Control?.Invoke(ch, d1, d2);
        else if (status == 0xE0) Bend?.Invoke(ch, d1 | d2 << 7);
    }

    /// <summary>Input diagnosis: transport, program changes and a per-channel note summary
    /// every two seconds.</summary>
    private int _clock;
    private System.Threading.Timer? _monTimer;
    private readonly object _monLock = new();
    private readonly Dictionary<int, (int N, int Lo, int Hi)> _noteStats = [];
    /// <summary>
    /// raw is the whole status byte, so real-time bytes (0xF8..0xFC) are matched before the
    /// channel-stripped status. Note-offs and unlisted messages return without starting the timer.
    /// </summary>
    private void Monitor(int raw, int status, int ch, int d1, int d2)
    {
        if (raw == 0xF8) { lock (_monLock) _clock++; EnsureMonitor(); return; }   // MIDI clock (24/qn) — counted, not logged
        if (raw == 0xFA) AppLog.Info("midi-in", "transport START");
        else if (raw == 0xFB) AppLog.Info("midi-in", "transport CONTINUE");
        else if (raw == 0xFC) AppLog.Info("midi-in", "transport STOP");
        else if (status == 0xC0) AppLog.Info("midi-in", $"ch {ch + 1} program change {d1}");
        else if (status == 0xB0 && (d1 == 0 || d1 == 32)) AppLog.Info("midi-in", $"ch {ch + 1} bank {(d1 == 0 ? "MSB" : "LSB")} {d2}");
        else if (status == 0x90 && d2 > 0)
            lock (_monLock)
            {
                // A channel not yet seen yields (0, 0, 0), so its first note seeds both Lo and Hi;
                // keys 60 then 48 give (2, 48, 60).
                var (n, lo, hi) = _noteStats.GetValueOrDefault(ch);
                _noteStats[ch] = n == 0 ? (1, d1, d1) : (n + 1, Math.Min(lo, d1), Math.Max(hi, d1));
            }
        else return;
        EnsureMonitor();
    }

    /// <summary>
    /// The timer is created on the first counted or logged event and first fires two seconds later.
    /// </summary>
    private void EnsureMonitor() => _monTimer ??= new System.Threading.Timer(_ => Report(), null, 2000, 2000);

    private void Report()
    {
        string line;
        lock (_monLock)
        {
            if (_noteStats.Count == 0 && _clock == 0) return;
            // Produces, for example, "2 s: ch 1: 3 notes (48-72), clock 48".
            line = "2 s: " + string.Join(", ", _noteStats.OrderBy(k => k.Key).Select(k => $"ch {k.Key + 1}: {k.Value.N} notes ({k.Value.Lo}-{k.Value.Hi})"));
            line += _clock > 0 ? $"{(_noteStats.Count > 0 ? ", " : "")}clock {_clock}" : "";
            // Clearing under Monitor's lock makes each report cover only the interval since the
            // previous one.
            _noteStats.Clear();
            _clock = 0;
        }
        AppLog.Info("midi-in", line);
    }

    public void Dispose()
    {
        _monTimer?.Dispose();
        // Zeroing the handle makes a second Dispose skip the native calls.
        if (_h == 0) return;
        midiInStop(_h);
        midiInClose(_h);
        _h = 0;
    }
}
