using System.IO;
using System.Text;

namespace TORLEVEX.Core.Sampling;

/// A WAV the user may edit: interleaved 16-bit PCM in memory plus whatever loop and pitch
/// information the file carried.
public sealed record EditableWav(
    int Rate,
    int Channels,
    short[] Samples,
    int? LoopStart = null,
    int? LoopEnd = null,
    int? RootNote = null)
{
    /// Frames per channel.
    public int Frames => Samples.Length / Math.Max(1, Channels);
    /// <summary>
    /// Start must be at least 0, end after start and before Frames; the reader applies the same
    /// rule.
    /// </summary>
    public bool HasLoop => LoopStart is >= 0 and int start && LoopEnd is int end && end > start && end < Frames;
}

/// Loads editable WAVs, skipping odd-sized and unknown chunks and reading the 'smpl' loop and
/// root-note metadata.
public static class EditableWavReader
{
    /// <summary>
    /// This also keeps the byte count within int range for the ReadBytes cast.
    /// </summary>
    public const long MaxDataBytes = 64L * 1024 * 1024;
    /// The cap only rejects rates that cannot belong to a real PCM WAV.
    public const int MaxRate = 384000;
    private const int PcmTag = 1, ExtensibleTag = 0xFFFE;

    /// Returns null with a user-facing reason in `refusal` when the file cannot be edited.
    public static EditableWav? TryRead(string path, out string? refusal)
    {
        // Shared access lets the file be read while another program has it open for writing or
        // deletion.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return TryRead(stream, out refusal);
    }

    public static EditableWav? TryRead(Stream stream, out string? refusal)
    {
        refusal = null;
        long length = stream.Length;
        // 12 bytes hold the RIFF id, its size and the WAVE tag.
        if (length < 12) { refusal = "This is not a WAV file (no RIFF header)."; return null; }

        using var reader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        if (ReadId(reader) != "RIFF") { refusal = "This is not a WAV file (no RIFF header)."; return null; }
        reader.ReadInt32(); // RIFF payload size — ignored
        if (ReadId(reader) != "WAVE") { refusal = "This is not a WAV file (no WAVE tag)."; return null; }

        int format = 0, channels = 0, sampleRate = 0, bits = 0;
        bool haveFormat = false;
        byte[]? data = null;
        int? loopStart = null, loopEnd = null, root = null;
        byte[]? smpl = null;

        // Each chunk needs an 8-byte header. Fewer trailing bytes than that are ignored.
        while (stream.Position + 8 <= length)
        {
            string id = ReadId(reader);
            uint size = reader.ReadUInt32();
            long payload = stream.Position;
            // Reads are clamped to remaining, so a chunk size larger than the file never reads
            // past the end.
            long remaining = length - payload;
            if (id == "fmt ")
            {
                if (size < 16 || remaining < 16) { refusal = "The fmt chunk is too short."; return null; }
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                sampleRate = reader.ReadInt32();
                reader.ReadInt32(); reader.ReadUInt16(); // byte rate, block align
                bits = reader.ReadUInt16();
                // For extensible files, the sub-format starts with the real format tag. It
                // replaces format so the PCM check below still applies.
                if (format == ExtensibleTag && size >= 40 && remaining >= 40)
                {
                    reader.ReadUInt16(); // cbSize
                    reader.ReadUInt16(); // valid bits
                    reader.ReadUInt32(); // channel mask
                    format = reader.ReadUInt16(); // first sub-format — PCM or IEEE float
                }
                haveFormat = true;
            }
            else if (id == "data")
            {
                // Format checks run here, so the fmt chunk must come first.
                if (!haveFormat) { refusal = "The data chunk comes before the fmt chunk."; return null; }
                // A truncated data chunk keeps whatever the file holds.
                long bytes = Math.Min(size, remaining);
                if (bytes > MaxDataBytes)
                { refusal = $"The audio is {bytes / (1024 * 1024)} MB; the editor holds at most {MaxDataBytes / (1024 * 1024)} MB."; return null; }
                if (format != PcmTag)
                { refusal = $"Only 16-bit PCM is supported (this file uses format {format}: float, ADPCM or compressed)."; return null; }
                if (bits != 16) { refusal = $"Only 16-bit PCM is supported (this file is {bits}-bit)."; return null; }
                if (channels is < 1 or > 2) { refusal = $"Only mono or stereo is supported (this file has {channels} channels)."; return null; }
                data = reader.ReadBytes((int)bytes);
            }
            else if (id == "smpl" && size >= 36 && remaining >= 36)
            {
                // MIDI root at byte 12, loop count at 28, the first loop's start and end at 44 and 48
                smpl = reader.ReadBytes((int)Math.Min(Math.Min(size, remaining), 4096));
            }
            long next = payload + size + (size & 1); // RIFF chunks are word aligned
            if (next > length || next < payload) break; // damaged size — stop rather than wander
            stream.Position = next;
        }

        if (!haveFormat) { refusal = "There is no fmt chunk."; return null; }
        if (data == null) { refusal = "There is no audio (data chunk) in this file."; return null; }
        // The rate is checked only after the whole chunk scan.
        if (sampleRate is < 1 or > MaxRate) { refusal = $"The sample rate {sampleRate} Hz is not usable."; return null; }
        // Trailing bytes that do not fill a frame are dropped; 10 bytes of stereo give 2 frames.
        int frames = data.Length / (2 * channels);
        if (frames == 0) { refusal = "The file holds no audio frames."; return null; }
        var samples = new short[frames * channels];
        Buffer.BlockCopy(data, 0, samples, 0, samples.Length * 2);

        if (smpl != null)
        {
            int smplRoot = BitConverter.ToInt32(smpl, 12);
            // A root outside MIDI's 0..127 is ignored.
            if (smplRoot is >= 0 and <= 127) root = smplRoot;
            // The chunk-size minimum of 36 makes offsets 12 and 28 readable. A loop is read only
            // with a count of at least one, 60 bytes present, and an end inside the audio.
            if (BitConverter.ToInt32(smpl, 28) >= 1 && smpl.Length >= 60)
            {
                int start = BitConverter.ToInt32(smpl, 44);
                int end = BitConverter.ToInt32(smpl, 48);
                if (start >= 0 && end > start && end < frames) { loopStart = start; loopEnd = end; }
            }
        }
        return new EditableWav(sampleRate, channels, samples, loopStart, loopEnd, root);
    }

    private static string ReadId(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes(4));
}
