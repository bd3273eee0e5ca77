/*
 * Plays notes in real time. Input methods take a lock, prepare notes or releases through the
 * oscillator player, update held-key and pedal bookkeeping, and queue closures that Render runs
 * later on the audio thread before it mixes, scales by master volume and optionally clamps.
 * Raising the generation counter turns every queued closure into a no-op and makes the next input
 * call clear its bookkeeping, so panic and failures reset both sides.
 */
using System.Collections.Concurrent;

namespace TORLEVEX.Core.Playback;

/// <summary>リアルタイム発音器。</summary>
public sealed class Pa700RealtimePlayer
{
    readonly Pa700OscillatorPlayer _player;
    readonly ConcurrentQueue<Action> _commands=new();
    /// <summary>
    /// Notes held per key; a repeated note-on before note-off appends to the list, and note-off
    /// releases the whole list.
    /// </summary>
    readonly Dictionary<int,List<Pa700OscillatorPlayer.PreparedNote>> _notes=new();
    readonly List<Pa700OscillatorPlayer.PreparedNote> _sustained=[];
    bool _sustain;
    readonly object _input=new();
    volatile string? _lastError;
    /// <summary>
    /// _heldCount totals held notes across all keys, capped at 256; _inputGeneration is the
    /// generation the bookkeeping was last synced to.
    /// </summary>
    int _heldCount,_active,_generation,_inputGeneration;
    double _master = .35;float _peak;

    public Pa700RealtimePlayer(IPa700WaveSource sources,int rate=44100,bool silenceMissingSources=false){_player=new Pa700OscillatorPlayer(sources,rate){SilenceMissingSources=silenceMissingSources};}
    public string? LastError=>_lastError;
    public int ActiveVoices => Volatile.Read(ref _active);
    public int Rate=>_player.Rate;
    /// <summary>PA700 の native DAMP を voice 状態へ反映するかどうか。</summary>
    public bool UseNativeDamperPolicy{get=>_player.UseNativeDamperPolicy;init=>_player.UseNativeDamperPolicy=value;}
    /// <summary>master 音量適用後・制限前の peak 値（音質検査用）。</summary>
    public float OutputPeak => Volatile.Read(ref _peak);

    /// <summary>
    /// Runs under _input at the start of each input method, so decisions use state that is valid
    /// for the current generation.
    /// </summary>
    int SyncInput()
    {
        int g=Volatile.Read(ref _generation);
        if(g!=_inputGeneration){_notes.Clear();_sustained.Clear();_sustain=false;_heldCount=0;_player.ResetInputState();_inputGeneration=g;}
        return g;
    }
    /// <summary>
    /// The generation is checked when the closure runs: a note-on queued at generation 3 is skipped
    /// if Panic has raised it to 4 by then.
    /// </summary>
    void Enqueue(int generation,Action command) => _commands.Enqueue(()=>{if(generation==Volatile.Read(ref _generation))command();});

    public double MasterVolume
    {
        get=>Volatile.Read(ref _master);
        set
        {
            // NaN, infinities and values outside 0 to 1 are rejected; 0 silences the output.
            if(!double.IsFinite(value) || value<0||value>1) throw new ArgumentOutOfRangeException(nameof(value));
            Volatile.Write(ref _master,value);
        }
    }

    /// <summary>実行時のみのピッチ比率。</summary>
    public double PitchRatio
    {
        get=>_player.PitchRatio;
        set=>_player.PitchRatio=value;
    }

    /// <summary>出力を ±1 に制限するかどうか。既定は有効。</summary>
    public bool LimitOutput{get;init;}=true;

