using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.App.Audio;

/// <summary>Plays a Style's Sequence by streaming its native 8-track MIDI through an <see cref="IStyleOutput"/>.</summary>
public sealed class StylePlayerEngine(IStyleOutput output) : IDisposable
{
    private readonly object _lock = new();
    private readonly IStyleOutput _out = output;
    private StyleSequence? _seq;
    private int _queued = -1;
    private readonly HashSet<int> _muted = [];
    /// <summary>
    /// The mixer level per track. Any negative value follows the Style's own level.
    /// </summary>
    private readonly int[] _mixVol = [-1, -1, -1, -1, -1, -1, -1, -1];     // <0 = follow the Style value
    private readonly int[] _styleVol = [100, 100, 100, 100, 100, 100, 100, 100];
    private int _master = 127;

    public int Tempo { get; set; } = 120;
    private volatile bool _armed = true;                                     // false: waiting for Arm() in Synchro mode
    private IReadOnlyList<Pa700StyleTrackMix> _nativeTrackMix = Array.Empty<Pa700StyleTrackMix>();
    private readonly Queue<double> _taps = new();

    public string? Error => _out.Error;
    public string OutputDescription => _out.Description;
    public bool IsPlaying => _run;
    public int MasterVolume => _master;

    /// <summary>Playback level of Style mixer track 1..8, scaled by MASTER. -1 follows the Style.</summary>
    public void SetMixVolume(int track, int value)
    {
        if ((uint)track >= 8) return;
        _mixVol[track] = value < 0 ? -1 : Math.Min(value, 127);
        SendVolume(track);
    }

    /// <summary>MASTER of the Style MIXER: scales every track (0..127).</summary>
    public void SetMaster(int value)
    {
        _master = Math.Clamp(value, 0, 127);
        for (int t = 0; t < 8; t++) SendVolume(t);
    }

    /// <summary>Restores the Style's own levels and unmutes every track, dropping in-session mixer tweaks.</summary>
    public void ResetMix()
    {
        lock (_lock) _muted.Clear();
        Array.Fill(_mixVol, -1);
        _master = 127;
        for (int t = 0; t < 8; t++) SendVolume(t);
    }

    private void SendVolume(int track)
    {
        int v = _mixVol[track] >= 0 ? _mixVol[track] : _styleVol[track];
        // Integer scaling, e.g. level 100 with master 64 gives 100*64/127 = 50.
        _out.Control(track, 7, v * _master / 127);
    }

    public bool ExpandPa700Guitar { get; set; }

    /// <summary>Root note the style is currently retuned to, 0..11 = C..B.</summary>
    public int Root { get; set; }
    public int ChordType { get; set; }
    /// <summary>Synchro arming: when on, a started style stays silent until <see cref="Arm"/> is called.</summary>
    public bool Synchro { get; set; }
    public bool Minor { get => StyleChord.IsMinorFamily(ChordType); set => ChordType = value ? 7 : 0; }

    public int CurrentElement => _current;      // the element on screen right now
    public int QueuedElement => _queued;        // -1 when nothing's staged
    public event Action<int>? ElementStarted;   // fires as each element STARTS playing (ahead of the audio)
    public event Action? Stopped;               // fires when stopped for any reason (ENDING etc.), so the UI can reset

    public void Load(StyleSequence seq, Func<int, int, int, int, int>? gmProgram)
    {
        Stop();
        lock (_lock)
        {
            _seq = seq;
            _muted.Clear();
            _nativeTrackMix = Array.Empty<Pa700StyleTrackMix>();
            _gm = gmProgram;
            // Falls back to element 0 when no element is playable.
            _current = FirstPlayable(0);
            _lastVariation = _current;
            _queued = -1;
        }
    }

    /// <summary>
    /// Replaces the sequence without stopping, resetting the element, or clearing mutes.
    /// </summary>
    public void Swap(StyleSequence seq) { lock (_lock) _seq = seq; }

    public void SetMuted(int track, bool muted)
    {
        lock (_lock) { if (muted) _muted.Add(track); else _muted.Remove(track); }
    }

    public bool IsMuted(int track) { lock (_lock) return _muted.Contains(track); }

    private int FirstPlayable(int from)
    {
        if (_seq == null) return 0;
        for (int e = from; e < _seq.Elements.Count; e++)
            if (_seq.IsElementPlayable(e)) return e;
        return 0;
    }

    public bool IsPlayable(int element) => _seq != null && _seq.IsElementPlayable(element);

