using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.CoreAudioApi;

namespace TORLEVEX.App.Audio;

/// <summary>Low-latency audio output for the app using WASAPI event callback.</summary>
public sealed class WaveOut : IDisposable
{
    /// <summary>
    /// Sent through waveOutMessage: the size query first, then the ID query into a buffer of that
    /// size.
    /// </summary>
    const uint QueryEndpointId = 0x0811;
    const uint QueryEndpointIdSize = 0x0812;

    WasapiOut? _output;
    MMDevice? _endpoint;
    RenderWaveProvider? _provider;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WaveOutCaps
    {
        public ushort Mid;
        public ushort Pid;
        public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public uint Formats;
        public ushort Channels;
        public ushort Reserved;
        public uint Support;
    }

    [DllImport("winmm.dll")] static extern uint waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    static extern int waveOutGetDevCapsW(nuint device, ref WaveOutCaps caps, uint size);
    [DllImport("winmm.dll")]
    static extern int waveOutMessage(nint device, uint message, nint param1, nint param2);

    /// <summary>The exact construction failure, if WASAPI
    /// refuses the selected route; settings therefore never describe an
    /// unopened endpoint as active.</summary>
    public string? Error { get; private set; }
    public long RenderedFrames => _provider?.RenderedFrames ?? 0;

    /// <summary>
    /// Any other value, including zero or negatives, falls back to 512.
    /// </summary>
    public static int ValidateBufferFrames(int frames)
        => frames is 128 or 256 or 512 or 1024 or 2048 ? frames : 512;

    /// <summary>Convert the configured frame count at the fixed 44.1 kHz
    /// render rate, rounding upwards because ceiling latency is safe.</summary>
    public static int RequestedLatencyMs(int frames)
        => (int)Math.Ceiling(ValidateBufferFrames(frames) * 1000.0 / 44100.0);

    /// <summary>The endpoint-device ID of a waveOut device
    /// (e.g. <c>\\?\swd#mmdevapi#{...0.0.0.00000000}.{...}</c>). WASAPI's
    /// lookup accepts that endpoint-device ID, not a friendly name.</summary>
    static string EndpointId(int device)
    {
        var size = Marshal.AllocHGlobal(IntPtr.Size);
        var name = IntPtr.Zero;
        try
        {
            // Zeroed first so a driver that writes nothing reads as 0 and fails the range check
            // below.
            Marshal.WriteIntPtr(size, IntPtr.Zero);
            var code = waveOutMessage(device, QueryEndpointIdSize, size, IntPtr.Zero);
            var byteCount = Marshal.ReadIntPtr(size).ToInt64();
            // The reported size must lie within 2-65536 before it is used as the allocation size.
            if (code != 0 || byteCount is < 2 or > 65536)
                throw new IOException(
                    $"Cannot identify output device {device} (code {code}). " +
                    "Select the sound device again in Settings.");
            name = Marshal.AllocHGlobal((int)byteCount);
            code = waveOutMessage(device, QueryEndpointId, name, (nint)byteCount);
            if (code != 0) throw new IOException($"Cannot identify output device {device} (code {code}).");
            return Marshal.PtrToStringUni(name) ?? throw new IOException("The output device has no endpoint ID.");
        }
        finally
        {
            // Both blocks are freed on every path; the name block only if it was allocated.
            if (name != IntPtr.Zero) Marshal.FreeHGlobal(name);
            Marshal.FreeHGlobal(size);
        }
    }

    public static IReadOnlyList<(int Id, string Name)> Devices()
    {
        // Id -1 selects the default endpoint; the constructor treats any negative id as default.
        var devices = new List<(int, string)> { (-1, "Windows (default)") };
        var count = waveOutGetNumDevs();
        for (uint i = 0; i < count; i++)
        {
            var caps = new WaveOutCaps();
            // Devices whose caps query fails are left out, so the listed ids can skip numbers.
            if (waveOutGetDevCapsW(i, ref caps, (uint)Marshal.SizeOf<WaveOutCaps>()) == 0)
            {
                var name = caps.Name;
                // MMSYSTEM's fixed-length WAVEOUTCAPS name can be truncated.
                // Keep its wave device number for waveOutMessage, but ask
                // Core Audio for the friendly name.
                try
                {
                    using var enumerator = new MMDeviceEnumerator();
                    using var endpoint = enumerator.GetDevice(EndpointId((int)i));
                    name = endpoint.FriendlyName;
                }
                catch (Exception ex) when (ex is IOException or COMException) { }
                devices.Add(((int)i, name));
            }
        }
        return devices;
    }

    /// <param name="render">Fills an interleaved stereo buffer (len = frames*2)
    /// at 44100 Hz, called from the audio thread.</param>
    public WaveOut(int device, Action<float[], int> render)
        : this(device, new RenderWaveProvider(render, AppSettings.Load().PlaybackBufferFrames))
    {
    }

    /// <summary>Play an already snapshot-safe provider such as the shared
    /// <c>BufferedWaveProvider</c> used by ASIO-hosted SoundFactory.</summary>
    public WaveOut(int device, IWaveProvider source)
    {
        // Read again on each construction; invalid settings become 512.
        int bufferFrames = ValidateBufferFrames(AppSettings.Load().PlaybackBufferFrames);
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            _endpoint = device < 0
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)
                // WASAPI needs the endpoint-ID string to open the
                // selected MMSYSTEM output device.
                : enumerator.GetDevice(EndpointId(device));
            // Set only for a RenderWaveProvider; any other source reports 0 frames and is not
            // disposed here.
            _provider = source as RenderWaveProvider;
            // EventMode on a shared-mode endpoint lets WASAPI call Read in a
            // tight MMCSS period instead of polling a ~30 ms buffer.
            _output = new WasapiOut(_endpoint, AudioClientShareMode.Shared, true,
                RequestedLatencyMs(bufferFrames));
            // Subscribed before Play so a stop with an exception is recorded in Error.
            _output.PlaybackStopped += OnStopped;
            _output.Init(source);
            AppLog.Info("audio", $"WASAPI event output '{_endpoint.FriendlyName}', source {_output.OutputWaveFormat}, " +
                $"render blocks <= {bufferFrames} frames, requested buffer {RequestedLatencyMs(bufferFrames)} ms; driver may round up");
            _output.Play();
        }
        catch (Exception ex)
        {
            // The constructor never throws; failure leaves Error set and every field null.
            Error = $"Audio output could not start: {ex.Message}";
            AppLog.Warn("audio", Error);
            Dispose();
        }
    }

    void OnStopped(object? sender, StoppedEventArgs e)
    {
        // A normal stop leaves Error unchanged.
        if (e.Exception == null) return;
        Error = $"Audio output stopped: {e.Exception.Message}";
        AppLog.Warn("audio", Error);
    }

    public void Dispose()
    {
        // Unsubscribed before disposal so a stop raised by disposal is not recorded as an error.
        if (_output != null)
        {
            _output.PlaybackStopped -= OnStopped;
            _output.Dispose();
            _output = null;
        }
        _provider?.Dispose();
        _provider = null;
        _endpoint?.Dispose();
        _endpoint = null;
    }
}
