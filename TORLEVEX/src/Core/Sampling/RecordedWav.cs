/*
 * Saves interleaved 16-bit samples as a WAV file by writing a hidden temporary file beside the
 * target and then moving it into place, so the target path never holds a partly written file.
 */
using System;
using System.IO;

namespace TORLEVEX.Core.Sampling
{
    /// <summary>Writes capture samples to a 16-bit PCM WAV file.</summary>
    public static class RecordedWav
    {
        public const int HeaderBytes = 44;

        /// <summary>File length of a 16-bit PCM WAV file holding the given number of samples.</summary>
        public static long FileSize(long sampleCount)=>HeaderBytes+sampleCount*2;

        public static long Save(string path, short[] interleaved, int sampleRate, int channels,
            bool overwrite)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            ArgumentNullException.ThrowIfNull(interleaved);
            if(sampleRate<=0)throw new ArgumentOutOfRangeException(nameof(sampleRate));
            if(channels<1)throw new ArgumentOutOfRangeException(nameof(channels));
            // The sample count must be a multiple of channels; 5 samples in stereo is rejected.
            if(interleaved.Length%channels!=0)
                throw new ArgumentException("The samples do not fill whole frames.",nameof(interleaved));
            string target=Path.GetFullPath(path), directory=Path.GetDirectoryName(target)!;
            if(!Directory.Exists(directory))throw new DirectoryNotFoundException("The folder does not exist: " + directory);
            if(!overwrite&&File.Exists(target))throw new IOException(Path.GetFileName(target)+" already exists.");

            // The temp file sits in the target's own folder so the move stays on one volume, and
            // the GUID keeps concurrent saves of one name apart.
            string temp=Path.Combine(directory,
                "."+Path.GetFileName(target)+"."+Guid.NewGuid().ToString("N")+".tmp");
            try
            {
                FactoryRom.WavFile.Write(temp,interleaved,sampleRate,channels);
                File.Move(temp,target,overwrite);
                return new FileInfo(target).Length;
            }
            finally
            {
                // Removes the leftover temp file when writing or moving fails; after a successful
                // move it no longer exists.
                if(File.Exists(temp))File.Delete(temp);
            }
        }
    }
}
