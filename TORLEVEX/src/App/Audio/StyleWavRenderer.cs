/*
 * Renders style elements or a held chord to mono 16-bit PCM at Rate. It takes one of two paths. In
 * the mixing path, each note's resolved voices are resampled by AddVoice into a float buffer. In
 * the synth path, used when the resolver uses factory oscillators, PrepareNative loads the needed
 * sounds and RenderTimeline drives a SampleSynth through events sorted by frame and order. Both
 * paths scale the loudest sample to the same level and report counts in a Result.
 */
using TORLEVEX.App.Editing;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.App.Audio;

/// <summary>Renders a style to PCM for export. The tempo is the style's own: events and timeline positions use the same tick length, so tempo changes stay consistent in the WAV too.</summary>
public sealed class StyleWavRenderer(SoundResolver resolver)
{
    /// <summary>
    /// All frame arithmetic in both paths and the WAV header written by Render use this rate.
    /// </summary>
    public const int Rate = 44100;
    /// <summary>True when a display GM set is loaded - callers may offer the GM fallback.</summary>
    public bool HasGm => resolver.HasGm;

    /// <summary>
    /// Renders first, then writes the whole WAV with SamplePreview.Wav, so a failed render leaves
    /// no file behind.
    /// </summary>
    public Result Render(string path, StyleSequence seq, IReadOnlyList<int> elements, int tempo, int root,
        bool minor, Func<int, int, int, int, int> gmProgram, IReadOnlySet<int> mutedTracks)
    {
        var (wav, result) = RenderPcm(seq, elements, tempo, root, minor, gmProgram, mutedTracks);
        File.WriteAllBytes(path, SamplePreview.Wav(wav, Rate));
        return result;
    }

