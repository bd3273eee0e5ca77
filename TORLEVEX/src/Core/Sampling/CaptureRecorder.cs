/*
 * Records takes by sending audio blocks and control actions through one bounded queue to a single
 * worker, which writes samples and publishes frame counts, a rolling RMS level and throttled meter
 * peaks. Begin opens a take and End closes it and returns its analysis, using the note marks set
 * in between. Audio that arrives while no writer is open is only metered. Errors in the audio path
 * are stored, not thrown, and surface through Check.
 */
using System.Diagnostics;
using System.Threading.Channels;

namespace TORLEVEX.Core.Sampling;

public sealed class CaptureRecorder : IAsyncDisposable
{
    private sealed record Packet(float[]? Audio=null, Action? Command=null);
    private readonly Task _worker;
    /// <summary>
    /// The queue holds at most 128 packets. Push uses TryWrite, so a full queue records an overrun
    /// failure instead of blocking, while commands wait for space.
    /// </summary>
    private readonly Channel<Packet> _queue=Channel.CreateBounded<Packet>(new BoundedChannelOptions(128){SingleReader=true,SingleWriter=false,FullMode=BoundedChannelFullMode.Wait});
    private readonly CaptureSettings _settings;
    private PcmWaveWriter? _writer;
    private Exception? _failure;
    private long _frames,_lastInput=Stopwatch.GetTimestamp(),_lastSignal=-1,_noteOn,_noteOff;
    private double _baselineLeft,_baselineRight;
    private long _lastMeter;
    private double _levelSum;
    private double _recentRms;
    private long _levelSamples;
    private long _levelFrame;
    public double RecentRms=>Volatile.Read(ref _recentRms);public long LevelFrame=>Interlocked.Read(ref _levelFrame);
    public event Action<double,double>? Meter;public long Frames=>Interlocked.Read(ref _frames);public long LastSignal=>Interlocked.Read(ref _lastSignal);
    public double PreRollPeak=>Math.Max(_baselineLeft,_baselineRight);
    public CaptureRecorder(CaptureSettings settings){_settings=settings;_worker=Task.Run(async () =>
    {
        await foreach (var item in _queue.Reader.ReadAllAsync())
        {
            try
            {
                if (item.Command is not null) item.Command();
                else if (item.Audio is { } buffer)
                {
                    _writer?.Write(buffer);
                    if(_writer is not null)
                    {
                        Interlocked.Exchange(ref _frames,_writer.Frames);
                        Interlocked.Exchange(ref _lastSignal,_writer.LastSignal);
                        foreach(var sample in buffer){_levelSum+=(double)sample*sample;_levelSamples++;}
                        // The count includes both channels, so SampleRate*2 samples is one second
                        // of stereo audio; at 48000 Hz the RMS updates every 96000 samples.
                        if(_levelSamples>=_settings.Format.SampleRate*2){Volatile.Write(ref _recentRms,Math.Sqrt(_levelSum/_levelSamples));Interlocked.Exchange(ref _levelFrame,_writer.Frames);_levelSum=0;_levelSamples=0;}
                    }
                    // Meter fires at most about every 100 ms, with each channel's peak taken from
                    // interleaved samples: even indices are left and odd indices are right.
                    if(Stopwatch.GetElapsedTime(_lastMeter).TotalMilliseconds>100){_lastMeter=Stopwatch.GetTimestamp();double left=0,right=0;for(var i=0;i<buffer.Length;i+=2){left=Math.Max(left,Math.Abs(buffer[i]));right=Math.Max(right,Math.Abs(buffer[i+1]));}Meter?.Invoke(left,right);} 
                }
            }catch(Exception ex){Fail(ex);} 
        }
    });}
    /// <summary>
    /// Accepts only non-empty, even-length interleaved blocks of up to 2,097,152 floats; an invalid
    /// block becomes a stored failure.
    /// </summary>
    public void Push(float[] stereo){ if(stereo.Length==0||stereo.Length%2!=0||stereo.Length>2_097_152) { Fail(new InvalidDataException("Invalid audio block.")); return; } Interlocked.Exchange(ref _lastInput,Stopwatch.GetTimestamp()); if(!_queue.Writer.TryWrite(new Packet(stereo))) Fail(new IOException("Capture buffer overrun. Recording stopped; increase the driver buffer or use a faster disk.")); }
    public void Fail(Exception ex)=>Interlocked.CompareExchange(ref _failure,ex,null);
    public void Check(){ if(_failure is { } ex) throw new IOException("Audio capture failed: "+ex.Message,ex);if(Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastInput)).TotalSeconds>3)throw new IOException("No audio buffers received for three seconds. Check the selected device/driver.");}
    /// <summary>
    /// Runs the action on the worker so recorder state changes on one thread only, and finishes
    /// once the action has run, passing on any exception it throws.
    /// </summary>
    private async Task Command(Action run)
    {
        var done=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await _queue.Writer.WriteAsync(new Packet(Command:()=>{try{run();done.SetResult();}catch(Exception ex){done.SetException(ex);}}));
        await done.Task;
    }
    public Task Begin(string path)=>Command(()=>{Check();if(_writer is not null)throw new InvalidOperationException("A take is already recording.");
        _writer=new PcmWaveWriter(path,_settings.Format,_settings.SilenceDb);_frames=0;_lastSignal=-1;_noteOn=_noteOff=0;_levelSum=0;_levelSamples=0;_recentRms=0;_levelFrame=0;});
    /// <summary>
    /// The writer's peaks at note on become the baseline reported by PreRollPeak and in the
    /// analysis.
    /// </summary>
    public Task MarkNoteOn()=>Command(()=>{_noteOn=Frames;_baselineLeft=_writer?.PeakLeft??0;_baselineRight=_writer?.PeakRight??0;});
    public Task MarkNoteOff()=>Command(()=>_noteOff=Frames);
    public async Task<AudioAnalysis> End(bool capped)
    {
        // The writer is detached before analysis, so blocks still queued after this are not
        // written to the take.
        AudioAnalysis? analysis=null;await Command(()=>{if(_writer is null)throw new InvalidOperationException("No active take.");var w=_writer;_writer=null;analysis=w.Analysis(_noteOn,_noteOff,capped)with{BaselineLeft=_baselineLeft,BaselineRight=_baselineRight};w.Dispose();});Check();return analysis!;
    }
    /// <summary>
    /// Completing the queue lets the worker drain the remaining packets before the writer is
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync(){ _queue.Writer.TryComplete();await _worker;_writer?.Dispose();_writer=null;}
}
