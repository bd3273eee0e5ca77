using System.Collections.Concurrent;
using TORLEVEX.App.Editing;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.App.Audio;

/// <summary>
/// The sounds of a render, prepared before it plays: one resolver for the whole task, and per
/// address the native sound and the voices each key and velocity resolved to, kept while they fit
/// in the byte budget. The synth asks it instead of its own resolver while it is set.
/// </summary>
public sealed class ResidentPlaybackTask(string setRoot)
{
    private readonly ConcurrentDictionary<(bool Drum, int Msb, int Lsb, int Program), Demand> _demands = new();
    private SoundResolver? _resolver;
    private long _budget = long.MaxValue, _bytes;

    /// <summary>Bytes of sample data the task holds.</summary>
    private long CachedBytes => Interlocked.Read(ref _bytes);

    /// <summary>Prepares every enabled part: its native sound and the voices of every key at the
    /// default velocity, as long as the budget allows.</summary>
    public void Build(EditorPart[] parts, Func<SoundResolver> resolverFactory, CancellationToken cancel, long byteBudget)
    {
        _resolver = resolverFactory();
        _budget = byteBudget;
        foreach (var p in parts.Where(p => p.Enabled))
        {
            cancel.ThrowIfCancellationRequested();
            var demand = ForAddress(p.Drum, p.Msb, p.Lsb, p.Program);
            if (demand.Sound(p.Lsb, p.Program) is not null) continue;
            for (int key = 0; key < 128 && CachedBytes < _budget; key++)
                demand.Voices(p.Drum, p.Msb, p.Lsb, p.Program, key, 100);
        }
    }

    /// <summary>The prepared demand of one address (made on first use).</summary>
    public Demand ForAddress(bool drum, int msb, int lsb, int program)
        => _demands.GetOrAdd((drum, msb, lsb, program), _ => new Demand(this, drum, msb));

    /// <summary>The resolver the task was built with (the SET's own when it was not built).</summary>
    internal SoundResolver Resolver => _resolver ??= new SoundResolver(setRoot);

    /// <summary>What one address plays.</summary>
    public sealed class Demand
    {
        private readonly ResidentPlaybackTask _task;
        private readonly ConcurrentDictionary<(int Key, int Velocity), IReadOnlyList<VoiceSource>> _voices = new();
        private Pa700SoundParameters? _sound;
        private bool _soundRead;
        private readonly bool _drum;
        private readonly int _msb;

        internal Demand(ResidentPlaybackTask task, bool drum, int msb) => (_task, _drum, _msb) = (task, drum, msb);

        /// <summary>The native sound of a melodic program, or null when the address plays samples.</summary>
        public Pa700SoundParameters? Sound(int lsb, int program)
        {
            lock (this)
            {
                if (!_soundRead) { _sound = _drum ? null : _task.Resolver.NativeSound(_msb, lsb, program); _soundRead = true; }
                return _sound;
            }
        }

        /// <summary>The voices one key plays at one velocity.</summary>
        public IReadOnlyList<VoiceSource> Voices(bool drum, int msb, int lsb, int program, int key, int velocity)
        {
            if (_voices.TryGetValue((key, velocity), out var known)) return known;
            // An address carries no track: a melodic one falls back as an accompaniment track's does.
            var voices = _task.Resolver.ResolveAll(drum, msb, lsb, program, key,
                () => GmGuess.ForSound(drum ? 0 : 3, msb, lsb, program, ""), velocity);
            long bytes = voices.Sum(v => 2L * (v.Pcm.Length + (v.Right?.Length ?? 0)));
            // Past the budget the voices are handed on without being kept.
            if (_task.CachedBytes + bytes <= _task._budget && _voices.TryAdd((key, velocity), voices))
                Interlocked.Add(ref _task._bytes, bytes);
            return voices;
        }
    }
}