    /// <summary>Renders the given style elements one after another, transposed to the chord, skipping muted tracks.</summary>
    public (short[] Pcm, Result Result) RenderPcm(StyleSequence seq, IReadOnlyList<int> elements, int tempo, int root,
        bool minor, Func<int, int, int, int, int> gmProgram, IReadOnlySet<int> mutedTracks)
    {
        // The synth path receives no gmProgram callback, and it picks playlists differently from
        // the mixing path below.
        if (resolver.UsesFactoryOscillators)
        {
            return RenderNativeStyle(seq, elements, tempo, root, minor, mutedTracks);
        }

        // Tempo is clamped to 20..400 BPM. At 120 BPM one beat lasts 0.5 s and is split into Ppq
        // ticks.
        double secondsPerTick = 60d / (Math.Clamp(tempo, 20, 400) * StyleSequence.Ppq);
        var rendered = new List<(StyleSequence.RenderedElement Element, int Offset)>();
        int totalTicks = 0;
        foreach (int element in elements)
        {
            StyleSequence.RenderedElement r;
            // An element whose rendering throws StyleFormatException is dropped without a trace
            // and adds no time.
            try
            {
                r = seq.Render(element, seq.SelectPlaylist(element, minor), false);
            }
            catch (StyleFormatException)
            {
                continue;
            }
            // Zero-length elements are left out, so each kept element starts exactly where the
            // previous one ended.
            if (r.Length > 0)
            {
                rendered.Add((r, totalTicks));
                totalTicks += r.Length;
            }
        }

        // The buffer holds the whole timeline plus 1.5 s for release tails, plus one frame. For a
        // 4 s timeline that is (4 + 1.5) * 44100 + 1 = 242551 frames.
        var mix = new float[(int)((totalTicks * secondsPerTick + 1.5) * Rate) + 1];
        int notes = 0, setNotes = 0, gmNotes = 0, silent = 0;
        foreach (var (r, offset) in rendered)
        {
            foreach (var n in r.Notes)
            {
                // Notes on muted tracks are not counted in any statistic.
                if (mutedTracks.Contains(n.Track)) continue;
                // A note whose track has no sound entry gets null here and ends up counted as
                // silent.
                var s = n.Track < r.Sounds.Count ? r.Sounds[n.Track] : null;
                bool drum = s is not null && StyleTrackSound.IsDrumKit(n.Track, s.Msb);
                // Drum and fixed notes keep their key. All others are retuned to the chord root,
                // with 7 passed for minor.
                int key = drum || n.Fixed ? n.Key : StyleChord.Retune(n.Key, minor ? 7 : 0, root);
                // A missing or out-of-range track volume falls back to 100.
                double volume = (s?.Volume is int vol and >= 0 and <= 127 ? vol : 100) / 127d;
                double velocity = Math.Clamp(n.Velocity, 1, 127) / 127d;
                // Velocity is squared. For velocity 64 and volume 100, 0.787 * 0.254 * 0.5 gives
                // about 0.100.
                double gain = volume * velocity * velocity * 0.5;
                int start = (int)((offset + n.Tick) * secondsPerTick * Rate);
                int hold = Math.Max(1, (int)(Math.Max(1, n.Length) * secondsPerTick * Rate));
                notes++;
                // The track and bank address is passed through a callback so the resolver can ask
                // for a GM program for it.
                IReadOnlyList<VoiceSource> voices = s is not null
                    ? resolver.ResolveAll(drum, s.Msb, s.Lsb, s.Program, key, () => gmProgram(n.Track, s.Msb, s.Lsb, s.Program), n.Velocity)
                    : Array.Empty<VoiceSource>();
                if (voices.Count == 0)
                {
                    silent++;
                    continue;
                }

                foreach (var voice in voices)
                {
                    // A stereo voice is averaged to mono only when both channels have the same
                    // length; otherwise the left channel is used alone.
                    var src = voice.Right is { } right && right.Length == voice.Pcm.Length ? MixDown(voice.Pcm, right) : voice.Pcm;
                    // Captured-dynamics samples already carry the velocity, so only volume
                    // applies. Set samples use velocity^1.5 (0.358 at velocity 64). All other
                    // voices use the squared gain.
                    double voiceGain = voice.CapturedDynamics ? volume * 0.5
                        : voice.FromSet ? volume * Math.Sqrt(velocity) * velocity * 0.5
                        : gain;
                    // One-shot voices play for at least half a second (22050 frames), so a very
                    // short note does not cut the sample off.
                    AddVoice(mix, start, voice.OneShot ? Math.Max(hold, Rate / 2) : hold, src, voice.Rate, voice.Semitones,
                        voice.LoopStart, voice.LoopLength, voiceGain * voice.Gain);
                }

                // Each note is counted as set or GM by its first voice only.
                if (voices[0].FromSet)
                {
                    setNotes++;
                }
                else
                {
                    gmNotes++;
                }
            }
        }

        float peak = 0f;
        foreach (float x in mix)
        {
            peak = Math.Max(peak, Math.Abs(x));
        }
        // The loudest sample is scaled to 29162.63, below short.MaxValue, so the clamp rarely
        // acts. A silent mix gives gain 0 and all-zero output.
        double gainOut = peak > 0f ? 29162.63 / peak : 0d;
        var pcm = new short[mix.Length];
        for (int i = 0; i < mix.Length; i++)
        {
            pcm[i] = (short)Math.Clamp(mix[i] * gainOut, short.MinValue, short.MaxValue);
        }
        // Seconds counts the whole buffer, including the 1.5 s tail.
        return (pcm, new Result(rendered.Count, notes, setNotes, gmNotes, silent, mix.Length / (double)Rate));
    }

