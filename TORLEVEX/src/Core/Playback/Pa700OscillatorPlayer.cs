/*
 * Turns oscillator selections into an interleaved stereo float mix, with per-voice envelopes, an
 * optional cascaded low-pass filter and voice stealing. A note is built by PrepareNoteOn, which
 * checks controller conditions and builds attack voices, and admitted by Start. PrepareNoteOff
 * builds release-triggered voices, and Release moves the attack voices into their release phase
 * and adds those voices. Render advances every voice's position and age once per frame and drops
 * voices whose release has finished or whose PCM runs out. Controller state, round-robin counters,
 * the voice list and the held-note list persist across all these calls, and nothing here
 * synchronises access to them.
 */
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Playback;

/// <summary>Renders decoded oscillators through the documented DSP model.</summary>
public sealed class Pa700OscillatorPlayer(IPa700WaveSource sources, int rate = 48000)
{
    IPa700WaveSource _sources = sources;
    /// <summary>
    /// Last clamped values of controllers 80, 81, 1 and 2, in that index order; 64 or more counts
    /// as down.
    /// </summary>
    readonly int[] _soundControllers = new int[4];
    /// <summary>
    /// Rising-edge latches for indices 0 and 1, so a press and release between two note-ons still
    /// counts as down for the next PrepareNoteOn, which clears them.
    /// </summary>
    readonly bool[] _latchedControllers = new bool[2];
    readonly Random _random = new();
    /// <summary>
    /// Rotation counter per sound and alternate group 9, 10 or 11, advanced on each attack build
    /// that finds members of that group.
    /// </summary>
    readonly Dictionary<(Pa700SoundParameters Sound, int Group), int> _cycles = [];
    readonly List<Voice> _voices = new(256);
    /// <summary>
    /// Started notes not yet released; NoteOff searches this by key and Start caps it at 256.
    /// </summary>
    readonly List<PreparedNote> _held = new(256);

    /// <summary>
    /// After this, oscillators with conditions 5 to 8 count as up until new controller input
    /// arrives.
    /// </summary>
    public void ResetInputState()
    {
        Array.Clear(_soundControllers);
        Array.Clear(_latchedControllers);
    }

    public void SoundController(int controller, int value)
    {
        int index = controller switch
        {
            80 => 0,
            81 => 1,
            1 => 2,
            2 => 3,
            _ => -1
        };
        if (index < 0) return;
        // Down state is read before the store, so only a change from below 64 to 64 or above sets
        // a latch; for example, 80 going 0, 127, 0 before a note-on still plays condition 5
        // oscillators for that note.
        bool wasDown = _soundControllers[index] >= 64;
        _soundControllers[index] = Math.Clamp(value, 0, 127);
        if (index is 0 or 1 && !wasDown && value >= 64)
            _latchedControllers[index] = true;
    }

    /// <summary>
    /// Indices 2 and 3 count only their current value; 0 and 1 also count a pending latch.
    /// </summary>
    bool ControllerDown(int index) =>
        _soundControllers[index] >= 64 || index < 2 && _latchedControllers[index];

    /// <summary>
    /// Values outside 8000 to 192000 throw during construction.
    /// </summary>
    public int Rate { get; } = rate is >= 8000 and <= 192000 ? rate : throw new ArgumentOutOfRangeException(nameof(rate));
    public double PitchRatio { get; set; } = 1;
    public int ActiveVoices => _voices.Count;
    public double Peak { get; private set; }
    public bool SourceExhaustedWhileHeld { get; private set; }
    public bool SilenceMissingSources { get; init; }
    public bool UseNativeDamperPolicy { get; set; }
    public int[] ActiveOscillators => _voices.Select(v => v.Oscillator).ToArray();

    public void NoteOn(Pa700SoundParameters sound, int key, int velocity,
        Func<Pa700SelectedSource, OscillatorDsp> calibration) =>
        NoteOn(sound, key, velocity, (source, _, _) => calibration(source));

    /// <summary>Prepares a note and starts it immediately.</summary>
    public void NoteOn(Pa700SoundParameters sound, int key, int velocity,
        Func<Pa700SelectedSource, int, int, OscillatorDsp> calibration) =>
        Start(PrepareNoteOn(sound, key, velocity, calibration));

