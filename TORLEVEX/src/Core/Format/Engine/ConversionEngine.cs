/*
 * Converts between RIFF WAVE bytes and the engine's sample form. ParseWav walks the chunk list,
 * collecting format fields, the first smpl loop and the PCM bytes, mixes 16-bit stereo down to
 * mono, and returns an AudioSampleData. BuildWav goes the other way and always writes a 16-bit
 * mono header, adding a one-loop smpl chunk when asked. GenerateSampleId derives an 8-byte id from
 * PCM, and BuildPcmContentBlock places such an id in front of the PCM. The methods share no state;
 * each works only on its arguments.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TORLEVEX.Core.Format.Engine;

/// <summary>
/// Static helper for parsing external audio formats (e.g., WAV) into normalized AudioSampleData,
/// and building WAV bytes for export.
/// </summary>
public static class ConversionEngine
{
    /// <summary>
    /// Parses a standard RIFF WAVE file into AudioSampleData.
    /// Supports 8-bit and 16-bit PCM, and extracts smpl chunk loops if present.
    /// </summary>
    public static AudioSampleData ParseWav(byte[] wavBytes, string name = "NewSample")
    {
        ArgumentNullException.ThrowIfNull(wavBytes);
        // 44 bytes is the size of the smallest canonical header; "RIFF" must sit at byte 0 and
        // "WAVE" at byte 8.
        if (wavBytes.Length < 44 ||
            System.Text.Encoding.ASCII.GetString(wavBytes, 0, 4) != "RIFF" ||
            System.Text.Encoding.ASCII.GetString(wavBytes, 8, 4) != "WAVE")
        {
            throw new InvalidDataException("Not a valid RIFF WAVE file");
        }

        var offset = 12;
        int channels = 1;
        // These defaults are used when no usable fmt chunk is found.
        uint sampleRate = 44100;
        int bitsPerSample = 16;
        byte[]? pcmData = null;
        bool isLooped = false;
        int loopStart = 0;
        int loopEnd = 0;

        // Each pass needs a full 8-byte chunk header: a 4-byte id and a 4-byte little-endian size.
        while (offset + 8 <= wavBytes.Length)
        {
            var chunkId = System.Text.Encoding.ASCII.GetString(wavBytes, offset, 4);
            var chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(wavBytes.AsSpan(offset + 4, 4));
            var chunkDataStart = offset + 8;
            // This counts the bytes left after the header and bounds the fmt and smpl reads below.
            // A declared size larger than the file is not trusted on its own.
            var available = (uint)(wavBytes.Length - chunkDataStart);

            // An fmt chunk shorter than 16 bytes is skipped. If a second fmt chunk appears, it
            // overwrites the first.
            if (chunkId == "fmt " && chunkSize >= 16)
            {
                if (available < 16)
                    throw new InvalidDataException("WAV fmt chunk is truncated");
                var audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(wavBytes.AsSpan(chunkDataStart, 2));
                if (audioFormat != 1) // PCM
                    throw new NotSupportedException($"Only uncompressed PCM WAV is supported (found format {audioFormat})");
                channels = BinaryPrimitives.ReadUInt16LittleEndian(wavBytes.AsSpan(chunkDataStart + 2, 2));
                sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(wavBytes.AsSpan(chunkDataStart + 4, 4));
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(wavBytes.AsSpan(chunkDataStart + 14, 2));
            }
            else if (chunkId == "smpl" && chunkSize >= 36 && available >= 36)
            {
                // The loop count sits at byte 28 of the smpl body, and loop records of 24 bytes
                // begin at byte 36. Only the first record is read; its start is at +8 and its end
                // at +12.
                var numLoops = BinaryPrimitives.ReadUInt32LittleEndian(wavBytes.AsSpan(chunkDataStart + 28, 4));
                if (numLoops > 0 && chunkSize >= 36 + 24 && available >= 36 + 24)
                {
                    var loopOffset = chunkDataStart + 36;
                    loopStart = (int)BinaryPrimitives.ReadUInt32LittleEndian(wavBytes.AsSpan(loopOffset + 8, 4));
                    loopEnd = (int)BinaryPrimitives.ReadUInt32LittleEndian(wavBytes.AsSpan(loopOffset + 12, 4));
                    isLooped = true;
                }
            }
            else if (chunkId == "data")
            {
                // The copy is clamped to the bytes actually present, so an overlong declared size
                // gives shorter PCM instead of an exception. A later data chunk replaces an
                // earlier one.
                var safeSize = (int)Math.Min(chunkSize, wavBytes.Length - chunkDataStart);
                pcmData = new byte[safeSize];
                Array.Copy(wavBytes, chunkDataStart, pcmData, 0, safeSize);
            }

            // Chunks are padded to even length. For example, a chunk at offset 12 with size 17 has
            // data from 20, and the next chunk starts at 20 + 17 + 1 = 38. Using long keeps a huge
            // size from overflowing, and the loop stops once this passes the end.
            var nextOffset = (long)chunkDataStart + chunkSize + (chunkSize & 1);
            if (nextOffset > wavBytes.Length)
                break;
            offset = (int)nextOffset;
        }

        if (pcmData == null)
            throw new InvalidDataException("WAV file contains no data chunk");

        // Rejecting widths below 8 keeps bitsPerSample / 8 at least 1 for the loop-end division.
        if (bitsPerSample < 8)
            throw new InvalidDataException($"Unsupported WAV bits per sample: {bitsPerSample}");

        // Mix down stereo to mono if needed
        if (channels == 2 && bitsPerSample == 16)
        {
            // Each 16-bit stereo frame is 4 bytes, so a trailing partial frame is dropped.
            var samples = pcmData.Length / 4;
            var mono = new byte[samples * 2];
            for (var i = 0; i < samples; i++)
            {
                var left = BinaryPrimitives.ReadInt16LittleEndian(pcmData.AsSpan(i * 4, 2));
                var right = BinaryPrimitives.ReadInt16LittleEndian(pcmData.AsSpan(i * 4 + 2, 2));
                // The sum is taken as int, so 32767 + 32767 = 65534 halves to 32767 without
                // wrapping. The division truncates toward zero, so 3 and -4 give 0.
                var mixed = (short)((left + right) / 2);
                BinaryPrimitives.WriteInt16LittleEndian(mono.AsSpan(i * 2, 2), mixed);
            }
            pcmData = mono;
            channels = 1;
        }

        if (!isLooped)
        {
            loopStart = 0;
            // With no smpl loop, the loop covers the whole sample, counted in samples. For
            // example, 1000 bytes of 16-bit data give 500.
            loopEnd = pcmData.Length / (bitsPerSample / 8);
        }

        return new AudioSampleData(name, sampleRate, channels, bitsPerSample, pcmData, loopStart, loopEnd, isLooped);
    }

    /// <summary>
    /// Builds a standard WAV file from raw PCM data, optionally including a smpl chunk for loop metadata.
    /// </summary>
    public static byte[] BuildWav(ReadOnlySpan<byte> pcmData, uint sampleRate, int loopStart = 0, int loopEnd = 0, bool isLooped = false)
    {
        const short channels = 1;
        const short bitsPerSample = 16;
        // For mono 16-bit, 44100 Hz gives a byteRate of 88200 and a blockAlign of 2.
        var byteRate = (int)(sampleRate * channels * (bitsPerSample / 8));
        var blockAlign = channels * (bitsPerSample / 8);

        // The file is 44 header bytes plus the PCM, plus 68 for the smpl chunk: an 8-byte header
        // and a 60-byte body.
        var fileSize = 44 + pcmData.Length + (isLooped ? 68 : 0);
        var buffer = new byte[fileSize];

        // RIFF header
        System.Text.Encoding.ASCII.GetBytes("RIFF").CopyTo(buffer, 0);
        // The RIFF size excludes the 8 bytes of "RIFF" and the size field itself.
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(4, 4), (uint)(fileSize - 8));
        System.Text.Encoding.ASCII.GetBytes("WAVE").CopyTo(buffer, 8);

        // fmt chunk
        System.Text.Encoding.ASCII.GetBytes("fmt ").CopyTo(buffer, 12);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(16, 4), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(20, 2), 1); // PCM
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(22, 2), (ushort)channels);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(24, 4), sampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(28, 4), (uint)byteRate);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(32, 2), (ushort)blockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(34, 2), (ushort)bitsPerSample);

        // data chunk
        System.Text.Encoding.ASCII.GetBytes("data").CopyTo(buffer, 36);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(40, 4), (uint)pcmData.Length);
        pcmData.CopyTo(buffer.AsSpan(44));

        // smpl chunk (if looped)
        if (isLooped)
        {
            var smplOffset = 44 + pcmData.Length;
            System.Text.Encoding.ASCII.GetBytes("smpl").CopyTo(buffer, smplOffset);
            // The 60-byte body is 36 fixed bytes plus one 24-byte loop record. The unset fields
            // stay zero, and the offsets match what ParseWav reads back.
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(smplOffset + 4, 4), 60);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(smplOffset + 36, 4), 1); // 1 loop
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(smplOffset + 44 + 8, 4), (uint)loopStart);
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(smplOffset + 44 + 12, 4), (uint)loopEnd);
        }

        return buffer;
    }

    /// <summary>
    /// Generates a deterministic 8-byte SampleId from PCM data using SHA-256.
    /// </summary>
    public static byte[] GenerateSampleId(ReadOnlySpan<byte> pcmData)
    {
        // Equal PCM always yields an equal id. The first byte is fixed at 1 and the next seven
        // come from the start of the hash.
        var hash = SHA256.HashData(pcmData);
        var id = new byte[8];
        id[0] = 1;
        Array.Copy(hash, 0, id, 1, 7);
        return id;
    }

    /// <summary>
    /// Builds a complete content block: [SampleId(8)][PCM data...]
    /// </summary>
    public static byte[] BuildPcmContentBlock(byte[] sampleId, ReadOnlySpan<byte> pcmData)
    {
        ArgumentNullException.ThrowIfNull(sampleId);
        var block = new byte[8 + pcmData.Length];
        // sampleId must hold at least 8 bytes, and only the first 8 are copied.
        Array.Copy(sampleId, 0, block, 0, 8);
        pcmData.CopyTo(block.AsSpan(8));
        return block;
    }
}
