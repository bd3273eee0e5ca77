/*
 * Turns note, controller and render calls into mixed stereo audio. NoteOn resolves a part's
 * address through the performance task's cached demand when one is set, or straight through the
 * resolver otherwise; a native sound goes to the part's native player, and anything else becomes
 * sampled voices. NoteOff and the sustain pedal route releases through Release, which queues its
 * work on _events; Render runs that queue first, then mixes each part into a scratch buffer. Each
 * part is filtered, ramped to its level, panned and sent to the reverb, chorus and delay buses
 * before the master gain and soft limit.
 */
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Playback;

namespace TORLEVEX.App.Audio;

/// <summary>The playing half of the synth: notes, controllers and the mixer that renders them.</summary>
public sealed partial class SampleSynth
{
    /// <summary>Default reverb send (0..127) of a part whose send was never programmed.</summary>
    private const int DefaultReverb = 20;
    /// <summary>Pitch bend range in semitones either way.</summary>
    private const double BendRange = 2;

    /// <summary>Starts a note on a part. Voices come from the performance task when one is set,
    /// else from the resolver: a native sound plays on the part's oscillator player, anything else
    /// as sampled voices.</summary>
    public void NoteOn(int part, int key, int velocity)
    {
        // The unsigned cast rejects negative parts and parts at or past Parts in one comparison;
        // for example, -1 becomes 4294967295.
        if (unchecked((uint)part) >= Parts || key is < 0 or > 127) return;
        // A note on with velocity 0 is treated as a note off, as in MIDI.
        if (velocity <= 0) { NoteOff(part, key, 0); return; }
        var task = PerformanceTask;
        // The task's resolver wins, so notes resolve through the same resolver the task was
        // prepared with.
        var resolver = task?.Resolver ?? _resolver;
        if (resolver is null) return;
        bool drum; int msb, lsb, program; Func<int> gm;
        // The part's fields are copied under the lock, so the slow resolving below runs without
        // holding it.
        lock (_partLock)
        {
            var p = _parts[part];
            if (!p.HasSound) return;
            (drum, msb, lsb, program, gm) = (p.Drum, p.Msb, p.Lsb, p.Program, p.Gm);
        }
        var all = Volatile.Read(ref _mix);
        var mix = all[part];
        // When any part is soloed, only the soloed parts sound.
        if (mix.Mute || (all.Any(m => m.Solo) && !mix.Solo)) return;
        if (key < mix.KeyLow || key > mix.KeyHigh || velocity < mix.VelocityLow || velocity > mix.VelocityHigh) return;
        // Drums keep their key: each key is its own instrument.
        int played = drum ? key : Math.Clamp(key + mix.Transpose, 0, 127);
        try
        {
            // Drum parts never take the native path.
            var native = drum ? null : task is not null
                ? task.ForAddress(false, msb, lsb, program).Sound(lsb, program)
                : resolver.NativeSound(msb, lsb, program);
            if (native is not null)
            {
                // When the resolver has no player for this bank, the note is dropped.
                if (NativePartFor(part, resolver, msb, lsb, program, native) is not { } np) return;
                // Keys maps the pressed key to the transposed key, so NoteOff releases the note
                // that actually sounded.
                if (np.Player.TryNoteOn(native, played, velocity, null)) np.Keys[key] = played;
                else FactoryPlaybackError = np.Player.LastError;
                return;
            }
            var voices = task is not null
                ? task.ForAddress(drum, msb, lsb, program).Voices(drum, msb, lsb, program, played, velocity)
                : resolver.ResolveAll(drum, msb, lsb, program, played, gm, velocity);
            if (voices.Count > 0) EnqueueVoices(part, key, velocity, mix, voices, drum);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // A sound that cannot be read stays silent; it is reported once.
            if (!_resolveFailed) AppLog.Warn("audio", $"sound {msb}/{lsb}/{program} cannot be played: {e.Message}");
            // The flag is set after the first failure, so later failures are not logged again.
            _resolveFailed = true;
        }
    }

    /// <summary>Releases a note. While the part's sustain pedal is down the release waits for the pedal.</summary>
    public void NoteOff(int part, int key, int releaseVelocity)
    {
        if (unchecked((uint)part) >= Parts || key is < 0 or > 127) return;
        // Native notes are released at once, even with the pedal down; the native player got the
        // pedal through SetSustain and holds them itself.
        if (Volatile.Read(ref _nativeParts[part]) is { } np && np.Keys.TryRemove(key, out var playedKey))
            np.Player.TryNoteOff(playedKey, releaseVelocity);
        // While the pedal is down, sampled keys are only recorded here; lifting the pedal releases
        // them all.
        if (_sustain[part])
        {
            lock (_partLock) _pedalHeld[part][key] = releaseVelocity;
            return;
        }
        Release(part, key);
    }