    /// <summary>Decodes source selection and allocates the complete note.</summary>
    public PreparedNote PrepareNoteOn(Pa700SoundParameters sound, int key, int velocity,
        Func<Pa700SelectedSource, int, int, OscillatorDsp> calibration)
    {
        // Velocity 0 throws here, so it cannot act as a note-off.
        if (key is < 0 or > 127 || velocity is < 1 or > 127) throw new ArgumentOutOfRangeException(nameof(key));
        // Every oscillator's trigger encoding is validated up front.
        foreach (var oscillator in sound.Oscillators)
            Trigger(sound, oscillator.Number);
        var eligible = new HashSet<int>();
        foreach (var state in sound.Oscillators)
        {
            var data = sound.OscillatorBytes(state.Number).Span;
            // Byte 39 is the condition: 1 to 3 play, 4 never plays, 5 to 8 need controller index 0
            // to 3 down, and any other value, including groups 9 to 11, plays.
            var condition = data[39];
            bool live = condition switch
            {
                1 or 2 or 3 or 4 => condition != 4,
                5 or 6 or 7 or 8 => ControllerDown(condition - 5),
                _ => true,
            };
            // On an imported layout, byte 40 equal to 1 mutes the oscillator while controller 80
            // or 81 is down or latched.
            if (sound.IsImportedLayout && sound.OscillatorBytes(state.Number).Span[40] == 1
                && (ControllerDown(0) || ControllerDown(1)))
                live = false;
            if (live) eligible.Add(state.Number);
        }
        // Only phase 0 voices are built now; the eligible set is stored on the note so its release
        // voices follow the same controller decisions.
        var initialVoices = BuildVoices(sound, key, velocity, calibration, phase: 0, eligible);
        // Latches are consumed by this note even if it is never started.
        Array.Clear(_latchedControllers);
        var note = new PreparedNote(this, sound, key, velocity, calibration, initialVoices)
        { Eligible = eligible };
        foreach (var voice in initialVoices) voice.Note = note;
        return note;
    }

    public void Start(PreparedNote note)
    {
        // A prepared note starts once, and only on the player that built it.
        if (note.Owner != this || note.Started || note.Ended)
            throw new InvalidOperationException("Invalid prepared note owner/state.");
        // Stealing may evict voices of other notes so every attack voice fits.
        MakeRoom(note.Attacks.Count);
        if (_held.Count >= 256) throw new InvalidOperationException("Native voice limit reached.");
        note.Started = true;
        _voices.AddRange(note.Attacks);
        _held.Add(note);
    }

    /// <summary>
    /// Maps bytes 37 and 38 to a phase: 0 attack, 1 note-off release, 2 release voices built only
    /// for a nonzero release velocity. Any other pair, or a condition above 11, throws
    /// NotSupportedException.
    /// </summary>
    static int Trigger(Pa700SoundParameters sound, int number)
    {
        var data = sound.OscillatorBytes(number).Span;
        if (data[39] > 11) throw new NotSupportedException("This oscillator condition trigger has not been verified.");
        return data[37] switch
        {
            0 when data[38] == 0 => 0,
            1 when data[38] == 0 => 1,
            1 when data[38] == 1 => 2,
            _ => throw new NotSupportedException("This oscillator trigger encoding has not been verified."),
        };
    }

    /// <summary>
    /// The root cancels out, giving key plus transpose plus cents over 100; key 60, transpose 2 and
    /// 50 cents give 62.5.
    /// </summary>
    public static double SoundingPitch(int key, int transposeSemitones, double pitchCents, int sampleRoot) =>
        sampleRoot + (key + transposeSemitones - sampleRoot + pitchCents / 100);