    /// <summary>
    /// Renders the given keys held on each of the given sounds for the given length. Returns the PCM and how many sounds produced a voice.
    /// </summary>
    public (short[] Pcm, int Voices) RenderChord(IEnumerable<(int Msb, int Lsb, int Program, int Volume)> sounds, int[] keys, double seconds, Func<int, int, int, int> gmProgram)
    {
        if (resolver.UsesFactoryOscillators)
        {
            return RenderNativeChord(sounds.ToArray(), keys, seconds);
        }

        var frames = (int)(seconds * Rate);
        // Half a second past the hold leaves room for AddVoice's release.
        var mix = new float[frames + Rate / 2];
        int voices = 0;
        foreach (var (msb, lsb, program, volume) in sounds)
        {
            bool anySound = false;
            // Each sound's volume is clamped to 1..127 and scaled by 0.4. All of its keys share
            // that gain.
            double gain = Math.Clamp(volume, 1, 127) / 127.0 * 0.4;
            foreach (int key in keys)
            {
                // MSB 120 is treated as a drum kit, and every key is played at velocity 100.
                foreach (var v in resolver.ResolveAll(msb == 120, msb, lsb, program, key, () => gmProgram(msb, lsb, program), 100))
                {
                    var src = v.Right is { } r && r.Length == v.Pcm.Length ? MixDown(v.Pcm, r) : v.Pcm;
                    AddVoice(mix, 0, frames, src, v.Rate, v.Semitones, v.LoopStart, v.LoopLength, gain * v.Gain);
                    anySound = true;
                }
            }

            // A sound counts once if any of its keys produced at least one voice.
            if (anySound)
            {
                voices++;
            }
        }

        // Same peak normalization as RenderPcm.
        float peak = mix.Max(MathF.Abs);
        double gainOut = peak > 0f ? 29162.63 / peak : 0d;
        return (mix.Select(x => (short)Math.Clamp(x * gainOut, short.MinValue, short.MaxValue)).ToArray(), voices);
    }

    private ResidentPlaybackTask PrepareNative(IEnumerable<EditorPart> parts)
    {
        // The task gets a factory that builds fresh SoundResolvers copying this resolver's set
        // root, capture model, GM fallback and sound font.
        var task = new ResidentPlaybackTask(resolver.SetRoot);
        task.Build(parts.ToArray(), () => new SoundResolver(
            resolver.SetRoot,
            captureModel: resolver.CaptureModel,
            allowGmFallback: resolver.AllowGmFallback,
            soundFont: resolver.SoundFont), default, 2147483648L);
        return task;
    }

