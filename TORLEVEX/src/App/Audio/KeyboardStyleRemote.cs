namespace TORLEVEX.App.Audio;

/// <summary>
/// Drives a style on the keyboard's own engine over MIDI: bank select and program on one channel to
/// select the style, a program per style element, and program 103 for Start/Stop.
/// </summary>
public sealed class KeyboardStyleRemote
{
    private readonly MidiOut _midi;
    private readonly int _channel;
    private readonly int _cc0;
    private readonly int _cc32;
    private readonly int _slot;

    public KeyboardStyleRemote(MidiOut midi, int channel, int cc0, int cc32, int slot)
    {
        _midi = midi;
        _channel = channel;
        _cc0 = cc0;
        _cc32 = cc32;
        _slot = slot;
    }

    /// <summary>
    /// The channel is shown one-based: _channel 0 reads as channel 1.
    /// </summary>
    public string Describe()
        => $"CC0 {_cc0}, CC32 {_cc32}, PC {_slot} on channel {_channel + 1}";

    /// <summary>The whole selection: CC0 and CC32 precede the program byte.</summary>
    public void SelectStyle()
    {
        _midi.Control(_channel, 0, _cc0);
        _midi.Control(_channel, 32, _cc32);
        _midi.Program(_channel, _slot);
    }

    /// <summary>Sends the program for a style element, when it has one.</summary>
    public void SelectElement(int element)
    {
        var program = PaStyleMidi.ElementProgram(element);
        // A negative program means the element has none, and nothing is sent.
        if (program >= 0)
        {
            _midi.Program(_channel, program);
        }
    }

    /// <summary>Program 103 is Start/Stop.</summary>
    public void StartStop() => _midi.Program(_channel, PaStyleMidi.StartStopProgram);
}