    /// <summary>
    /// Builds one phase's voices from the key and velocity selections, skipping silent, ineligible
    /// or out-of-range oscillators and validating calibration and PCM; at phase 0 it then keeps one
    /// oscillator per alternate group.
    /// </summary>
    List<Voice> BuildVoices(Pa700SoundParameters sound, int key, int velocity,
        Func<Pa700SelectedSource, int, int, OscillatorDsp> calibration, int phase,
        HashSet<int>? eligible = null)
    {
        var result = new List<Voice>();
        foreach (var selection in sound.SelectSources(key, velocity))
        {
            if (Trigger(sound, selection.Oscillator) != phase) continue;
            if (eligible is not null && !eligible.Contains(selection.Oscillator)) continue;
            // NONE remains silent. Unknown sample/multisample metadata is
            // completely unavailable; never substitute another sample.
            if (selection.Bank == 0 && selection.Multisample == 819) continue;
            // A zero level word would give zero gain, so no voice is made.
            if (selection.LevelWord == 0 || selection.Parameters.AmpLevelWord == 0) continue;
            int pitchKey = key + selection.Parameters.TransposeSemitones;
            // Transposed pitch outside 0..127 is excluded.
            if (pitchKey is < 0 or > 127) continue;
            // For phase 2 the velocity passed in is the release velocity.
            var dsp = calibration(selection, key, velocity);
            dsp.Validate(Rate);
            OscillatorWave wave = _sources.Resolve(selection, pitchKey);
            if (wave is null && SilenceMissingSources) continue;
            if (wave is null)
                throw new InvalidDataException($"OSC {selection.Oscillator}: selected source is unavailable. No substitute or partial mix was played.");
            // Rejects PCM Render cannot walk: under two frames leaves nothing to interpolate, and
            // a loop must lie inside the data and span at least two frames; LoopLength 0 means
            // one-shot.
            if (wave.Rate is < 8000 or > 192000 || wave.Root is < 0 or > 127 ||
                wave.ReferenceLevelWord is < 1 or > 32768 ||
                wave.Left.Length < 2 || wave.Right.Length != wave.Left.Length ||
                wave.LoopStart < -1 || wave.LoopLength < 0 ||
                wave.LoopLength > 0 && (wave.LoopStart < 0 || wave.LoopStart > wave.Left.Length - wave.LoopLength || wave.LoopLength < 2))
                throw new InvalidDataException("Invalid oscillator PCM or loop.");
            result.Add(new Voice
            {
                Wave = wave, Dsp = dsp, Key = key,
                Oscillator = selection.Oscillator,
                ReleaseTriggered = phase > 0,
                AttackFrames = dsp.Amp.AttackSeconds * Rate,
                DecayFrames = dsp.Amp.DecaySeconds * Rate,
                SlopeFrames = dsp.Amp.SlopeSeconds * Rate,
                AttackSlope = dsp.Amp.AttackSeconds > 0 ? (dsp.Amp.Attack - dsp.Amp.Start) / (dsp.Amp.AttackSeconds * Rate) : 0,
                DecaySlope = dsp.Amp.DecaySeconds > 0 ? (dsp.Amp.Break - dsp.Amp.Attack) / (dsp.Amp.DecaySeconds * Rate) : 0,
                SustainSlope = dsp.Amp.SlopeSeconds > 0 ? (dsp.Amp.Sustain - dsp.Amp.Break) / (dsp.Amp.SlopeSeconds * Rate) : 0,
                ReleaseMultiplier = dsp.Amp.ReleaseTimeConstantSeconds is { } e
                    ? Math.Exp(-1 / (Rate * e)) : 0,
                Step = Math.Pow(2, (SoundingPitch(key, selection.Parameters.TransposeSemitones,
                    dsp.PitchCents, wave.Root) - wave.Root) / 12) * wave.Rate / Rate,
                Gain = (double)selection.LevelWord / wave.ReferenceLevelWord *
                    (selection.Parameters.AmpLevelWord / (double)wave.ReferenceLevelWord) * dsp.VelocityGain,
            });
        }
        // Release phases keep every matching oscillator.
        if (phase == 0)
        {
            foreach (var group in new[] { 9, 10, 11 })
            {
                var matches = result.Where(v => sound.OscillatorBytes(v.Oscillator).Span[39] == group)
                    .Select(v => v.Oscillator).Distinct().OrderBy(x => x).ToArray();
                if (matches.Length == 0) continue;
                var cycleKey = (sound, group);
                int cycle = _cycles.GetValueOrDefault(cycleKey);
                // Group 11 picks at random; 9 and 10 rotate, so members 2, 5, 7 with counter 4
                // pick index 1, oscillator 5. The counter wraps to 0 instead of overflowing.
                int selected = matches[group == 11 ? _random.Next(matches.Length) : cycle % matches.Length];
                _cycles[cycleKey] = cycle == int.MaxValue ? 0 : cycle + 1;
                result.RemoveAll(v => sound.OscillatorBytes(v.Oscillator).Span[39] == group && v.Oscillator != selected);
            }
        }
        return result;
    }