    private (short[] Pcm, Result Result) RenderNativeStyle(
        StyleSequence sequence,
        IReadOnlyList<int> elements,
        int tempo,
        int root,
        bool minor,
        IReadOnlySet<int> muted)
    {
        // At 120 BPM this gives 44100 * 0.5 / Ppq frames per tick.
        double framesPerTick = 60.0 * Rate / (Math.Clamp(tempo, 20, 400) * StyleSequence.Ppq);
        // Unlike the mixing path, playlist 0 is always used, minor does not pick the playlist, and
        // exceptions are not caught.
        var rendered = elements.Select(e => sequence.Render(e, 0, true)).Where(r => r.Length > 0).ToArray();
        // The parts to prepare are every element's track sounds plus every program change that
        // playback will apply. The same test appears at the program-change event, so each sound a
        // part switches to is loaded before rendering.
        var demandParts = rendered.SelectMany(r => r.Sounds.Select((s, i) => new EditorPart(
            i,
            "track",
            s.Msb,
            s.Lsb,
            s.Program,
            s.Volume,
            StyleTrackSound.IsDrumKit(i, s.Msb),
            true))
            .Concat(r.Controls.Where(c => c.Controller == StyleTrackControl.ProgramChange && !sequence.SavedProgramOverride
                && (uint)c.Track < (uint)r.Sounds.Count)
                .Select(c =>
                {
                    var s = r.Sounds[c.Track];
                    return new EditorPart(
                        c.Track,
                        "program change",
                        s.Msb,
                        s.Lsb,
                        Math.Clamp(c.Value, 0, 127),
                        s.Volume,
                        StyleTrackSound.IsDrumKit(c.Track, s.Msb),
                        true);
                })))
            .ToArray();
        var task = PrepareNative(demandParts);
        var synth = new SampleSynth
        {
            PerformanceTask = task,
            MasterVolume = 0.35,
        };
        var events = new List<OfflineEvent>();
        int offsetTicks = 0;
        int notes = 0, available = 0, silent = 0;
        // The sound currently on each of the 8 parts. Note events read it when they fire, so
        // earlier program changes decide which sound a note checks.
        var active = new StyleTrackSound[8];
        foreach (var r in rendered)
        {
            int start = offsetTicks;
            // Order -1 puts the element setup ahead of every other event at the element's first
            // frame. It resets sustain (CC 64) and modulation (CC 1), and sets expression (CC 11),
            // centred pitch bend (8192) and pan (CC 10, default 64). Only the first 8 sounds are
            // set.
            events.Add(new OfflineEvent((int)Math.Round(start * framesPerTick), -1, () =>
            {
                for (int part = 0; part < r.Sounds.Count && part < 8; part++)
                {
                    var sound = active[part] = r.Sounds[part];
                    synth.SetPart(part, StyleTrackSound.IsDrumKit(part, sound.Msb), sound.Msb, sound.Lsb, sound.Program, sound.Volume);
                    synth.Control(part, 64, 0);
                    synth.Control(part, 1, 0);
                    synth.Control(part, 11, sound.Expression);
                    synth.Control(part, StyleTrackControl.PitchBend, 8192);
                    synth.Control(part, 10, sequence.NativeSettings?.Tracks.ElementAtOrDefault(part)?.Pan ?? 64);
                }
            }));
            foreach (var note in r.Notes.Where(n => !muted.Contains(n.Track)))
            {
                // These notes are skipped before notes++ and are not counted at all.
                if (note.Track >= r.Sounds.Count) continue;
                var sound = r.Sounds[note.Track];
                // This drum test only decides retuning. The note event itself uses IsDrumKit on
                // the active sound.
                bool drum = note.Track < 2 || sound.Msb == 120;
                // The retune gets the track's Ntt entry from the native settings, or 8 if there is
                // none.
                int key = drum || note.Fixed
                    ? note.Key
                    : StyleChord.Retune(note.Key, minor ? 7 : 0, root,
                        sequence.NativeSettings?.Ntt?.ElementAtOrDefault(note.Track) ?? 8);
                int on = (int)Math.Round((offsetTicks + note.Tick) * framesPerTick);
                // Note ends are clipped to the element's last tick, so a long note cannot ring
                // into the next element.
                int end = (int)Math.Round((offsetTicks + Math.Min(r.Length - 1, note.Tick + note.Length)) * framesPerTick);
                events.Add(new OfflineEvent(on, 2, () =>
                {
                    var part = active[note.Track];
                    bool partDrum = StyleTrackSound.IsDrumKit(note.Track, part.Msb);
                    var demand = task.ForAddress(partDrum, part.Msb, part.Lsb, part.Program);
                    // A note plays only if the prepared task has a sound or a voice for it. The
                    // available and silent counts change only while the timeline is rendered.
                    bool used = demand.Sound(part.Lsb, part.Program) is not null
                        || demand.Voices(partDrum, part.Msb, part.Lsb, part.Program, key, note.Velocity).Count > 0;
                    if (used)
                    {
                        synth.NoteOn(note.Track, key, note.Velocity);
                        available++;
                    }
                    else
                    {
                        silent++;
                    }
                }));
                // The note-off is placed at least one frame after the note-on, so a zero-length
                // note still sounds for one frame.
                events.Add(new OfflineEvent(Math.Max(on + 1, end), 0, () => synth.NoteOff(note.Track, key, 0)));
                notes++;
            }
            foreach (var c in r.Controls)
            {
                if (muted.Contains(c.Track)) continue;
                events.Add(new OfflineEvent((int)Math.Round((offsetTicks + c.Tick) * framesPerTick), 1, () =>
                {
                    if (c.Controller == StyleTrackControl.ProgramChange)
                    {
                        if (!sequence.SavedProgramOverride && (uint)c.Track < (uint)r.Sounds.Count)
                        {
                            // A program change replaces the part's active sound with a copy
                            // holding the new program. It is ignored when SavedProgramOverride is
                            // set.
                            var sound = active[c.Track] = r.Sounds[c.Track] with { Program = Math.Clamp(c.Value, 0, 127) };
                            synth.SetPart(c.Track, StyleTrackSound.IsDrumKit(c.Track, sound.Msb), sound.Msb, sound.Lsb, sound.Program, sound.Volume);
                        }
                    }
                    else
                    {
                        // Controller 130 is sent as modulation (CC 1). Other controllers reach the
                        // synth only if StyleTrackControl.Plays accepts them.
                        int controller = c.Controller == 130 ? 1 : c.Controller;
                        if (StyleTrackControl.Plays(controller)) synth.Control(c.Track, controller, c.Value);
                    }
                }));
            }
            offsetTicks += r.Length;
        }
        // Adds a 1.5 s tail; checked makes an overlong timeline throw instead of wrapping.
        int frames = checked((int)Math.Ceiling(offsetTicks * framesPerTick) + Rate * 3 / 2);
        // C# evaluates the tuple left to right, so RenderTimeline runs, and updates available and
        // silent, before the Result reads them.
        return (RenderTimeline(synth, events, frames),
            new Result(rendered.Length, notes, available, 0, silent, frames / (double)Rate));
    }

