/*
 * Records and checks the application's archive WAV files. PcmWaveWriter streams interleaved stereo
 * floats to disk as 16-bit or 3-byte PCM. While it writes, it tracks per-channel peaks, clipped
 * samples, and the first and last frames above a silence threshold. It fills in the 44-byte header
 * on Dispose, and Analysis packs those counters with the caller's note frames into an
 * AudioAnalysis. Inspect accepts only that exact 44-byte-header layout. ReadBlocks calls Inspect
 * and then decodes the payload back to floats in blocks of up to 4096 frames.
 */
using System.Buffers.Binary;
using System.Text.Json.Serialization;

namespace TORLEVEX.Core.Sampling;

/// <summary>Objective result from a completed sample render.</summary>
public sealed record AudioAnalysis(
    long Frames,
    long FirstSignal,
    long LastSignal,
    double PeakLeft,
    double PeakRight,
    long ClippedSamples,
    long NoteOnFrame,
    long NoteOffFrame,
    bool ReleaseCapped,
    double BaselineLeft = 0,
    double BaselineRight = 0)
{
    /// <summary>
    /// These init-only flags are omitted from JSON when false; Analysis never sets them, so they
    /// come from an initializer or with-expression.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool HeldCapped { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool HeldEndedWhenSilent { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool StableHeldTail { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool HeldTailNeedsReview { get; init; }
    /// <summary>
    /// FirstSignal stays -1 when no sample reached the writer's threshold.
    /// </summary>
    [JsonIgnore] public bool Silent => FirstSignal < 0;
    /// <summary>
    /// True when one channel peaks above 0.001 while the other stays below 0.00001, e.g. 0.5 left
    /// and 0 right.
    /// </summary>
    [JsonIgnore] public bool MissingChannel =>
        Math.Min(PeakLeft, PeakRight) < 0.00001 && Math.Max(PeakLeft, PeakRight) > 0.001;
    [JsonIgnore] public bool NeedsReview =>
        Silent || ClippedSamples > 0 || MissingChannel || ReleaseCapped || HeldCapped;
}

/// <summary>Reads and validates interleaved PCM RIFF/WAVE files.</summary>
public static class PcmWave
{
    /// <summary>Validates the application's archival PCM container and returns its format and frame count.</summary>
    public static (CaptureFormat Format, long Frames) Inspect(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        // The length check runs first so the reads cannot pass the end. The RIFF size must equal
        // file length minus 8, so trailing or missing bytes are rejected.
        if (stream.Length < 44 || new string(reader.ReadChars(4)) != "RIFF" ||
            reader.ReadUInt32() != stream.Length - 8 || new string(reader.ReadChars(4)) != "WAVE")
            throw new InvalidDataException("Truncated or invalid WAV.");
        // Only a 16-byte fmt chunk with format tag 1 (integer PCM) passes, which puts the data
        // chunk header at byte 36.
        if (new string(reader.ReadChars(4)) != "fmt " || reader.ReadInt32() != 16 ||
            reader.ReadInt16() != 1)
            throw new InvalidDataException("Expected archive PCM WAV.");
        int channels = reader.ReadInt16(), rate = reader.ReadInt32();
        int byteRate = reader.ReadInt32();
        int blockAlign = reader.ReadInt16(), bits = reader.ReadInt16();
        var format = new CaptureFormat(rate, bits, channels);
        format.Validate();
        // byteRate must equal rate times blockAlign, e.g. 48000 × 6 = 288000.
        if (blockAlign != format.BlockAlign || byteRate != rate * blockAlign ||
            new string(reader.ReadChars(4)) != "data")
            throw new InvalidDataException("Invalid WAV format.");
        long data = reader.ReadUInt32();
        // The payload must fill the rest of the file exactly, hold whole frames and be non-empty;
        // frames are bytes divided by blockAlign.
        if (data != stream.Length - 44 || data % blockAlign != 0 || data == 0)
            throw new InvalidDataException("Incomplete WAV payload.");
        return (format, data / blockAlign);
    }

    /// <summary>Reads an archive file incrementally without holding the full buffer in memory.</summary>
    public static IEnumerable<float[]> ReadBlocks(string path)
    {
        (CaptureFormat format, _) = Inspect(path);
        using FileStream stream = File.OpenRead(path);
        // Skips the fixed header Inspect has just verified.
        stream.Position = 44;
        const int frames = 4096;
        var buffer = new byte[frames * format.BlockAlign];
        int read;
        // A read may return less than the buffer, so each block is sized from read, not from the
        // buffer length.
        while ((read = stream.Read(buffer)) > 0)
        {
            var samples = new float[read / (format.Bits / 8)];
            int src = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                if (format.Bits == 16)
                {
                    // Dividing by 32768 maps -32768 to exactly -1.
                    samples[i] = BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(src)) / 32768f;
                    src += 2;
                }
                else
                {
                    // Assembles a little-endian 3-byte value; shifting left then right by 8
                    // sign-extends bit 23, e.g. bytes 00 00 80 give -8388608, then -1.0f.
                    int v = buffer[src] | buffer[src + 1] << 8 | buffer[src + 2] << 16;
                    samples[i] = ((v << 8) >> 8) / 8_388_608f;
                    src += 3;
                }
            }
            yield return samples;
        }
    }
}