    public void UseTrackMix(IReadOnlyList<Pa700StyleTrackMix> mix)
    {
        // An empty list restores the defaults: pan 64 and no send controllers. Otherwise exactly
        // eight entries, with Track equal to the index.
        if (mix.Count != 0 && (mix.Count != 8 || mix.Where((t, i) => t.Track != i).Any()))
            throw new ArgumentException("Style mixer must contain eight ordered tracks.", nameof(mix));
        _nativeTrackMix = [.. mix];
    }

    /// <summary>Per-track source-root table; only a table of eight entries is used.</summary>
    public void UseNtt(byte[]? ntt) => _ntt = ntt?.Length == 8 ? ntt : null;

    /// <summary>Arms the engine in Synchro mode.</summary>
    public void Arm() => _armed = true;

    /// <summary>Tap-tempo: the BPM implied by the last four taps (only 200..2000 ms apart count).</summary>
    public void Tap()
    {
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (_lastTap != 0)
        {
            double ms = (now - _lastTap) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Out-of-range gaps are ignored, but _lastTap still moves, so the next gap is measured
            // from this tap.
            if (ms is >= 200 and <= 2000)
            {
                _taps.Enqueue(ms); while (_taps.Count > 4) _taps.Dequeue();
                // E.g. taps averaging 500 ms give 60000/500 = 120 BPM, clamped to 30..300.
                Tempo = (int)Math.Clamp(60000.0 / _taps.Average(), 30, 300);
            }
        }
        _lastTap = now;
    }
    private long _lastTap;

    /// <summary>Picks an element. With a keyboard remote running it switches at once; while the
    /// engine plays it is queued for the next bar line; otherwise it becomes the starting element.</summary>
    public void Select(int element)
    {
        if (!IsPlayable(element)) return;
        if (Remote != null && _run)
        {
            // The keyboard switches at once. Selecting an ending stops Stop from pressing
            // START/STOP again.
            lock (_lock) { _current = element; _queued = -1; if (IsVariation(element)) _lastVariation = element; _endingSent = IsEnding(element); }
            Remote.SelectElement(element);
            ElementStarted?.Invoke(element);
            return;
        }
        lock (_lock)
        {
            // Reselecting the playing element while nothing is queued leaves the queue empty. With
            // another element queued, it queues the current one, which cancels the bar-line
            // switch.
            if (_run) { _queued = element == _current && _queued < 0 ? -1 : element; return; }
            _current = element;
            if (IsVariation(element)) _lastVariation = element;
        }
    }
    private bool IsVariation(int e) => _seq?.IsVariation(e) ?? e <= 3;
    private bool IsIntro(int e) => _seq?.IsIntro(e) ?? e is >= 4 and <= 6;
    private bool IsEnding(int e) => _seq?.IsEnding(e) ?? e is >= 7 and <= 9;
    private int _current, _lastVariation;
    private bool _endingSent;

    /// <summary>When set, the keyboard plays the Style itself and this engine only sends it control requests.</summary>
    public KeyboardStyleRemote? Remote { get; set; }

    private void StartRemote(KeyboardStyleRemote remote, int element)
    {
        _run = true;
        _endingSent = false;
        _thread = new Thread(() =>
        {
            // Style first, then element, then START/STOP. The pauses space out the requests to the
            // keyboard.
            try { remote.SelectStyle(); Thread.Sleep(400); remote.SelectElement(element); Thread.Sleep(60); remote.StartStop(); ElementStarted?.Invoke(element); }
            catch (Exception ex) { _run = false; PlaybackError = ex.Message; AppLog.Error("player", "keyboard style start failed: " + ex.Message); Stopped?.Invoke(); }
        }) { IsBackground = true, Name = "StyleRemote" };
        _thread.Start();
    }