    private (short[] Pcm, int Voices) RenderNativeChord((int Msb, int Lsb, int Program, int Volume)[] sounds, int[] keys, double seconds)
    {
        // Allows up to 16 sounds and 0 < seconds <= 120. A failing sound count is also reported
        // under the name seconds.
        if (sounds.Length > 16 || !double.IsFinite(seconds) || seconds <= 0 || seconds > 120)
        {
            throw new ArgumentOutOfRangeException(nameof(seconds));
        }

        var parts = sounds.Select((s, i) => new EditorPart(i, "layer", s.Msb, s.Lsb, s.Program, s.Volume, s.Msb == 120, true));
        var task = PrepareNative(parts);
        SampleSynth synth = new()
        {
            PerformanceTask = task,
            MasterVolume = 0.35,
        };
        var events = new List<OfflineEvent>();
        int frames = checked((int)(seconds * Rate));
        int voices = 0;
        for (int index = 0; index < sounds.Length; index++)
        {
            // Copying the loop index gives each closure its own part number. Capturing index would
            // make every event see its final value.
            int part = index;
            var s = sounds[index];
            bool drum = s.Msb == 120;
            synth.SetPart(part, drum, s.Msb, s.Lsb, s.Program, s.Volume);
            bool voiced = false;
            foreach (int key in keys)
            {
                var demand = task.ForAddress(drum, s.Msb, s.Lsb, s.Program);
                if (demand.Sound(s.Lsb, s.Program) is not null
                    || demand.Voices(drum, s.Msb, s.Lsb, s.Program, key, 100).Count > 0)
                {
                    // Every playable key starts at frame 0 and stops at frames. Order 2 and 0 keep
                    // ons after offs at any shared frame.
                    events.Add(new OfflineEvent(0, 2, () => synth.NoteOn(part, key, 100)));
                    events.Add(new OfflineEvent(frames, 0, () => synth.NoteOff(part, key, 0)));
                    voiced = true;
                }
            }
            if (voiced)
            {
                voices++;
            }
        }

        // The extra half second captures the synth's release after the note-offs.
        return (RenderTimeline(synth, events, frames + Rate / 2), voices);
    }