    /// <summary>A controller on a part. 128 is pitch bend (14-bit); see <see cref="StyleTrackControl"/>.</summary>
    public void Control(int part, int controller, int value)
    {
        if (unchecked((uint)part) >= Parts) return;
        // Pitch bend is 14-bit (0..16383), while every other controller is clamped to 0..127.
        int v = Math.Clamp(value, 0, controller == StyleTrackControl.PitchBend ? 16383 : 127);
        var native = Volatile.Read(ref _nativeParts[part]);
        switch (controller)
        {
            case 1: _mod[part] = v; break;
            case 7: SetChannelVolume(part, v); break;
            case 10: UpdateMix(part, m => m with { Pan = v }); break;
            case 11: UpdateMix(part, m => m with { Expression = v }); break;
            case 64:
                bool down = v >= 64;
                _sustain[part] = down;
                native?.Player.SetSustain(down);
                if (!down)
                {
                    int[] held;
                    // The held keys are copied and cleared under the lock, then released outside
                    // it.
                    lock (_partLock) { held = _pedalHeld[part].Keys.ToArray(); _pedalHeld[part].Clear(); }
                    foreach (var k in held) Release(part, k);
                }
                break;
            case 91: Volatile.Write(ref _reverbSend[part], v); break;
            case 93: Volatile.Write(ref _chorusSend[part], v); break;
            case >= 68 and <= 71:
                // The values are kept so that a native player made later gets them again in
                // NativePartFor.
                _soundControllerValues[part, controller - 68] = v;
                native?.Player.SoundController(controller, v);
                break;
            case 80 or 81:
                _soundSwitchLatch[part, controller - 80] = v >= 64;
                native?.Player.SoundController(controller, v);
                break;
            case 120 or 123: AllOff(part); break;
            case 121: ResetControllers(part); break;
            // 8192 is centre. For example, 16383 gives 8191/8192 × 2 ≈ +2 semitones, and 0 gives
            // −2.
            case StyleTrackControl.PitchBend: _bendSemitones[part] = (v - 8192) / 8192.0 * BendRange; break;
        }
    }

