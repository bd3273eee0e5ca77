namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// Reads the root note of a 20-byte zone record.
/// </summary>
public static class Pa700ZonePitch
{
    /// <summary>Try to read the root note stored at offset 0x04 of a 20-byte
    /// zone record; fails when the record has another length or the note is
    /// above 127.</summary>
    public static bool TryRead(ReadOnlySpan<byte> record, out int root)
    {
        // -1 is never a valid note, so it marks a failed read.
        root = -1;
        if (record.Length != 20 || record[0x04] > 127) return false;
        root = record[0x04];
        return true;
    }

}
