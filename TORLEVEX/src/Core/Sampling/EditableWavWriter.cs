/*
 * Builds and saves a 16-bit PCM WAV from an EditableWav. Encode splits the interleaved samples
 * into per-channel arrays and passes them, with the optional root note and loop, to
 * SampleManagerModel.Wav. Save writes that result to a temporary file and then moves it into
 * place. SizeOf predicts the byte length.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Pa5x;

namespace TORLEVEX.Core.Sampling;

/// <summary>Writes an inspectable, editable PCM WAV preserving supported provenance chunks.</summary>
public static class EditableWavWriter
{
    /// <summary>
    /// The result is 44 bytes plus two bytes per sample, plus 44 when a root note or loop is
    /// present and 24 more for a loop; e.g. 1000 stereo frames with a root note and no loop give 44
    /// + 4000 + 44 = 4088.
    /// </summary>
    public static long SizeOf(long frames, int channels, bool hasRootNote, bool hasLoop) =>
        44L + frames * channels * 2L + (hasRootNote || hasLoop ? 44 + (hasLoop ? 24 : 0) : 0);

    public static byte[] Encode(EditableWav wav)
    {
        ArgumentNullException.ThrowIfNull(wav);
        int frames = wav.Frames;
        var left = new short[frames];
        // Mono leaves right null; stereo samples alternate left, right.
        short[]? right = wav.Channels == 2 ? new short[frames] : null;
        for (int i = 0; i < frames; i++)
        {
            left[i] = wav.Samples[i * wav.Channels];
            if (right != null)
                right[i] = wav.Samples[i * 2 + 1];
        }
        (int Start, int End)? loop = wav.HasLoop ? (wav.LoopStart!.Value, wav.LoopEnd!.Value) : null;
        // Without a root note the PCM record gets 60 while Wav itself receives -1.
        return SampleManagerModel.Wav(
            new Pa5xPcm(left, right, wav.Rate, -1, -1, wav.RootNote ?? 60),
            wav.RootNote ?? -1, loop);
    }

    public static long Save(string path, EditableWav wav, bool overwrite)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string destination = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(destination)!;
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException("The folder does not exist: " + directory);
        if (!overwrite && File.Exists(destination))
            throw new IOException(Path.GetFileName(destination) + " already exists.");
        byte[] data = Encode(wav);
        // The temporary file sits beside the destination so the move stays on one volume; finally
        // deletes it if writing or moving threw.
        string temporary = Path.Combine(directory,
            $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temporary, data);
            File.Move(temporary, destination, overwrite);
            return data.Length;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