    /// <summary>Renders <paramref name="frames"/> interleaved stereo frames into the buffer,
    /// overwriting what it held.</summary>
    public void Render(float[] buffer, int frames)
    {
        while (_events.TryDequeue(out var e)) e();
        // Frames are interleaved stereo, so the sample count is twice the frame count.
        int n = frames * 2;
        Array.Clear(buffer, 0, n);
        // Scratch buffers only grow, and the bus buffers are reallocated together when _send is
        // too small.
        if (_partBuffer.Length < n) _partBuffer = new float[n];
        if (_send.Length < n) { _send = new float[n]; _chorus = new float[n]; _chorusHall = new float[n]; _scratch = new float[n]; _delaySend = new float[n]; }
        Array.Clear(_send, 0, n); Array.Clear(_chorus, 0, n); Array.Clear(_chorusHall, 0, n); Array.Clear(_delaySend, 0, n);
        var mixes = Volatile.Read(ref _mix);
        bool solo = mixes.Any(m => m.Solo), echo = false;
        int nativeVoices = 0;
        for (int part = 0; part < Parts; part++)
        {
            var m = mixes[part];
            var np = Volatile.Read(ref _nativeParts[part]);
            bool hasVoices = _voices.Exists(v => v.Part == part);
            // Muted or unsoloed parts lose their voices here rather than pausing them, so unmuting
            // does not bring back notes already playing.
            if ((!hasVoices && np is null) || m.Mute || (solo && !m.Solo))
            {
                Volatile.Write(ref _peaks[part], 0);
                _voices.RemoveAll(v => v.Part == part && (m.Mute || (solo && !m.Solo)));
                continue;
            }
            Array.Clear(_partBuffer, 0, n);
            double pitch = _pitch[part] = AdvancePitch(part, frames);
            int echoSend = 0;
            // The loop runs backwards so that RemoveAt does not skip the next voice.
            for (int i = _voices.Count - 1; i >= 0; i--)
            {
                var v = _voices[i];
                if (v.Part != part) continue;
                echoSend = Math.Max(echoSend, v.EffectSend);
                // Wet-only voices are mixed into scratch and reach only the reverb send, not the
                // dry part buffer.
                if (!MixVoice(v, v.WetOnly ? _scratch : _partBuffer, frames, pitch, m, v.WetOnly)) _voices.RemoveAt(i);
                if (v.WetOnly) { for (int k = 0; k < n; k++) _send[k] += _scratch[k]; }
            }
            // The track's echo send feeds the part's voices to the delay bus.
            if (echoSend > 0)
            {
                echo = true;
                // The echo level is the largest send among the part's voices, scaled to 0..1.
                float level = Math.Min(echoSend, 127) / 127f;
                for (int k = 0; k < n; k++) _delaySend[k] += _partBuffer[k] * level;
            }
            if (np is not null)
            {
                // The native player follows the same pitch ratio as the sampled voices.
                np.Player.PitchRatio = pitch;
                Array.Clear(_scratch, 0, n);
                np.Player.Render(_scratch.AsSpan(0, n));
                if (np.Player.LastError is { } failure) FactoryPlaybackError = failure;
                for (int k = 0; k < n; k++) _partBuffer[k] += _scratch[k];
                nativeVoices += np.Player.ActiveVoices;
            }
            if (m.FilterEnabled) _filters[part].Process(_partBuffer, 0, frames, m.CutoffHz, m.ResonanceQ);
            // The part level moves from the last block's to this block's across the block, so
            // fader moves do not click.
            double target;
            // A mix volume overrides the part's own. For example, Volume 127 and Expression 64
            // give a target of about 0.504.
            lock (_partLock) target = (m.Volume is { } mv ? mv / 127.0 : _parts[part].Volume) * m.Expression / 127.0;
            double from = _sourceVolumes[part];
            _sourceVolumes[part] = target;
            // Pan 64 keeps both sides at 1. For example, pan 96 gives left 31/63 ≈ 0.49 and right
            // 1, and pan 0 gives left 1 and right 0.
            double left = m.Pan <= 64 ? 1 : (127 - m.Pan) / 63.0, right = m.Pan >= 64 ? 1 : m.Pan / 64.0;
            _ownSend[part] = np is not null;
            // A native sound brings its own reverb, chorus and chorus-to-reverb levels, while
            // sampled parts pass reverb 20 and chorus 0.
            var (reverb, chorus) = EffectSends(part, np?.Reverb ?? DefaultReverb, np?.Chorus ?? 0);
            float reverbLevel = reverb / 127f, chorusLevel = chorus / 127f, toHall = (np?.ChorusToReverb ?? 0) / 127f;
            float peak = 0;
            for (int f = 0; f < frames; f++)
            {
                // The gain moves linearly from the last block's level to the target across this
                // block.
                double g = from + (target - from) * f / frames;
                float l = (float)(_partBuffer[2 * f] * g * left), r = (float)(_partBuffer[2 * f + 1] * g * right);
                buffer[2 * f] += l; buffer[2 * f + 1] += r;
                _send[2 * f] += l * reverbLevel; _send[2 * f + 1] += r * reverbLevel;
                _chorus[2 * f] += l * chorusLevel; _chorus[2 * f + 1] += r * chorusLevel;
                if (toHall > 0) { _chorusHall[2 * f] += l * chorusLevel * toHall; _chorusHall[2 * f + 1] += r * chorusLevel * toHall; }
                peak = Math.Max(peak, Math.Max(Math.Abs(l), Math.Abs(r)));
            }
            Volatile.Write(ref _peaks[part], peak);
        }
        // The buses are processed once, after every part has added its share.
        _hall.AddFrom(buffer, _send, frames);
        _hall.AddChorus(buffer, _chorus, frames);
        _chorusHallReturn.AddFrom(buffer, _chorusHall, frames);
        if (echo) { Array.Clear(_scratch, 0, n); _soundFx.Add(buffer, _scratch, _delaySend, frames); }
        float master = (float)AppliedMaster, outPeak = 0;
        bool clipped = false;
        // Clipped reports a level over 1 before the soft limit, so it can be set even when the
        // limited output stays inside the range.
        for (int i = 0; i < n; i++)
        {
            float x = buffer[i] * master;
            if (Math.Abs(x) > 1) clipped = true;
            buffer[i] = SoftLimit(x);
            outPeak = Math.Max(outPeak, Math.Abs(buffer[i]));
        }
        OutputPeak = outPeak;
        Clipped = clipped;
        ActiveVoices = _voices.Count + nativeVoices;
    }

    /// <summary>Stops the part's native player and forgets its held keys.</summary>
    private void ClearNative(int part)
    {
        if (Volatile.Read(ref _nativeParts[part]) is not { } np) return;
        np.Player.Panic();
        np.Keys.Clear();
    }

