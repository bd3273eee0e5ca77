namespace TORLEVEX.Core.FactoryRom;

/// <summary>
/// The RIFF/WAVE container for harvested takes: 16-bit interleaved PCM. The
/// reads are chunk-aware and bounds-checked — a chunk that runs past the file's end or
/// data that is not 16-bit PCM gets you <see langword="false"/>.
/// </summary>
public static class WavFile
{
    /// <summary><paramref name="interleaved"/> as PCM, creating <paramref name="path"/>'s directory as needed.</summary>
    public static void Write(string path, short[] interleaved, int sampleRate, int channels)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var file = new BinaryWriter(File.Create(path));
        // bytes is an int, so the data must stay under 2^30 samples.
        int bytes = interleaved.Length * 2;
        // The RIFF size counts everything after itself: "WAVE" (4), the fmt chunk (8 + 16) and the
        // data header (8), which makes 36, plus the data.
        file.Write(Tag("RIFF")); file.Write(36 + bytes);
        file.Write(Tag("WAVE"));
        // A 16-byte fmt chunk is plain PCM with no extension block.
        file.Write(Tag("fmt ")); file.Write(16);
        file.Write((short)1);                    // PCM
        file.Write((short)channels);
        file.Write(sampleRate);
        file.Write(sampleRate * channels * 2);   // byte rate
        file.Write((short)(channels * 2));       // block align
        file.Write((short)16);
        file.Write(Tag("data")); file.Write(bytes);
        var buffer = new byte[bytes];
        Buffer.BlockCopy(interleaved, 0, buffer, 0, bytes);
        file.Write(buffer);
        static byte[] Tag(string id) => System.Text.Encoding.ASCII.GetBytes(id);
    }

    /// <summary><paramref name="path"/> as left/right channels; false when it is not readable 16-bit PCM.</summary>
    public static bool TryRead(string path, out short[] left, out short[] right, out int sampleRate)
    {
        left = right = [];
        sampleRate = 0;
        // File.OpenRead throws for a missing or locked file. False covers only content that is not
        // usable.
        using var file = new BinaryReader(File.OpenRead(path));
        long size = file.BaseStream.Length;
        // Fewer than 12 bytes cannot hold the RIFF header and the WAVE tag.
        if (size < 12 || !file.ReadBytes(4).AsSpan().SequenceEqual("RIFF"u8)) return false;
        // The stored RIFF size is not used. Chunk walking is bounded by the real stream length.
        file.ReadInt32();
        if (!file.ReadBytes(4).AsSpan().SequenceEqual("WAVE"u8)) return false;
        int channels = 0, bits = 0, format = 0;
        // Eight bytes are needed for a chunk id and length.
        while (file.BaseStream.Position + 8 <= size)
        {
            byte[] id = file.ReadBytes(4);
            int length = file.ReadInt32();
            // A chunk that claims more bytes than remain fails the whole read.
            if (length < 0 || file.BaseStream.Position + length > size) return false;
            if (id.AsSpan().SequenceEqual("fmt "u8))
            {
                format = file.ReadInt16(); channels = file.ReadInt16();
                // Byte rate and block align are read past but not used.
                sampleRate = file.ReadInt32(); file.ReadInt32(); file.ReadInt16(); bits = file.ReadInt16();
                // An 18-byte fmt skips 2 bytes. An odd length also skips its pad byte.
                file.BaseStream.Position += length - 16 + (length & 1);      // an extension block is padded like any chunk
            }
            else if (id.AsSpan().SequenceEqual("data"u8))
            {
                // fmt must come before data. Otherwise format is still 0 and the read fails.
                if (format != 1 || bits != 16 || channels < 1) return false;  // float or 24-bit data is a foreign tongue here
                byte[] raw = file.ReadBytes(length);
                // A trailing partial frame is dropped.
                int frames = raw.Length / (2 * channels);
                // For mono, right is the same array as left, not a copy.
                left = new short[frames]; right = channels == 1 ? left : new short[frames];
                for (int f = 0; f < frames; f++)
                {
                    left[f] = BitConverter.ToInt16(raw, f * channels * 2);
                    // Only the first two channels are read. Any further channels are discarded.
                    if (channels > 1) right[f] = BitConverter.ToInt16(raw, f * channels * 2 + 2);
                }
                return true;
            }
            else file.BaseStream.Position += length + (length & 1);           // LIST, cue - skip, with the pad byte
        }
        // A file with no data chunk is not readable.
        return false;
    }
}