    private static short[] RenderTimeline(SampleSynth synth, List<OfflineEvent> events, int frames)
    {
        // LINQ ordering is stable, so events with equal frame and order keep the order they were
        // added in.
        events = events.OrderBy(e => e.Frame).ThenBy(e => e.Order).ToList();
        var mono = new float[frames];
        // Holds 128 interleaved stereo frames.
        var block = new float[128 * 2];
        int cursor = 0;
        int index = 0;
        float peak = 0f;
        while (cursor < frames)
        {
            while (index < events.Count && events[index].Frame <= cursor) events[index++].Apply();
            int count = Math.Min(block.Length / 2, frames - cursor);
            // A block is cut short at the next event's frame, so each event takes effect on its
            // exact frame. Events at or beyond frames never run.
            if (index < events.Count) count = Math.Min(count, events[index].Frame - cursor);
            if (count > 0)
            {
                synth.Render(block, count);
                if (synth.FactoryPlaybackError is { } failure)
                {
                    throw new InvalidDataException(failure);
                }
                for (int i = 0; i < count; i++)
                {
                    // The left and right channels are averaged to mono. Any non-finite value
                    // aborts the render.
                    float x = (block[i * 2] + block[i * 2 + 1]) * 0.5f;
                    if (!float.IsFinite(x))
                    {
                        throw new InvalidDataException("Nonfinite offline synthesis.");
                    }
                    mono[cursor + i] = x;
                    peak = Math.Max(peak, Math.Abs(x));
                }
                cursor += count;
            }
        }
        synth.AllOff();
        synth.Render(block, block.Length / 2); // release tail
        double gain = peak > 0f ? 29162.63 / peak : 0d;
        // Unlike the mixing paths, samples are rounded rather than truncated before the clamp.
        return mono.Select(x => (short)Math.Clamp(Math.Round(x * gain), short.MinValue, short.MaxValue)).ToArray();
    }

    /// <summary>
    /// Elements is the number of rendered elements, and Seconds includes the tail. In the synth
    /// path, SetSampleNotes holds the notes that found a sound, and GmNotes is 0.
    /// </summary>
    public sealed record Result(int Elements, int Notes, int SetSampleNotes, int GmNotes, int Silent, double Seconds);

    /// <summary>
    /// Order breaks ties at one frame: -1 element setup, 0 note-off, 1 controller, 2 note-on.
    /// </summary>
    private sealed record OfflineEvent(int Frame, int Order, Action Apply);

    /// <summary>
    /// Caches each mono mixdown by the identity of its left-channel array. An entry lives only as
    /// long as that array does.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<short[], short[]> Mono = new();

    /// <summary>Pitch-shifts and time-stretches one voice into the mix with linear interpolation. Loop points are absolute sample frames, so the playback cursor wraps inside [loopStart, loopEnd) while the note is held; after the hold the voice fades out over the release.</summary>
    private static void AddVoice(float[] mix, int start, int hold, short[] src, int srcRate, double semitones,
        int loopStart, int loopLength, double gain)
    {
        if (src.Length == 0 || start >= mix.Length) return;
        // The step is the source frames advanced per output frame. A 22050 Hz sample shifted +12
        // semitones gives 2 * 22050 / 44100 = 1.0.
        double step = Math.Pow(2, semitones / 12) * srcRate / Rate;
        // The attack lasts about 4 ms (176 frames) and the release 0.12 s (5292 frames).
        const int attack = 176, release = 5292;
        // A loop is used only if it starts at 0 or later, is longer than 8 frames and ends within
        // the sample.
        bool looping = loopStart >= 0 && loopLength > 8 && loopStart + loopLength <= src.Length;
        double position = 0;
        for (int i = 0; start + i < mix.Length; i++)
        {
            // Rendering stops once the release after the hold has ended, even if the sample has
            // more data.
            if (i >= hold + release) break;
            if (looping && i < hold)
            {
                while (position >= loopStart + loopLength) position -= loopLength; // position < loopEnd + step, so at most one wrap
            }
            int k = (int)position;
            if (k >= src.Length - 1) break; // no loop either: the sample ran out
            double frac = position - k;
            // Linear interpolation: with neighbours 100 and 200 and frac 0.25 the value is 125.
            double s = src[k] + (src[k + 1] - src[k]) * frac;
            double env = i < attack ? i / (double)attack : 1.0;
            // After the hold the level falls linearly from full to 0 over the release.
            if (i >= hold) env *= 1 - (i - hold) / (double)release;
            mix[start + i] += (float)(s * env * gain);
            position += step;
        }
    }

    /// <summary>
    /// The average uses integer division. The cache is keyed on the left array only, so later calls
    /// with the same left array return the first mixdown.
    /// </summary>
    private static short[] MixDown(short[] l, short[] r) => Mono.GetValue(l, _ => { var m = new short[l.Length]; for (int i = 0; i < m.Length; i++) m[i] = (short)((l[i] + r[i]) / 2); return m; });
}
