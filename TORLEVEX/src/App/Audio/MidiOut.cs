/*
 * Wraps a Windows multimedia MIDI output. The constructor opens a port, or the MIDI Mapper for a
 * negative id, and sets a localized Error on failure. Every channel helper funnels through Send,
 * which shares a lock with Dispose, so once the handle is zero all messages are silently dropped.
 */
using System.Runtime.InteropServices;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.App.Audio;

public sealed class MidiOut : IDisposable
{
    /// <summary>
    /// Layout must match the native output capabilities structure, including the four ushorts after
    /// Name, or Marshal.SizeOf passes the wrong size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MidiOutCaps
    {
        public ushort Mid, Pid;
        public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Name;
        public ushort Technology, Voices, Notes, ChannelMask;
        public uint Support;
    }

    private const uint MidiMapper = 0xFFFFFFFF;

    [DllImport("winmm.dll")]
    private static extern int midiOutOpen(out nint handle, uint deviceId, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")]
    private static extern uint midiOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int midiOutGetDevCapsW(nuint deviceId, ref MidiOutCaps caps, uint size);
    [DllImport("winmm.dll")]
    private static extern int midiOutShortMsg(nint handle, uint msg);
    [DllImport("winmm.dll")]
    private static extern int midiOutReset(nint handle);
    [DllImport("winmm.dll")]
    private static extern int midiOutClose(nint handle);

    /// <summary>Output device list; the constructor takes id -1 for the Windows MIDI Mapper.</summary>
    public static IReadOnlyList<(int Id, string Name)> Devices()
    {
        var res = new List<(int, string)>();
        uint count = midiOutGetNumDevs();
        for (uint i = 0; i < count; i++)
        {
            var c = new MidiOutCaps();
            if (midiOutGetDevCapsW(i, ref c, (uint)Marshal.SizeOf<MidiOutCaps>()) == 0) res.Add(((int)i, c.Name));
        }
        return res;
    }

    private nint _h;
    public int DeviceId { get; }
    public bool IsOpen => _h != 0;
    public string? Error { get; private set; }

    // Every short message and the reset on dispose share one lock, so a send never lands
    // inside a reset.
    private readonly object _lock = new();

    public MidiOut(int deviceId = -1)
    {
        DeviceId = deviceId;
        // id -1 means the Windows MIDI Mapper.
        int hr = midiOutOpen(out _h, deviceId < 0 ? MidiMapper : (uint)deviceId, 0, 0, 0);
        if (hr != 0)
        {
            _h = 0;
            // Result 4 is the multimedia already-allocated error and gets its own message; other
            // codes are shown as numbers.
            Error = hr == 4 ? Loc.T("MIDI çıkışı başka bir program tarafından kullanılıyor; o programı kapatıp tekrar deneyin.")
                            : Loc.T("MIDI çıkışı açılamadı (kod {0})", hr);
        }
    }

    /// <summary>Bank Select — MSB then LSB as two control changes — followed by Program Change.</summary>
    public void BankProgram(int ch, int msb, int lsb, int program)
    {
        // Bank Select comes before Program Change so the receiver has the bank when the program
        // arrives.
        Control(ch, 0, msb);
        Control(ch, 32, lsb);
        Program(ch, program);
    }

    /// <summary>
    /// Status goes in byte 0 and the 7-bit-masked data bytes in bytes 1 and 2; NoteOn(0, 60, 100)
    /// sends 0x643C90. ch is ORed straight into the status, so it must be 0..15.
    /// </summary>
    public void Send(int status, int d1, int d2 = 0)
    { lock (_lock) { if (_h != 0) midiOutShortMsg(_h, (uint)(status | (d1 & 0x7F) << 8 | (d2 & 0x7F) << 16)); } }

    public void NoteOn(int ch, int key, int vel) => Send(0x90 | ch, key, vel);
    public void NoteOff(int ch, int key) => Send(0x80 | ch, key, 0);
    public void Program(int ch, int program) => Send(0xC0 | ch, program, 0);
    public void Control(int ch, int cc, int value) => Send(0xB0 | ch, cc, value);
    /// <summary>
    /// Sends the clamped 14-bit value as LSB then MSB; the centre value 8192 sends 0 and 64.
    /// </summary>
    public void Bend(int ch, int value14) { int v = Math.Clamp(value14, 0, 0x3FFF); Send(0xE0 | ch, v & 0x7F, v >> 7 & 0x7F); }

    /// <summary>CC123 (all notes off) + CC120 (all sound off) on every channel — a panic.</summary>
    public void AllOff()
    {
        for (int ch = 0; ch < 16; ch++) { Control(ch, 123, 0); Control(ch, 120, 0); }
    }

    [DllImport("winmm.dll")] internal static extern int timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] internal static extern int timeEndPeriod(uint ms);

    public void Dispose()
    {
        // Reset and close run under the send lock, so no message lands between them.
        lock (_lock)
        {
            if (_h == 0) return;
            midiOutReset(_h);
            midiOutClose(_h);
            _h = 0;
        }
    }
}
