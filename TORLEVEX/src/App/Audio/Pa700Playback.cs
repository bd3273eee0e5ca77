/*
 * Pulls stereo float audio from a render delegate for NAudio, and also supplies a stereo preview
 * low-pass filter, a per-part mix record with range checks, and PA style MIDI mapping helpers. In
 * RenderWaveProvider, Read splits each output request into blocks no larger than its scratch
 * buffer, renders and sanitizes each block, copies the bytes out and updates Interlocked counters.
 * A five-second timer reads those counters on another thread, logs the pull rate and lateness, and
 * writes a crash report for the first render exception.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using TORLEVEX.Core;

namespace TORLEVEX.App.Audio;

/// <summary>
/// Low-pass biquad fixed at 44100 Hz, with separate two-element state for the left and right
/// channels; Reset clears only that state, not the cached coefficients.
/// </summary>
internal sealed class PreviewLowPass
{
    /// <summary>
    /// _frequency and _q start at zero, so the first Process call always computes coefficients.
    /// </summary>
    private double _frequency,_q,_b0,_b1,_b2,_a1,_a2,_l1,_l2,_r1,_r2;
    public void Reset() { _l1=_l2=_r1=_r2=0; }
    public void Process(float[] data,int offset,int frames,double hz,double q)
    {
        // Coefficients are recomputed only when hz or q changes; e.g. hz=11025 gives w=π/2, cos=0,
        // sin=1, and with q=0.707, n≈1.707, b0≈0.293, b1≈0.586, a1=0, a2≈0.172.
        if(hz!=_frequency||q!=_q){_frequency=hz;_q=q;double w=2*Math.PI*hz/44100.0,a=Math.Cos(w),al=Math.Sin(w)/(2*q),n=1+al;_b0=(1-a)/2/n;_b1=(1-a)/n;_b2=_b0;_a1=-2*a/n;_a2=(1-al)/n;}
        // Data is interleaved left/right, so frames*2 floats are read from offset; the caller must
        // keep that range inside the array.
        for(int index=offset;index<offset+frames*2;index+=2)
        {
            // Transposed direct form II: the output is b0*x plus the first state value, then both
            // states are updated from the new input and output.
            double xl=data[index],xr=data[index+1],yl=_b0*xl+_l1,yr=_b0*xr+_r1;
            _l1=_b1*xl-_a1*yl+_l2;_l2=_b2*xl-_a2*yl;_r1=_b1*xr-_a1*yr+_r2;_r2=_b2*xr-_a2*yr;
            data[index]=(float)yl;data[index+1]=(float)yr;
        }
    }
}

/// <summary>One audible PA700 part.</summary>
public sealed record PartMix
{
    /// <summary>
    /// Null means no volume override; the Validate range pattern does not match null, so null
    /// passes.
    /// </summary>
    public int? Volume{get;init;}
    public int Expression{get;init;}=127;
    public int Pan{get;init;}=64;
    public bool Mute{get;init;}
    public bool Solo{get;init;}
    public int Transpose{get;init;}
    public int FineCents{get;init;}
    public int KeyLow{get;init;}=0;
    public int KeyHigh{get;init;}=127;
    public int VelocityLow{get;init;}=1;
    public int VelocityHigh{get;init;}=127;
    public bool FilterEnabled{get;init;}
    public double CutoffHz{get;init;}=16000;
    public double ResonanceQ{get;init;}=0.707;
    public bool EnvelopeEnabled{get;init;}
    public double AttackMs{get;init;}=4;
    public double DecayMs{get;init;}=200;
    public double Sustain{get;init;}=1;
    public double ReleaseMs{get;init;}=150;
    public void Validate()
    {
        // Any out-of-range field, or KeyHigh below KeyLow or VelocityHigh below VelocityLow,
        // throws one ArgumentException that does not name the field.
        if(Volume is < 0 or >127||Expression is < 0 or >127||Pan is < 0 or >127||Transpose is < -48 or >48||FineCents is < -100 or >100||KeyLow is < 0 or >127||KeyHigh<KeyLow||KeyHigh>127||VelocityLow is < 1 or >127||VelocityHigh<VelocityLow||VelocityHigh>127||!In(CutoffHz,20,20000)||!In(ResonanceQ,0.5,10)||!In(AttackMs,0,10000)||!In(DecayMs,0,10000)||!In(Sustain,0,1)||!In(ReleaseMs,1,15000))throw new ArgumentException("Invalid PC audition mix or range.");
    }
    /// <summary>
    /// NaN and infinities fail, in addition to values outside the inclusive range.
    /// </summary>
    private static bool In(double value,double lo,double hi)=>double.IsFinite(value)&&value>=lo&&value<=hi;
}

/// <summary>MIDI channel, bank and program mapping for PA style control.</summary>
public static class PaStyleMidi
{
    public const int ControlChannel=1,StartStopProgram=103;
    public const string ControlPreset="Master Kbd";
    private static readonly int[] Studio={8,9,10,11,12,13,14,15},Record={9,10,8,11,12,13,14,15};
    /// <summary>
    /// Null is treated as empty and so is false; the comparison ignores case.
    /// </summary>
    public static bool UsesStudioPreset(string family)=>(family??"").ToUpperInvariant() is "PA700" or "PA1000" or "PA4X" or "PA5X";
    /// <summary>
    /// Returns a fresh copy so callers cannot alter the shared static arrays.
    /// </summary>
    public static int[] Channels(string family){var source=UsesStudioPreset(family)?Studio:Record;var copy=new int[source.Length];System.Array.Copy(source,copy,source.Length);return copy;}
    public static bool CanSelectStyle(string family)=>UsesStudioPreset(family);
    public static bool TryStyleBank(string bankFile,out int cc0,out int cc32)
    {
        cc0=cc32=0;
        var match=System.Text.RegularExpressions.Regex.Match(Path.GetFileNameWithoutExtension(bankFile)??"","^(?<k>USER|FAVORITE)(?<n>\\d{1,2})$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The >=0 tests only chain the assignments into the expression; e.g. "User03" gives cc0=2,
        // cc32=2, "FAVORITE1" gives cc0=1, cc32=0, and "USER0" fails.
        return match.Success&&int.TryParse(match.Groups["n"].Value,out int number)&&number>=1&&(cc0=match.Groups["k"].Value.Equals("USER",StringComparison.OrdinalIgnoreCase)?2:1)>=0&&(cc32=number-1)>=0;
    }
    /// <summary>
    /// For example, element 5 maps to 81 and element 12 to 89; 14 and 15 both map to 91, and
    /// anything else returns -1.
    /// </summary>
    public static int ElementProgram(int element)=>element switch{>=0 and <=3=>83+element,>=4 and <=6=>80+element-4,>=7 and <=9=>92+element-7,>=10 and <=13=>87+element-10,14 or 15=>91,_=>-1};
    public static string Preset(string family)=>UsesStudioPreset(family)?"Studio Ctrl":"Accordion 2";
}

/// <summary>Measures and reports the real WASAPI pull rate while the body render runs in its callback.</summary>
public sealed class RenderWaveProvider : NAudio.Wave.IWaveProvider,IDisposable
{
    private readonly Action<float[],int> _render;
    private readonly float[] _mix;
    /// <summary>
    /// Touched only on the audio thread, so only the first render exception is queued.
    /// </summary>
    private bool _renderFailed;
    /// <summary>
    /// Handed from the audio thread to the timer thread through Interlocked.Exchange.
    /// </summary>
    private Exception? _pendingRenderError;
    private long _frames;
    private long _reportFrames,_maxBlockTicks,_maxCallbackTicks,_blocks,_lateBlocks,_callbacks,_lateCallbacks,_firstLateBlock;
    private long _reportAt=Stopwatch.GetTimestamp();
    public NAudio.Wave.WaveFormat WaveFormat{get;}=NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(44100,2);
    public long RenderedFrames=>Interlocked.Read(ref _frames);
    public long FirstLateBlock=>Interlocked.Read(ref _firstLateBlock);
    public (long Blocks,long Late,double MaxMs,long Callbacks,long LateCallbacks,double MaxCallbackMs) Timing=>
        (Interlocked.Read(ref _blocks),Interlocked.Read(ref _lateBlocks),Interlocked.Read(ref _maxBlockTicks)*1000.0/Stopwatch.Frequency,
         Interlocked.Read(ref _callbacks),Interlocked.Read(ref _lateCallbacks),Interlocked.Read(ref _maxCallbackTicks)*1000.0/Stopwatch.Frequency);
    /// <summary>
    /// Lock-free maximum: it retries the compare-exchange until the value is stored or is no longer
    /// larger than the current one.
    /// </summary>
    private static void Maximum(ref long target,long value)
    {
        long seen=Interlocked.Read(ref target);
        for(long found;value>seen;seen=found){found=Interlocked.CompareExchange(ref target,value,seen);if(found==seen)break;}
    }
    private readonly System.Threading.Timer _reportTimer;
    public void Dispose()=>_reportTimer.Dispose();
    private void Report(object? state)
    {
        // The crash report is written on the timer thread, outside the audio callback.
        if(Interlocked.Exchange(ref _pendingRenderError,null) is Exception renderError)App.WriteCrashReport(renderError,"Audio render");
        long now=Stopwatch.GetTimestamp(),frames=RenderedFrames;
        // E.g. 220500 frames over 5.0 s gives 44100 frames/s.
        double elapsed=Stopwatch.GetElapsedTime(_reportAt,now).TotalSeconds,fps=(frames-_reportFrames)/elapsed;
        var (blocks,late,maxMs,callbacks,lateCallbacks,maxCallbackMs)=Timing;
        string message=$"WASAPI source {fps:F0} frames/s (target {44100}); render max {maxMs:F3} ms; late blocks {late}/{blocks}; callback max {maxCallbackMs:F3} ms; late callbacks {lateCallbacks}/{callbacks}";
        // 41895 is 95% of 44100, so a rate below 95% logs a warning.
        if(fps<41895.0)AppLog.Warn("audio",message);else AppLog.Info("audio",message);
        _reportAt=now;_reportFrames=frames;
    }
    public RenderWaveProvider(Action<float[],int> render,int blockFrames)
    {
        ArgumentNullException.ThrowIfNull(render);
        // JIT-compile the render path here, outside the native low-latency callback.
        foreach(var owner in new[]{typeof(SampleSynth),typeof(TORLEVEX.Core.Playback.Pa700OscillatorPlayer),typeof(TORLEVEX.Core.Playback.Pa700RealtimePlayer)})
        foreach(var method in owner.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.DeclaredOnly))
        if(!method.IsAbstract&&!method.ContainsGenericParameters)RuntimeHelpers.PrepareMethod(method.MethodHandle);
        _render=render;
        _mix=new float[WaveOut.ValidateBufferFrames(blockFrames)*2];
        // First report after five seconds, then every five seconds.
        _reportTimer=new(Report,null,5000,5000);
    }
    public int Read(byte[] buffer,int offset,int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // BlockAlign is 8 bytes here (two 4-byte floats), so count must be whole stereo frames.
        if(offset<0||count<0||offset>buffer.Length-count||count%WaveFormat.BlockAlign!=0)throw new ArgumentOutOfRangeException(nameof(count),"An output request must contain complete stereo frames within the buffer.");
        long callbackStart=Stopwatch.GetTimestamp();
        int remaining=count;
        while(remaining>0)
        {
            // E.g. a 16384-byte request is 2048 frames; with a 512-frame scratch buffer the loop
            // runs four times.
            int frames=Math.Min(remaining/WaveFormat.BlockAlign,_mix.Length/2);
            // The renderer starts each block from silence.
            Array.Clear(_mix,0,frames*2);
            long blockStart=Stopwatch.GetTimestamp();
            try{_render(_mix,frames);}
            catch(Exception ex)
            {
                // Partial output from a failed render is discarded, and the block plays as
                // silence.
                Array.Clear(_mix,0,frames*2);
                if(!_renderFailed){_renderFailed=true;Interlocked.Exchange(ref _pendingRenderError,ex);}
            }
            // Non-finite samples become 0 and the rest are clamped to ±1.
            for(int index=0;index<frames*2;index++)_mix[index]=float.IsFinite(_mix[index])?Math.Clamp(_mix[index],-1,1):0;
            int bytes=frames*WaveFormat.BlockAlign;
            Buffer.BlockCopy(_mix,0,buffer,offset,bytes);
            Interlocked.Add(ref _frames,frames);
            offset+=bytes;remaining-=bytes;
            long blockTicks=Stopwatch.GetTimestamp()-blockStart;
            Maximum(ref _maxBlockTicks,blockTicks);Interlocked.Increment(ref _blocks);
            // A 512-frame block has about 11.6 ms of audio; rendering it in more time marks the
            // block late.
            double budgetTicks=(double)frames*Stopwatch.Frequency/44100.0;
            if(blockTicks>budgetTicks)
            {
                Interlocked.Increment(ref _lateBlocks);
                // Compare-exchange from 0 keeps the ordinal of only the first late block.
                Interlocked.CompareExchange(ref _firstLateBlock,Interlocked.Read(ref _blocks),0);
            }
        }
        long callbackTicks=Stopwatch.GetTimestamp()-callbackStart;
        Maximum(ref _maxCallbackTicks,callbackTicks);Interlocked.Increment(ref _callbacks);
        if(callbackTicks>(double)(count/WaveFormat.BlockAlign)*Stopwatch.Frequency/44100.0)Interlocked.Increment(ref _lateCallbacks);
        // Always reports the full count, so this provider never signals end of stream.
        return count;
    }
}
