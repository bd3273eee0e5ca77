// Stand-in for the arranger keyboard on the capture side: its MIDI input (IInstrumentSource) and the
// stereo audio interface its outputs are wired to (IAudioCaptureBackend), joined in one loopback
// object. From Start to Stop it delivers 10 ms interleaved stereo float blocks in real time. A note
// sounds from note-on to note-off (a tone at the note's pitch, or a WAV file), scaled by velocity
// with its peak under 0.5 on both channels, then releases to exact silence. Every MIDI call is logged.
using System.Diagnostics;
using TORLEVEX.Core.FactoryRom;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.Stubs;

/// <summary>A loopback keyboard: what it is played through MIDI comes back as captured audio.</summary>
public sealed class LoopbackKeyboard : IInstrumentSource, IAudioCaptureBackend
{
    sealed class Voice { public int Note; public double Level, Phase; public long Position; public int ReleaseLeft = -1; }
    const double Headroom = 0.45;
    readonly int _rate, _releaseFrames;
    readonly float[]? _left, _right;
    readonly object _gate = new();
    readonly List<Voice> _voices = [];
    readonly List<string> _calls = [];
    Thread? _thread;
    volatile bool _running;

    /// <param name="sampleRate">The rate of the delivered blocks; the plan's Settings.Format.SampleRate.</param>
    /// <param name="wavFile">A 16-bit WAV played from its start at each note-on instead of the tone.</param>
    public LoopbackKeyboard(int sampleRate = 48000, string? wavFile = null)
    {
        _rate = sampleRate; _releaseFrames = sampleRate / 50;
        if (wavFile is null) return;
        if (!WavFile.TryRead(wavFile, out var l, out var r, out _)) throw new InvalidDataException("Unreadable WAV: " + wavFile);
        if (r.Length == 0) r = l;
        // The file is normalised so that velocity 127 peaks at the same headroom as the tone.
        double peak = Math.Max(1, Math.Max(l.Max(x => Math.Abs((int)x)), r.Max(x => Math.Abs((int)x))));
        _left = l.Select(x => (float)(x / peak)).ToArray(); _right = r.Select(x => (float)(x / peak)).ToArray();
    }

    /// <summary>Input gain of the interface; above 1 the loudest notes clip.</summary>
    public double InputGain { get; set; } = 1;
    /// <summary>Note-ons still to come that sound nothing, as with a cable pulled.</summary>
    public int MuteNextNotes { get; set; }
    /// <summary>Every MIDI call so far, oldest first.</summary>
    public IReadOnlyList<string> Calls { get { lock (_gate) return [.. _calls]; } }
    public string TransportDescription => "Loopback keyboard";

    public void Select(FactoryPreset preset) { lock (_gate) _calls.Add($"Select {preset.Msb}/{preset.Lsb}/{preset.Program}"); }
    public void ResetControllers(IReadOnlyDictionary<int, int> controllers) { lock (_gate) _calls.Add("Controllers " + string.Join(",", controllers.Select(c => $"{c.Key}={c.Value}"))); }
    public void NoteOn(int note, int velocity)
    {
        lock (_gate)
        {
            _calls.Add($"NoteOn {note} {velocity}");
            if (MuteNextNotes > 0) { MuteNextNotes--; return; }
            _voices.Add(new Voice { Note = note, Level = Headroom * velocity / 127.0 });
        }
    }
    public void NoteOff(int note, int velocity)
    {
        lock (_gate)
        {
            _calls.Add($"NoteOff {note} {velocity}");
            foreach (var v in _voices) if (v.Note == note && v.ReleaseLeft < 0) v.ReleaseLeft = _releaseFrames;
        }
    }
    public void Panic() { lock (_gate) { _calls.Add("Panic"); _voices.Clear(); } }

    public void Start(Action<float[]> stereoBlock, Action<Exception> error)
    {
        Stop();
        _running = true;
        _thread = new Thread(() =>
        {
            int frames = _rate / 100; long sent = 0; var clock = Stopwatch.StartNew();
            try
            {
                while (_running)
                {
                    // Blocks follow the wall clock: each is sent once its 10 ms have passed.
                    if ((sent + 1) * 10 > clock.ElapsedMilliseconds) { Thread.Sleep(2); continue; }
                    stereoBlock(Render(frames)); sent++;
                }
            }
            catch (Exception ex) { error(ex); }
        }) { IsBackground = true, Name = "Loopback keyboard" };
        _thread.Start();
    }
    public void Stop() { _running = false; _thread?.Join(); _thread = null; }
    public void Dispose() => Stop();

    float[] Render(int frames)
    {
        var block = new float[frames * 2];
        lock (_gate)
        {
            foreach (var v in _voices)
            {
                double step = 2 * Math.PI * 440 * Math.Pow(2, (v.Note - 69) / 12.0) / _rate;
                for (int i = 0; i < frames && v.ReleaseLeft != 0; i++)
                {
                    double envelope = v.Level * InputGain * (v.ReleaseLeft < 0 ? 1 : v.ReleaseLeft / (double)_releaseFrames);
                    double left, right;
                    if (_left is null) { left = Math.Sin(v.Phase); right = 0.8 * left; v.Phase += step; }
                    else if (v.Position < _left.Length) { left = _left[v.Position]; right = _right![v.Position]; v.Position++; }
                    else left = right = 0;
                    block[i * 2] += (float)Math.Clamp(left * envelope, -1, 1);
                    block[i * 2 + 1] += (float)Math.Clamp(right * envelope, -1, 1);
                    if (v.ReleaseLeft > 0) v.ReleaseLeft--;
                }
            }
            _voices.RemoveAll(v => v.ReleaseLeft == 0);
        }
        return block;
    }
}
