using System.Buffers.Binary;
using System.Text;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Pa5x;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Catalog;

/// <summary>The sample library of a SET: one row per sample of its RAM.KMP.</summary>
public sealed record SampleLibrary(IReadOnlyList<SampleInfo> Samples);

/// <summary>
/// The sample manager's model: reads a SET's sample library (MULTISMP/RAM.KMP with the PCM
/// files it points at) and writes a sample out as a WAV file.
/// </summary>
public static class SampleManagerModel
{
    /// <summary>The documented largest number of RAM samples of a keyboard family; null while no
    /// profile documents one.</summary>
    public static int? DocumentedSampleLimit(string familyCode) => null;

    /// <summary>Read the sample rows of the SET at <paramref name="root"/>. A sample whose PCM record
    /// is missing or unreadable is <see cref="SampleType.NoAudio"/>; an encrypted one is
    /// <see cref="SampleType.Locked"/>.</summary>
    public static SampleLibrary Load(string root)
    {
        string kmpPath = Path.Combine(root, "MULTISMP", "RAM.KMP");
        if (!File.Exists(kmpPath)) return new SampleLibrary(Array.Empty<SampleInfo>());
        // A Pa5X SET has its own table; any other RAM.KMP is read as SampleCompress reads it, and the
        // multisample table's primary sample rows are the samples.
        var rows = Pa5xSoundTransfer.IsPa5x(root)
            ? Pa5xKmp.Load(kmpPath).Samples.Select(row => (
                Name: Encoding.Latin1.GetString(row, Pa5xKmp.SampleNameAt, Pa5xKmp.SampleIdAt - Pa5xKmp.SampleNameAt).TrimEnd('\0', ' '),
                Id: Convert.ToHexString(row, Pa5xKmp.SampleIdAt, Pa5xKmp.SampleBankAt - Pa5xKmp.SampleIdAt),
                File: (int)row[Pa5xKmp.SampleBankAt], Slot: (int)row[Pa5xKmp.SampleSlotAt], RootKey: (int)row[^1])).ToList()
            : (SampleCompress.ReadLayout(KorfDocument.Load(kmpPath), out var why) ?? throw new InvalidDataException("RAM.KMP: " + why))
                .Table.PrimarySamples.Select(p => (p.Name, Id: p.IdHex, File: (int)p.PcmBank, Slot: (int)p.PcmSlot, RootKey: (int)p.RootKey)).ToList();
        var pcmFiles = new Dictionary<int, KorfDocument?>();
        var samples = new List<SampleInfo>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            var (name, id, file, slot, rootKey) = rows[i];
            string pcmName = $"RAM{file + 1:D2}.PCM";
            if (!pcmFiles.TryGetValue(file, out var doc))
            {
                string f = Path.Combine(root, "PCM", pcmName);
                try { doc = File.Exists(f) ? KorfDocument.Load(f) : null; }
                catch (InvalidDataException) { doc = null; }
                pcmFiles[file] = doc;
            }
            var item = doc?.Items.FirstOrDefault(x => x.Slot == slot);
            SampleType type = SampleType.NoAudio;
            int rate = 0, channels = 0, frames = -1, loopStart = -1, loopEnd = -1;
            if (item != null && KorgPcmDecoder.IsEncrypted(item)) type = SampleType.Locked;
            else if (item != null)
            {
                try
                {
                    byte[] data = item.Decode();
                    var h = KorgPcmDecoder.ReadHeader(data, data.Length);
                    type = h.Compressed ? SampleType.Compressed : SampleType.Normal;
                    (rate, channels, frames, loopStart, loopEnd) = (h.Rate, h.Channels, h.Frames, h.LoopStart, h.LoopEnd);
                }
                catch (InvalidDataException) { }
            }
            samples.Add(new SampleInfo(i, name, id, type, pcmName, slot, item?.Block.Length ?? 0,
                rate, channels, frames, loopStart, loopEnd, rootKey));
        }
        return new SampleLibrary(samples);
    }

    /// <summary>
    /// A 16-bit PCM WAV of <paramref name="pcm"/> (mono when its right channel is null). A
    /// <c>smpl</c> chunk carries the root note (when <paramref name="rootNote"/> is 0 or more) and
    /// the loop (when given).
    /// </summary>
    public static byte[] Wav(Pa5xPcm pcm, int rootNote, (int Start, int End)? loop)
    {
        int frames = pcm.Left.Length, channels = pcm.Right is null ? 1 : 2;
        bool smpl = rootNote >= 0 || loop != null;
        int dataBytes = frames * channels * 2;
        int smplBytes = smpl ? 44 + (loop != null ? 24 : 0) : 0;
        var b = new byte[44 + dataBytes + smplBytes];
        var s = b.AsSpan();
        void Id(int at, string id) => Encoding.ASCII.GetBytes(id, b.AsSpan(at));
        Id(0, "RIFF");
        BinaryPrimitives.WriteInt32LittleEndian(s[4..], b.Length - 8);
        Id(8, "WAVE");
        Id(12, "fmt ");
        BinaryPrimitives.WriteInt32LittleEndian(s[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(s[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(s[22..], (short)channels);
        BinaryPrimitives.WriteInt32LittleEndian(s[24..], pcm.Rate);
        BinaryPrimitives.WriteInt32LittleEndian(s[28..], pcm.Rate * channels * 2);
        BinaryPrimitives.WriteInt16LittleEndian(s[32..], (short)(channels * 2));
        BinaryPrimitives.WriteInt16LittleEndian(s[34..], 16);
        Id(36, "data");
        BinaryPrimitives.WriteInt32LittleEndian(s[40..], dataBytes);
        int o = 44;
        for (int n = 0; n < frames; n++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(s[o..], pcm.Left[n]); o += 2;
            if (channels == 2) { BinaryPrimitives.WriteInt16LittleEndian(s[o..], pcm.Right![n]); o += 2; }
        }
        if (smpl)
        {
            Id(o, "smpl");
            BinaryPrimitives.WriteInt32LittleEndian(s[(o + 4)..], smplBytes - 8);
            int c = o + 8;
            BinaryPrimitives.WriteInt32LittleEndian(s[(c + 8)..], pcm.Rate > 0 ? 1_000_000_000 / pcm.Rate : 0);
            BinaryPrimitives.WriteInt32LittleEndian(s[(c + 12)..], rootNote >= 0 ? rootNote : 60);
            if (loop is { } l)
            {
                BinaryPrimitives.WriteInt32LittleEndian(s[(c + 28)..], 1);
                BinaryPrimitives.WriteInt32LittleEndian(s[(c + 44)..], l.Start);
                BinaryPrimitives.WriteInt32LittleEndian(s[(c + 48)..], l.End);
            }
        }
        return b;
    }
}