    /// <summary>The part's native player for this sound, made (or remade after a bank, program or
    /// resolver change) on demand; null when the resolver has no player for the bank.</summary>
    private NativePart? NativePartFor(int part, SoundResolver resolver, int msb, int lsb, int program, Pa700SoundParameters sound)
    {
        var np = Volatile.Read(ref _nativeParts[part]);
        // The existing player is reused only for the same resolver and address; otherwise the old
        // one is stopped and replaced.
        if (np is not null && ReferenceEquals(np.Owner, resolver) && np.Msb == msb && np.Lsb == lsb && np.Program == program)
            return np;
        if (resolver.CreateNativePlayer(lsb) is not { } player) return null;
        ClearNative(part);
        np = new NativePart(resolver, msb, lsb, program, sound, player, sound.ReverbSend, sound.ChorusSend, sound.ChorusToReverb);
        // The new player is given the stored sound controllers and the pedal state, so it starts
        // where the part left off.
        for (int c = 68; c <= 71; c++) player.SoundController(c, _soundControllerValues[part, c - 68]);
        player.SetSustain(_sustain[part]);
        Volatile.Write(ref _nativeParts[part], np);
        return np;
    }

    /// <summary>Starts the release of a key's voices; one-shot voices play on to their end.</summary>
    private void Release(int part, int key)
        => _events.Enqueue(() =>
        {
            // This runs inside Render, through _events.
            foreach (var v in _voices)
                if (v.Part == part && v.Key == key && !v.Released && !v.OneShot)
                {
                    // ReleaseEnvelope starts at 1 and falls by releaseStep each frame in MixVoice.
                    v.Released = true;
                    v.ReleaseAt = v.Age;
                    v.ReleaseEnvelope = 1;
                    // A captured voice plays its own recorded release from where it starts.
                    if (v.Captured && v.CapturedReleaseStart >= 0 && v.Pos < v.CapturedReleaseStart) v.Pos = v.CapturedReleaseStart;
                }
        });

    /// <summary>Mixes one voice into <paramref name="dst"/> (cleared first when it is the wet-only
    /// scratch buffer). False when the voice has ended.</summary>
    private bool MixVoice(Voice v, float[] dst, int frames, double pitch, PartMix m, bool clearFirst)
    {
        if (clearFirst) Array.Clear(dst, 0, frames * 2);
        var pcm = v.Pcm;
        int len = pcm.Length;
        if (len == 0) return false;
        // After a captured release has begun, the recording plays out without its loop.
        bool capturedRelease = v.Released && v.Captured && v.CapturedReleaseStart >= 0;
        // A loop is used only when it lies wholly inside the PCM.
        bool loops = !v.OneShot && !capturedRelease && v.LoopStart >= 0 && v.LoopLength > 0 && v.LoopStart + v.LoopLength <= len;
        int end = loops ? v.LoopStart + v.LoopLength : len;
        // For example, ReleaseMs 250 at Rate 48000 gives a step of 1/12000, so the release fades
        // out over 12000 frames.
        double releaseStep = 1000.0 / (Math.Max(1, v.ReleaseMs ?? m.ReleaseMs) * Rate);
        double step = v.Step * pitch;
        for (int f = 0; f < frames; f++)
        {
            if (v.Pos >= end)
            {
                if (!loops) return false;
                // Pos is folded back by whole loop lengths. For example, with LoopStart 100,
                // LoopLength 50 and Pos 152.5, Pos becomes 102.5.
                v.Pos -= v.LoopLength * Math.Floor((v.Pos - v.LoopStart) / v.LoopLength);
            }
            int i = (int)v.Pos;
            double frac = v.Pos - i;
            // At the end of the range, the next sample is the loop start when WrapLoopBoundary is
            // set; otherwise the last sample repeats.
            int j = i + 1 < end ? i + 1 : loops && v.WrapLoopBoundary ? v.LoopStart : i;
            double l = pcm[i] + (pcm[j] - pcm[i]) * frac;
            var right = v.Right;
            // A mono voice, or a right channel too short for this position, plays the left sample
            // on both sides.
            double r = right is not null && i < right.Length && j < right.Length ? right[i] + (right[j] - right[i]) * frac : l;
            double env = capturedRelease ? 1 : Envelope(v, m);
            // The drum attack rises linearly; for example, 5 ms at 48000 reaches full level after
            // 240 frames. The decay falls to e^-1 after DrumDecay ms.
            if (v.DrumAttack > 0) env *= Math.Min(1, v.Age * 1000.0 / (v.DrumAttack * (double)Rate));
            if (v.DrumDecay > 0) env *= Math.Exp(-v.Age * 1000.0 / (v.DrumDecay * (double)Rate));
            if (v.Released && !capturedRelease)
            {
                env *= v.ReleaseEnvelope;
                v.ReleaseEnvelope -= releaseStep;
                if (v.ReleaseEnvelope <= 0) return false;
            }
            // Dividing by 32768 scales the 16-bit samples to about ±1.
            double g = v.Gain * env / 32768.0;
            dst[2 * f] += (float)(l * g * v.LeftGain);
            dst[2 * f + 1] += (float)(r * g * v.RightGain);
            v.Pos += step;
            v.Age++;
        }
        return true;
    }
}