    /// <summary>
    /// ToArray prepares every release before Release removes notes from the list being enumerated.
    /// </summary>
    public void NoteOff(int key, int releaseVelocity = 0)
    {
        foreach (var release in _held.Where(h => h.Key == key)
                     .Select(h => PrepareNoteOff(h, releaseVelocity)).ToArray())
            Release(release, sustain: false);
    }

    /// <summary>
    /// Builds release voices without changing playback, so it can run ahead of Release.
    /// </summary>
    public PreparedRelease PrepareNoteOff(PreparedNote note, int releaseVelocity = 0)
    {
        if (note.Owner != this || releaseVelocity is < 0 or > 127)
            throw new ArgumentException("Invalid release owner/velocity.");
        // Phase 1 uses the note-on velocity; phase 2 exists only for a release velocity above 0.
        var releases = BuildVoices(note.Sound, note.Key, note.Velocity,
            note.Calibration, phase: 1, note.Eligible);
        if (releaseVelocity > 0)
            releases.AddRange(BuildVoices(note.Sound, note.Key, releaseVelocity,
                note.Calibration, phase: 2, note.Eligible));
        foreach (var release in releases)
        {
            release.Note = note;
            // The with expression gives each release voice a loop-free copy, so it plays once and
            // ends by exhaustion or by its envelope.
            release.Wave = release.Wave with { LoopStart = -1, LoopLength = 0 };
        }
        return new(note, releases);
    }

    /// <summary>
    /// Releasing an ended note does nothing, so a second release, or one after Panic, is ignored.
    /// </summary>
    public void Release(PreparedRelease release, bool sustain = false)
    {
        var note = release.Note;
        if (note.Owner != this) throw new InvalidOperationException("Prepared release belongs to another player.");
        // A note that has already ended has nothing left to release.
        if (note.Ended) return;
        if (!note.Started) throw new InvalidOperationException("Release precedes note start.");
        ReleaseAttacks(note, sustain);
        // With sustain, voices skipped by ReleaseAttacks keep holding until EndSustain.
        note.SustainPending = sustain;
        // The attack voices just released are now preferred steal victims.
        MakeRoom(release.Voices.Count);
        note.Ended = true;
        _held.Remove(note);
        _voices.AddRange(release.Voices);
    }

    public void EndSustain(PreparedNote note)
    {
        if (note.Owner != this) throw new InvalidOperationException("Invalid sustain owner.");
        // Without a pending sustained release, this returns, so repeated calls change nothing.
        if (!note.SustainPending) return;
        note.SustainPending = false;
        ReleaseAttacks(note, sustain: false);
    }

    /// <summary>
    /// ReleaseFrom captures the held envelope value at the current age, so the release starts from
    /// where the voice is instead of jumping.
    /// </summary>
    void ReleaseAttacks(PreparedNote note, bool sustain)
    {
        foreach (var voice in _voices)
        {
            if (voice.Note != note || voice.Off >= 0 || voice.ReleaseTriggered) continue;
            // Oscillator numbers are 1-based.
            var parameters = note.Sound.Oscillators[voice.Oscillator - 1];
            // Under the native policy, keys at or above NoNoteOffFrom ignore note-off; 128 or more
            // disables this.
            if (UseNativeDamperPolicy &&
                (parameters.NoNoteOffFrom < 128 && note.Key >= parameters.NoNoteOffFrom)) continue;
            // While sustaining, only DamperMode 1 oscillators under the native policy release now.
            if (sustain && !(UseNativeDamperPolicy && parameters.DamperMode == 1)) continue;
            voice.ReleaseFrom = voice.Dsp.Amp.Held(voice.Age / (double)Rate);
            voice.FilterReleaseFrom = voice.Dsp.FilterEnvelope?.Held(voice.Age / (double)Rate) ?? 0;
            // Off at 0 or above marks the voice released for envelopes, removal and stealing.
            voice.Off = voice.Age;
        }
    }

