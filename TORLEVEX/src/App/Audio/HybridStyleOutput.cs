namespace TORLEVEX.App.Audio;

using TORLEVEX.Core.Format.Style;

/// <summary>
/// A style output that sends each track either to the PC output or to the keyboard, as the
/// <c>toKeyboard</c> decision for the track and its sound says.
/// </summary>
public sealed class HybridStyleOutput : IStyleOutput
{
    private const int TrackCount = 8;

    private readonly IStyleOutput _pc;
    private readonly IStyleOutput _keyboard;
    private readonly Func<int, StyleTrackSound, bool> _toKeyboard;

    // Per track, the keys it starts NOTES on, the one event whose route can change while it is sounding:
    // a note-off must reach the output the note started on, or the note hangs on the other one. Everything
    // else (program changes, bank selects, pitch, pedal) is resent on whichever output is current.
    private readonly bool[] _onKeyboard = new bool[TrackCount];
    private readonly HashSet<int>[] _held;
    private readonly object _lock = new();

    public HybridStyleOutput(IStyleOutput pc, IStyleOutput keyboard, Func<int, StyleTrackSound, bool> toKeyboard)
    {
        _pc = pc;
        _keyboard = keyboard;
        _toKeyboard = toKeyboard;
        _held = [.. Enumerable.Range(0, TrackCount).Select(_ => new HashSet<int>())];
    }

    public string? Error => _keyboard.Error ?? _pc.Error;
    public string Description => $"{_pc.Description} + {_keyboard.Description}";

    private IStyleOutput Of(int track)
        => track is >= 0 and < TrackCount && _onKeyboard[track] ? _keyboard : _pc;

    public void SetTrack(int track, StyleTrackSound sound, Func<int, int, int, int, int> gmProgram)
    {
        // These calls bypass routing and never touch the held-note state.
        if (track is < 0 or >= TrackCount || sound == null)
        {
            _pc.SetTrack(track, sound, gmProgram);
            return;
        }

        // The routing callback runs outside the lock.
        var keyboard = _toKeyboard(track, sound);
        lock (_lock)
        {
            if (keyboard != _onKeyboard[track])
            {
                // The switch must leave no note behind on the output it leaves.
                var old = Of(track);
                foreach (var key in _held[track])
                {
                    old.NoteOff(track, key);
                }
                _held[track].Clear();
                _onKeyboard[track] = keyboard;
            }
        }
        // Sent after the switch, so the program lands on the output the next notes will use.
        Of(track).SetTrack(track, sound, gmProgram);
    }

    public void NoteOn(int track, int key, int velocity)
    {
        if (track is >= 0 and < TrackCount)
        {
            // A set holds each key once, so two NoteOns on one key are cleared by a single
            // NoteOff.
            lock (_lock) { _held[track].Add(key); }
        }
        Of(track).NoteOn(track, key, velocity);
    }

    public void NoteOff(int track, int key)
    {
        if (track is >= 0 and < TrackCount)
        {
            lock (_lock) { _held[track].Remove(key); }
        }
        Of(track).NoteOff(track, key);
    }

    public void Control(int track, int controller, int value)
        => Of(track).Control(track, controller, value);

    /// <summary>Both outputs: a channel still ringing on the one not currently routed would otherwise
    /// sit there.</summary>
    public void AllOff()
    {
        lock (_lock)
        {
            foreach (var held in _held)
            {
                // Both outputs are silenced below, so nothing is left to release on a later
                // switch.
                held.Clear();
            }
        }
        _pc.AllOff();
        _keyboard.AllOff();
    }

    public void Dispose()
    {
        AllOff();
        _pc.Dispose();
        _keyboard.Dispose();
    }
}
