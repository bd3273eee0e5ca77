namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// Reader for PCG drum-kit blocks: a header of one of several known lengths,
/// followed by contiguous 20-byte layer records.
/// </summary>
public static class PcgDrumKitLayout
{
    private const int RecordLength = 20;
    private const int KeyCount = 128;

    /// <summary>
    /// Parse the layer table of a drum-kit span. Returns <c>false</c> with an empty
    /// result when the span matches none of the known header lengths.
    /// </summary>
    public static bool TryRead(
        ReadOnlySpan<byte> decoded,
        out IReadOnlyList<DrumKitLayer> layers)
    {
        layers = Array.Empty<DrumKitLayer>();

        int tableStart = -1;
        // The header lengths are tried in this order, and the first one that fits wins. Every
        // span that fits 2666 also fits 1166 (1500 bytes are 75 records), so 2666 goes first.
        if (Fits(decoded.Length, 2671))
            tableStart = 2671;
        else if (Fits(decoded.Length, 2666))
            tableStart = 2666;
        else if (Fits(decoded.Length, 1166))
            tableStart = 1166;
        else if (Fits(decoded.Length, 1642))
            tableStart = 1642;

        if (tableStart < 0 || tableStart > decoded.Length)
            return false;

        int count = (decoded.Length - tableStart) / RecordLength;
        var result = new List<DrumKitLayer>(count);
        for (int index = 0; index < count; index++)
        {
            int record = tableStart + index * RecordLength;
            // Only the value 1 marks RAM. Any other byte reads as not RAM.
            bool isRam = decoded[record] == 1;
            ushort sampleIndex = (ushort)((decoded[record + 2] << 8) | decoded[record + 3]);
            var id = decoded.Slice(record + 12, 8).ToArray();
            // Bytes +4 to +11 sit between the sample index and the Id. Byte +1 is not kept.
            var raw = decoded.Slice(record + 4, 8).ToArray();
            // Records past the first 128 belong to no key and get -1.
            int key = index < KeyCount ? index : -1;
            result.Add(new DrumKitLayer(key, index, isRam, sampleIndex, id, raw));
        }
        layers = result;
        return true;
    }

    private static bool Fits(int length, int tableStart)
    {
        // A table needs at least all 128 key records. For example, 1166 + 128 × 20 = 3726 bytes;
        // extra records come in 20-byte steps.
        int minimum = tableStart + KeyCount * RecordLength;
        return length >= minimum && (length - minimum) % RecordLength == 0;
    }
}