    /// <summary>
    /// Each pass evicts one voice: any released voice beats any held one, then the lower StealLevel
    /// wins, ties keeping the earliest index.
    /// </summary>
    void MakeRoom(int incoming)
    {
        while (_voices.Count + incoming > 256)
        {
            // A released voice is stolen first, otherwise the least audible
            // live voice.
            int victim = 0;
            bool victimReleased = _voices[0].Off >= 0 || _voices[0].ReleaseTriggered;
            double victimLevel = StealLevel(_voices[0]);
            for (int i = 1; i < _voices.Count; i++)
            {
                var v = _voices[i];
                bool released = v.Off >= 0 || v.ReleaseTriggered;
                double level = StealLevel(v);
                if (released && !victimReleased || released == victimReleased && level < victimLevel) { victim = i; victimReleased = released; victimLevel = level; }
            }
            _voices.RemoveAt(victim);
        }
    }

    /// <summary>
    /// An unrendered voice has no LastPeak, so its loudness is estimated from gain and its larger
    /// start or attack level.
    /// </summary>
    static double StealLevel(Voice voice) => voice.Age == 0
        ? Math.Abs(voice.Gain) * Math.Max(Math.Abs(voice.Dsp.Amp.Start), Math.Abs(voice.Dsp.Amp.Attack))
        : voice.LastPeak;

    public void Panic()
    {
        // Marking held notes ended makes their later Release a no-op and their Start throw.
        foreach (var note in _held) note.Ended = true;
        _voices.Clear(); _held.Clear(); Peak = 0; SourceExhaustedWhileHeld = false;
    }

    /// <summary>
    /// Holds releaseFrom through ReleaseDelaySeconds, then decays exponentially toward ReleaseLevel
    /// with a time constant, jumps there for zero ReleaseSeconds, or moves linearly.
    /// </summary>
    static double Envelope(Voice v, OscillatorEnvelope envelope, double releaseFrom, int rate)
    {
        if (v.Off < 0) return envelope.Held(v.Age / (double)rate);
        double releaseAge = (v.Age - v.Off) / (double)rate - envelope.ReleaseDelaySeconds;
        if (releaseAge < 0) return releaseFrom;
        // With releaseFrom 1, ReleaseLevel 0 and tau 0.1 s, the value after 0.1 s is e^-1, about
        // 0.37.
        return envelope.ReleaseTimeConstantSeconds is { } tau
            ? envelope.ReleaseLevel + (releaseFrom - envelope.ReleaseLevel) * Math.Exp(-releaseAge / tau)
            : envelope.ReleaseSeconds == 0 ? envelope.ReleaseLevel
            : OscillatorEnvelope.Lerp(releaseFrom, envelope.ReleaseLevel, releaseAge / envelope.ReleaseSeconds);
    }

    /// <summary>
    /// Held amplitude uses the slopes precomputed in BuildVoices, subtracting each segment's frames
    /// in turn: with 480 attack frames, age 600 lands 120 frames into decay.
    /// </summary>
    double Amplitude(Voice v)
    {
        var a = v.Dsp.Amp;
        if (v.Off < 0)
        {
            double age = v.Age;
            if (age < v.AttackFrames)
                return a.Start + age * v.AttackSlope;
            age -= v.AttackFrames;
            if (age < v.DecayFrames)
                return a.Attack + age * v.DecaySlope;
            age -= v.DecayFrames;
            return age < v.SlopeFrames
                ? a.Break + age * v.SustainSlope
                : a.Sustain;
        }
        return a.ReleaseTimeConstantSeconds is not { } tau
            ? Envelope(v, a, v.ReleaseFrom, Rate)
            : Amplitude(v, tau);
    }

