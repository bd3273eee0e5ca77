using System.Buffers.Binary;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Format.Pa5x;

/// <summary>
/// The multisamples and drum kits of a RAM.KMP that a sound's data refers to
/// by their 8-byte IDs.
/// </summary>
public static class Pa5xSoundSamples
{
    /// <summary>Multisample and drum-kit indexes whose IDs appear in the sound data.</summary>
    public static (List<int> Samples, List<int> Drums) Find(byte[] soundData,
        Pa5xKmp kmp)
    {
        var multiAt = new Dictionary<ulong, int>();
        // If IDs repeat, the later index wins.
        for (int m = 0; m < kmp.Multis.Count; m++)
            multiAt[Pa5xKmp.MultiId(kmp.Multis[m])] = m;
        var drumAt = new Dictionary<ulong, int>();
        for (int d = 0; d < kmp.Drums.Count; d++)
            drumAt[Pa5xKmp.DrumId(kmp.Drums[d])] = d;
        var samples = new SortedSet<int>();
        var drums = new SortedSet<int>();
        // Every byte offset is tried, not only multiples of 8, so any 8 bytes equal to an ID count
        // as a reference.
        for (int o = 0; o + 8 <= soundData.Length; o++)
        {
            ulong id = BinaryPrimitives.ReadUInt64BigEndian(soundData.AsSpan(o));
            if (id == 0) continue;
            // An ID found in both tables counts only as a multisample.
            if (multiAt.TryGetValue(id, out int m))
                samples.Add(m);
            else if (drumAt.TryGetValue(id, out int d))
                drums.Add(d);
        }
        return ([.. samples], [.. drums]);
    }
}