    public bool TryNoteOn(TORLEVEX.Core.Format.Sound.Pa700SoundParameters sound,int key,int velocity,Func<TORLEVEX.Core.Format.Sound.Pa700SelectedSource,int,int,OscillatorDsp?>? calibration)
    {
        Pa700OscillatorPlayer.PreparedNote prepared;
        lock(_input){
            int plannedGeneration=SyncInput();
            try{
                if(_heldCount>=256)throw new InvalidOperationException("Held note limit reached.");
                prepared=_player.PrepareNoteOn(sound,key,velocity,calibration);
                // Render's error path raises the generation without taking the lock, so it can
                // change during preparation; the prepared note is then dropped.
                if(plannedGeneration!=Volatile.Read(ref _generation)){SyncInput();return false;}
                if(!_notes.TryGetValue(key,out var list))_notes.Add(key,list=[]);
                list.Add(prepared);_heldCount++;
                Enqueue(plannedGeneration,()=>_player.Start(prepared));
                _lastError=null;return true;
            }catch(Exception ex) when(ex is IOException or InvalidDataException or ArgumentException or NotSupportedException or InvalidOperationException){_lastError=ex.Message;return false;}
        }
    }

    public bool TryNoteOff(int key,int releaseVelocity=0)
    {
        lock(_input){
            int plannedGeneration=SyncInput();
            if(!_notes.TryGetValue(key,out var list))return true;
            try{
                var releases=list.Select(n=>_player.PrepareNoteOff(n,releaseVelocity)).ToArray();
                if(plannedGeneration!=Volatile.Read(ref _generation)){SyncInput();return false;}
                // Pedal state is read once, so every release of this key uses the same value.
                _notes.Remove(key);_heldCount-=list.Count;bool sustain=_sustain;
                foreach(var release in releases){
                    if(sustain){
                        // When the list is full, the oldest sustained note has its sustain ended
                        // before the new one is added.
                        if(_sustained.Count>=256){var old=_sustained[0];_sustained.RemoveAt(0);Enqueue(plannedGeneration,()=>_player.EndSustain(old));}
                        _sustained.Add(release.Note);
                    }
                    Enqueue(plannedGeneration,()=>_player.Release(release,sustain));
                }
                return true;
            }catch(Exception ex) when(ex is IOException or InvalidDataException or ArgumentException or NotSupportedException or InvalidOperationException){
                // A failed preparation leaves held-note state uncertain, so all of it is
                // discarded, and the panic is queued under the new generation so the filter lets
                // it through.
                int failedGeneration=Interlocked.Increment(ref _generation);
                SyncInput();
                Enqueue(failedGeneration,_player.Panic);
                _lastError=ex.Message;return false;
            }
        }
    }

    public void SoundController(int controller,int value)
    {
        lock(_input){SyncInput();_player.SoundController(controller,value);}
    }

    public void SetSustain(bool down)
    {
        Pa700OscillatorPlayer.PreparedNote[] releases=[];
        lock(_input){
            int generation=SyncInput();
            if(_sustain==down)return;
            _sustain=down;
            if(!down){
                releases=_sustained.ToArray();_sustained.Clear();
                Enqueue(generation,()=>{foreach(var n in releases)_player.EndSustain(n);});
            }
        }
    }

    public void Panic()
    {
        // Incrementing first voids every command queued earlier, so none of them can restart
        // voices after the panic.
        lock(_input){int generation=Interlocked.Increment(ref _generation);SyncInput();Enqueue(generation,_player.Panic);}
    }

    /// <summary>Audio thread から呼ぶ。命令処理後に発音器で混合し、master 音量を掛ける。</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void Render(Span<float> output)
    {
        // Queued commands run before mixing. On a listed exception the generation is raised,
        // voices are panicked, the block is silenced and the error is recorded.
        try{
            while(_commands.TryDequeue(out var command))command();
            _player.Render(output);
            float master=(float)MasterVolume;
            float peak=0;
            for(int i=0;i<output.Length;i++)
            {
                float v=output[i]*master;
                // Peak is taken after master volume but before clamping: a mixed sample of 4.0 at
                // master 0.35 records 1.4 and outputs 1.0.
                peak=Math.Max(peak,Math.Abs(v));
                output[i]=LimitOutput ? Math.Clamp(v,-1f,1f) : v;
            }
            Volatile.Write(ref _peak,peak);
            Volatile.Write(ref _active,_player.ActiveVoices);
        }catch(Exception ex) when(ex is IOException or InvalidDataException or ArgumentException or NotSupportedException or InvalidOperationException){Interlocked.Increment(ref _generation);_player.Panic();output.Clear();Volatile.Write(ref _active,0);Volatile.Write(ref _peak,0);_lastError=ex.Message;}
    }
}