    /// <summary>
    /// One multiplication per frame; the exact value is recomputed when the last value isn't from
    /// the preceding age, including the first frame, and every 256 frames to limit rounding drift.
    /// </summary>
    double Amplitude(Voice v, double tau)
    {
        double releaseAge = (v.Age - v.Off) / (double)Rate - v.Dsp.Amp.ReleaseDelaySeconds;
        if (releaseAge < 0)
            return v.ReleaseFrom;
        if (v.ReleaseAmplitudeAge != v.Age - 1 || (v.Age & 255) == 0)
            v.ReleaseAmplitude = (v.ReleaseFrom - v.Dsp.Amp.ReleaseLevel) * Math.Exp(-releaseAge / tau);
        else
            v.ReleaseAmplitude *= v.ReleaseMultiplier;
        v.ReleaseAmplitudeAge = v.Age;
        return v.Dsp.Amp.ReleaseLevel + v.ReleaseAmplitude;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void Render(Span<float> output)
    {
        // Output is interleaved left and right.
        if (output.Length % 2 != 0) throw new ArgumentException("Whole stereo frames required.");
        // The buffer is overwritten, not mixed into.
        output.Clear();
        // A nonfinite ratio or one outside 0.25 to 4 falls back to 1 rather than being clamped.
        double pitch = double.IsFinite(PitchRatio) && PitchRatio is >= .25 and <= 4 ? PitchRatio : 1;
        // Iterating backwards keeps unvisited indices valid after RemoveAt.
        for (int vi = _voices.Count - 1; vi >= 0; vi--)
        {
            var v = _voices[vi];
            bool remove = false;
            var left = v.Wave.Left.Span;
            var right = v.Wave.Right.Span;
            double levelPeak = 0;
            for (int o = 0; o < output.Length; o += 2)
            {
                // Removal counts frames since Off against delay plus ReleaseSeconds.
                if (v.Off >= 0 && v.Age - v.Off >= Rate * (v.Dsp.Amp.ReleaseDelaySeconds + v.Dsp.Amp.ReleaseSeconds))
                { remove = true; break; }
                bool loops = v.Wave.LoopLength > 0;
                // Folds the position back into the loop keeping the fraction: start 100, length
                // 50, position 152.5 becomes 102.5.
                if (loops && v.Pos >= v.Wave.LoopStart + v.Wave.LoopLength)
                    v.Pos = v.Wave.LoopStart + (v.Pos - v.Wave.LoopStart) % v.Wave.LoopLength;
                int i = (int)v.Pos, next = i + 1;
                // On the last loop frame, interpolation continues from the loop start.
                if (loops && next >= v.Wave.LoopStart + v.Wave.LoopLength) next = v.Wave.LoopStart;
                if (i >= left.Length || next >= left.Length)
                {
                    // An exhausted release voice just ends; an exhausted held
                    // attack voice is flagged.
                    SourceExhaustedWhileHeld |= v.Off < 0 && !v.ReleaseTriggered;
                    remove = true; break;
                }
                double f = v.Pos - i;
                double sl = left[i] + (left[next] - left[i]) * f;
                double sr = right[i] + (right[next] - right[i]) * f;
                if (v.Dsp.FilterEnabled)
                {
                    // Coefficients are set on the first frame, then every 32 frames only when a
                    // filter envelope moves the cutoff.
                    if (v.Age == 0 || (v.Dsp.FilterEnvelope is not null && (v.Age & 31) == 0))
                    {
                        double env = v.Dsp.FilterEnvelope is { } fe ? Envelope(v, fe, v.FilterReleaseFrom, Rate) : 0;
                        // 1000 Hz with env 0.5, 2 octaves and no key tracking gives 2000 Hz; the
                        // result stays between 10 Hz and 0.49 × Rate.
                        double cutoff = Math.Clamp(v.Dsp.CutoffHz * Math.Pow(2, env * v.Dsp.FilterOctaves + v.Dsp.KeyTrackOctaves), 10, Rate * .49);
                        // Standard biquad low-pass coefficients divided by a0 = 1 + alpha.
                        double w = Math.Tau * cutoff / Rate, cs = Math.Cos(w);
                        double alpha = Math.Sin(w) / (2 * v.Dsp.Q), den = 1 + alpha;
                        v.B0 = (1 - cs) / (2 * den);
                        v.B1 = (1 - cs) / den;
                        v.B2 = v.B0;
                        v.A1 = -2 * cs / den;
                        v.A2 = (1 - alpha) / den;
                    }
                    // Identical stages cascade in transposed direct form II, each keeping two
                    // state values per channel across Render calls.
                    for (int q = 0; q < v.Dsp.FilterStages; q++)
                    {
                        double outLeft = v.B0 * sl + v.L1[q];
                        double outRight = v.B0 * sr + v.R1[q];
                        v.L1[q] = v.B1 * sl - v.A1 * outLeft + v.L2[q];
                        v.L2[q] = v.B2 * sl - v.A2 * outLeft;
                        v.R1[q] = v.B1 * sr - v.A1 * outRight + v.R2[q];
                        v.R2[q] = v.B2 * sr - v.A2 * outRight;
                        sl = outLeft; sr = outRight;
                    }
                }
                double gain = Amplitude(v) * v.Gain * v.Dsp.AmpKeyGain;
                // The voice's largest output magnitude this block feeds voice stealing.
                levelPeak = Math.Max(levelPeak, Math.Max(Math.Abs(sl * gain * v.Dsp.LeftGain), Math.Abs(sr * gain * v.Dsp.RightGain)));
                output[o] += (float)(sl * gain * v.Dsp.LeftGain);
                output[o + 1] += (float)(sr * gain * v.Dsp.RightGain);
                // PitchRatio scales every voice's speed; Age counts output frames regardless of
                // pitch.
                v.Pos += v.Step * pitch;
                v.Age++;
            }
            v.LastPeak = levelPeak;
            if (remove) _voices.RemoveAt(vi);
        }
        // Checked after mixing, so voices have already advanced when this throws; Peak keeps the
        // maximum since the last Panic.
        foreach (float sample in output)
        {
            if (!float.IsFinite(sample)) throw new InvalidDataException("Nonfinite native render.");
            Peak = Math.Max(Peak, Math.Abs(sample));
        }
    }

    /// <summary>Voice record shared among render, release, and stealing phases.</summary>
    internal sealed class Voice
    {
        /// <summary>
        /// Off is the age at release, -1 while held.
        /// </summary>
        public long Off = -1, Age, ReleaseAmplitudeAge = -1;
        public double Pos, Step, Gain, ReleaseFrom, FilterReleaseFrom, ReleaseMultiplier, ReleaseAmplitude;
        public double AttackFrames, DecayFrames, SlopeFrames;
        public double AttackSlope, DecaySlope, SustainSlope;
        public required OscillatorWave Wave;
        public required OscillatorDsp Dsp;
        public int Key, Oscillator;
        /// <summary>
        /// Set for phases 1 and 2: ReleaseAttacks skips these, and exhausting one does not set
        /// SourceExhaustedWhileHeld.
        /// </summary>
        public bool ReleaseTriggered;
        public double B0, B1, B2, A1, A2;
        public PreparedNote? Note;
        public double LastPeak;
        public readonly double[] L1 = new double[3], L2 = new double[3], R1 = new double[3], R2 = new double[3];
    }

    /// <summary>
    /// Holds what is needed to start a note and later build its release voices; Eligible preserves
    /// the note-on controller decisions, and Started, Ended and SustainPending only move forward
    /// except SustainPending, which EndSustain clears.
    /// </summary>
    public sealed class PreparedNote
    {
        internal readonly Pa700OscillatorPlayer Owner;
        internal readonly Pa700SoundParameters Sound;
        internal readonly int Key, Velocity;
        internal readonly Func<Pa700SelectedSource, int, int, OscillatorDsp> Calibration;
        internal readonly List<Voice> Attacks;
        internal bool Started, Ended, SustainPending;
        internal HashSet<int> Eligible = [];
        internal PreparedNote(Pa700OscillatorPlayer owner, Pa700SoundParameters sound,
            int key, int velocity, Func<Pa700SelectedSource, int, int, OscillatorDsp> calibration,
            List<Voice> attacks)
        { Owner = owner; Sound = sound; Key = key; Velocity = velocity; Calibration = calibration; Attacks = attacks; }
    }

    /// <summary>
    /// Pairs a note with its prebuilt release voices until Release adds them.
    /// </summary>
    public sealed class PreparedRelease
    {
        internal readonly PreparedNote Note;
        internal readonly List<Voice> Voices;
        internal PreparedRelease(PreparedNote note, List<Voice> voices) { Note = note; Voices = voices; }
    }
}