    public void Start()
    {
        if (_run || _seq == null || _out.Error != null) return;
        if (Remote != null) { StartRemote(Remote, _current); return; }
        // In Synchro mode the loop waits silently until Arm.
        _armed = !Synchro;                                     // Synchro waits until armed before making sound
        _run = true;
        _thread = new Thread(Loop) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "StylePlayer" };
        _thread.Start();
    }

    /// <summary>With a keyboard remote, stops it via START/STOP unless an ending was already selected;
    /// otherwise halts the playback loop and silences the output.</summary>
    public void Stop()
    {
        if (Remote != null)
        {
            if (!_run) return;
            _run = false;
            // Bounded wait, so a stalled start thread cannot hang Stop.
            _thread?.Join(1000);
            _thread = null;
            if (!_endingSent) Remote.StartStop();   // the ending's own finish is what actually stops
            _endingSent = false;
            Stopped?.Invoke();
            return;
        }
        _run = false;
        _thread?.Join(500);
        _thread = null;
        // Silences the output after the loop has ended or the wait has run out.
        _out.AllOff();
    }

    private byte[]? _ntt;
    /// <summary>Retunes a key from the track's source root (NTT entry, default 8) to the current chord;
    /// drums and the first two tracks are left alone.</summary>
    private int Transpose(int track, int key, bool drum)
    {
        if (drum || track < 2) return key;
        // Without a table of eight entries, every track is treated as rooted on 8.
        int srcRoot = _ntt == null || (uint)track >= (uint)_ntt.Length ? 8 : _ntt[track];
        return StyleChord.Retune(key, ChordType, Root, srcRoot);
    }

    /// <summary>Sends each track's sound to the output; tracks without one get null.</summary>
    private void SetupSounds(StyleSequence.RenderedElement r)
    {
        for (int t = 0; t < 8; t++) _out.SetTrack(t, t < r.Sounds.Count ? r.Sounds[t] : null, _gm);
    }
    private Func<int, int, int, int, int>? _gm;

    public string? PlaybackError { get; private set; }
    private volatile bool _run;
    private Thread? _thread;

    private void Loop()
    {
        try { LoopCore(); }
        catch (Exception ex)
        {
            _run = false;
            PlaybackError = ex.Message;
            App.WriteCrashReport(ex, "Style Player");
            // A crashed loop must still clear its sustaining notes.
            try { _out.AllOff(); } catch { }
        }
    }

    private void LoopCore()
    {
        // 1 ms timer resolution keeps the note thread on time.
        MidiOut.timeBeginPeriod(1);
        try
        {
        while (_run)
        {
            while (_run && Synchro && !_armed) Thread.Sleep(4);
            if (!_run) return;
            int current;
            lock (_lock) current = _current;
            StyleSequence.RenderedElement r;
            // An unreadable element ends playback. The finally block still silences the output and
            // raises Stopped.
            try { r = _seq!.Render(current, _seq.SelectPlaylist(current, Minor), ExpandPa700Guitar); }
            catch (StyleFormatException) { return; }
            // An empty element would never advance, so playback stops.
            if (r.Length <= 0) return;
            SetupSounds(r);
            // Start the element from known per-track controls: sustain and modulation off, level from
            // the Style (fallback 100), expression, pitch bend centred, then the mixer's pan and sends.
            for (int t = 0; t < 8; t++)
            {
                _out.Control(t, 64, 0);
                _out.Control(t, 1, 0);
                // The Style level is refreshed per element. CC7 events in the element update it
                // later.
                _styleVol[t] = t < r.Sounds.Count && r.Sounds[t].Volume is >= 0 and <= 127 ? r.Sounds[t].Volume : 100;
                SendVolume(t);
                _out.Control(t, 11, t < r.Sounds.Count ? r.Sounds[t].Expression : 127);
                // 8192 is the centre of the 14-bit bend range.
                _out.Control(t, StyleTrackControl.PitchBend, 8192);
                _out.Control(t, 10, t < _nativeTrackMix.Count ? _nativeTrackMix[t].Pan : 64);
                if (t < _nativeTrackMix.Count)
                {
                    _out.Control(t, 91, _nativeTrackMix[t].MasterFx1Send);
                    _out.Control(t, 93, _nativeTrackMix[t].MasterFx2Send);
                }
            }
            ElementStarted?.Invoke(current);

            // Flatten notes into on/off events + CC events, merged in time order.
            // grid: note-off 0 < control 1 < note-on 2 at the same tick, so no instant ties.
            var evs = new List<(int T, int Pri, bool On, bool Drum, int Key, int Vel, int Track, (int Controller, int Value) Cc)>(r.Notes.Count * 2 + r.Controls.Count);
            foreach (var n in r.Notes)
            {
                var snd = n.Track < r.Sounds.Count ? r.Sounds[n.Track] : null;
                // Notes on the first two tracks, in bank MSB 120, or marked Fixed are never
                // retuned.
                bool drum = n.Track < 2 || snd?.Msb == 120 || n.Fixed;
                evs.Add((n.Tick, 2, true, drum, n.Key, n.Velocity, n.Track, (-1, 0)));
                // A note-off is clamped to the last tick, e.g. length 1536 and a note from 1500
                // lasting 100 ends at 1535, so it fires inside the element.
                evs.Add((Math.Min(r.Length - 1, n.Tick + n.Length), 0, false, drum, n.Key, 0, n.Track, (-1, 0)));
            }
            foreach (var c in r.Controls) evs.Add((c.Tick, 1, false, false, 0, 0, c.Track, (c.Controller, c.Value)));
            // List.Sort is not stable. Events with equal tick and priority can come out in any
            // order.
            evs.Sort((a, b) => a.T != b.T ? a.T.CompareTo(b.T) : a.Pri.CompareTo(b.Pri));

            // Keyed by source key and track. The stack holds the key actually sounded, so a chord
            // change mid-note still releases the right key. Overlapping notes on one key are
            // released newest first.
            var sounding = new Dictionary<(int K, int T), Stack<int>>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            double pos = 0, lastMs = 0;
            int idx = 0, bar = BarLength(r.Length);
            while (_run && pos < r.Length)
            {
                double ms = sw.Elapsed.TotalMilliseconds;
                double prev = pos;
                // Tempo is read on every pass, so tap-tempo changes take effect mid-element.
                pos += (ms - lastMs) * Tempo * StyleSequence.Ppq / 60000.0;
                lastMs = ms;
                bool switchingVariations;
                lock (_lock) switchingVariations = _queued >= 0 && _queued != current;
                // Breaks only when a bar line is crossed, e.g. bar 1536, prev 1530, pos 1540.
                // Events past prev are not sent.
                if (switchingVariations && (int)(pos / bar) > (int)(prev / bar))
                    break;                                          // a queued element starts on the bar line
                while (idx < evs.Count && evs[idx].T <= pos)
                {
                    var e = evs[idx++];
                    if (e.Cc.Controller == StyleTrackControl.ProgramChange)
                    {
                        // A saved program override ignores program changes in the pattern, as does
                        // a track without a sound.
                        if (!_seq.SavedProgramOverride && (uint)e.Track < (uint)r.Sounds.Count)
                        {
                            var s = r.Sounds[e.Track];
                            _out.SetTrack(e.Track, s with { Program = Math.Clamp(e.Cc.Value, 0, 127) }, _gm);
                        }
                    }
                    else if (e.Cc.Controller >= 0)
                    {
                        bool muted;
                        lock (_lock) muted = _muted.Contains(e.Track);
                        // Controller 130 is sent as CC1.
                        int cc = e.Cc.Controller == 130 ? 1 : e.Cc.Controller;
                        if (!muted && StyleTrackControl.Plays(cc))
                        {
                            // CC7 goes through the mixer, so master and mixer levels still apply.
                            if (cc == 7 && (uint)e.Track < 8)
                            {
                                _styleVol[e.Track] = e.Cc.Value;
                                SendVolume(e.Track);
                            }
                            else _out.Control(e.Track, cc, e.Cc.Value);
                        }
                    }
                    else
                    {
                        var k = (e.Key, e.Track);
                        if (e.On)
                        {
                            bool muted;
                            lock (_lock) muted = _muted.Contains(e.Track);
                            if (!muted)
                            {
                                int key = Transpose(e.Track, e.Key, e.Drum);
                                _out.NoteOn(e.Track, key, e.Vel);
                                if (!sounding.TryGetValue(k, out var st)) sounding[k] = st = new Stack<int>();
                                st.Push(key);   // balanced even if the track mutes mid-note
                            }
                        }
                        else if (sounding.TryGetValue(k, out var st) && st.Count > 0) _out.NoteOff(e.Track, st.Pop());
                    }
                }
                Thread.Sleep(1);        // note-paced, ~1 ms resolution
            }
            foreach (var ((_, t), st) in sounding) while (st.Count > 0) _out.NoteOff(t, st.Pop());   // element ended: silence what's still held
            if (!_run) break;
            // Variations loop; other elements fall back to the last variation played, unless
            // something is queued. An ending stops the style.
            int next;
            lock (_lock)
            {
                // A queued element wins. Without one, an ending stops, a variation repeats, and
                // anything else returns to the last variation.
                if (_queued >= 0) { next = _queued; _queued = -1; }
                else if (IsEnding(current)) { _run = false; break; }
                else if (IsVariation(current)) next = current;
                else next = _lastVariation;
                if (IsVariation(next)) _lastVariation = next;
                _current = next;
            }
        }
        }
        finally
        {
            // Paired with timeBeginPeriod above on every exit path.
            MidiOut.timeEndPeriod(1);
            _out.AllOff();
            _run = false;
            // Raised on every loop exit: Stop, ending, bad element or error.
            Stopped?.Invoke();
        }
    }

    /// <summary>Bar length used to time element switches: the first of 4/4, 3/4, 9/8 and 12/8 bars
    /// that divides the element evenly; a single beat otherwise.</summary>
    private static int BarLength(int elementLength)
    {
        // Each length must fit a whole number of times, e.g. 3456 fails 1536 but fits 1152 three
        // times. Anything under 1536 that is not 1152 or a multiple of it falls back to 384.
        foreach (int len in new[] { 1536, 1152, 1728, 2304 })
            if (elementLength >= len && elementLength % len == 0) return len;
        return StyleSequence.Ppq;
    }

    public void Dispose() { Stop(); _out.Dispose(); }
}