/// <summary>Writes stereo PCM frame-by-frame with gap-free streaming.</summary>
public sealed class PcmWaveWriter : IDisposable
{
    private readonly FileStream _file;
    private readonly CaptureFormat _format;
    private readonly double _threshold;
    private bool _closed;

    public long Frames { get; private set; }
    public long FirstSignal { get; private set; } = -1;
    public long LastSignal { get; private set; } = -1;
    public long ClippedSamples { get; private set; }
    public double PeakLeft { get; private set; }
    public double PeakRight { get; private set; }

    public PcmWaveWriter(string path, CaptureFormat format, double silenceDb)
    {
        format.Validate();
        _format = format;
        // Converts decibels to linear amplitude, e.g. -60 dB gives 0.001.
        _threshold = Math.Pow(10, silenceDb / 20.0);
        // CreateNew throws if the file exists, so an existing capture is not replaced;
        // FileShare.Read lets readers open it during recording.
        _file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65536);
        _file.Write(new byte[44], 0, 44); // placeholder until total length is known
    }

    /// <param name="samples">one render callback's interleaved stereo floats, in [-1, 1].</param>
    public void Write(ReadOnlySpan<float> samples)
    {
        // Each frame is a left and a right float, so an odd count cannot be split.
        if (samples.Length % 2 != 0) throw new InvalidDataException("Incomplete stereo frame.");
        int byteCount = samples.Length * _format.Bits / 8;
        // Caps one call at 16 MiB of output, which also bounds how far _bytes can grow.
        if (byteCount > 16 * 1024 * 1024)
            throw new InvalidDataException("Audio callback exceeds the bounded block limit.");
        // _bytes is reused across calls and only grows.
        if (_bytes.Length < byteCount) _bytes = new byte[byteCount];
        int offset = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            double v = samples[i];
            if (!double.IsFinite(v)) throw new InvalidDataException("Non-finite audio input.");
            double a = Math.Abs(v);
            // Even indices are left, odd indices right.
            if (i % 2 == 0) PeakLeft = Math.Max(PeakLeft, a);
            else PeakRight = Math.Max(PeakRight, a);
            // Counts individual samples, not frames.
            if (a >= 0.9999) ClippedSamples++;
            if (a >= _threshold)
            {
                // Positions are absolute: Frames counts earlier frames and i / 2 is the frame in
                // this block, e.g. 1000 written frames and index 7 give frame 1003.
                if (FirstSignal < 0) FirstSignal = Frames + i / 2;
                LastSignal = Frames + i / 2;
            }
            if (_format.Bits == 16)
            {
                // +1.0 scales to 32768, which the clamp pulls down to 32767.
                int value = (int)Math.Clamp(Math.Round(v * 32768), short.MinValue, short.MaxValue);
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(_bytes.AsSpan(offset), (short)value);
                offset += 2;
            }
            else
            {
                // Clamps to the signed 3-byte range, then writes the low three bytes
                // little-endian.
                int value = (int)Math.Clamp(Math.Round(v * 8_388_608), -8_388_608, 8_388_607);
                _bytes[offset++] = (byte)value;
                _bytes[offset++] = (byte)(value >> 8);
                _bytes[offset++] = (byte)(value >> 16);
            }
        }
        // Checked before writing because the RIFF and data sizes are 32-bit.
        if (_file.Position + byteCount > uint.MaxValue) throw new IOException("WAV exceeds RIFF's size limit.");
        _file.Write(_bytes, 0, byteCount);
        Frames += samples.Length / 2;
    }

    /// <summary>Builds measurement using shared note coordinates.</summary>
    public AudioAnalysis Analysis(long noteOn, long noteOff, bool releaseCapped) =>
        new(Frames, FirstSignal, LastSignal, PeakLeft, PeakRight, ClippedSamples, noteOn, noteOff, releaseCapped);

    private byte[] _bytes = new byte[64 * 1024];

    /// <summary>
    /// Runs once. It rewrites the header at offset 0 from the final Frames, and the finally block
    /// closes the file even if the header write fails.
    /// </summary>
    public void Dispose()
    {
        if (_closed) return;
        _closed = true;
        try
        {
            _file.Position = 0;
            using var header = new BinaryWriter(_file, System.Text.Encoding.ASCII, leaveOpen: true);
            header.Write("RIFF"u8);
            // The RIFF size is the payload plus the 36 header bytes after this field, e.g. 1000
            // frames × 6 + 36 = 6036.
            header.Write(checked((uint)(Frames * _format.BlockAlign + 36)));
            header.Write("WAVEfmt "u8);
            header.Write(16);
            header.Write((short)1);
            // Two channels, matching the stereo frames Write accepts.
            header.Write((short)2);
            header.Write(_format.SampleRate);
            header.Write(_format.SampleRate * _format.BlockAlign);
            header.Write((short)_format.BlockAlign);
            header.Write((short)_format.Bits);
            header.Write("data"u8);
            header.Write(checked((uint)(Frames * _format.BlockAlign)));
            // Flush(true) asks the OS to push the data through to storage before the file closes.
            _file.Flush(true);
        }
        finally { _file.Dispose(); }
    }
}
