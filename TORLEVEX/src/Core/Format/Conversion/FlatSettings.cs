/*
 * Validates a flat settings layout by its header, its tail marker and its exact total length, then
 * reads a name, four pad records and per-group control bytes at fixed offsets from the tail. Each
 * reader calls TryRead first and yields nothing or null when the layout does not check out.
 * Version 1 files move the name and control offsets 40 bytes further and are the only ones that
 * give pad records.
 */
using System.Buffers.Binary;
using System.Text;
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Core.Format.Conversion;

/// <summary>
/// Reader for flat (non-TLV) settings files: a fixed-size block closed by a
/// DEADBEEF marker and a tail section of fixed length.
/// </summary>
internal static class FlatSettings
{
    /// <summary>
    /// Byte 1 is the version; only 0 and 1 pass.
    /// </summary>
    internal static bool IsFlat(byte[] d) => d.Length >= 24 && d[0] == 0 && d[1] <= 1 && d[2] == 0 && d[3] == 8;

    private const int Row = 37, StyleRows = 8, KeyboardRows = 4;
    private const int PadRecords = 217, PadRecord = 10;

    internal static bool TryRead(byte[] d, out int version, out int groups, out int tail)
    {
        // The outputs are zeroed first, so a failed read leaves all three at zero.
        version = groups = tail = 0; if (!IsFlat(d)) return false;
        int ver = d[1], g = d[20];
        long end = 8 + BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(4));
        int expected = ver == 1 ? 420 : 380;
        // The file must be exactly end + 8 + 420 bytes for version 1, or 380 otherwise, and the
        // header of group d[20] must fall one byte past end; for version 1 with group 0 that is
        // 517, so end must be 516 and the file 944 bytes long.
        if (end + 8 + expected != d.Length || FlatSettings.GroupHeader(ver, g) != end + 1) return false;
        int at = (int)end;
        // The four bytes before end must be DE AD BE EF, followed by 02 00 version 08, the
        // expected length, and AB CD EF 02.
        if (!d.AsSpan(at - 4, 4).SequenceEqual(new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }) ||
            !d.AsSpan(at, 4).SequenceEqual(new byte[] { 2, 0, (byte)ver, 8 }) ||
            BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at + 4)) != expected ||
            !d.AsSpan(at + 8, 4).SequenceEqual(new byte[] { 0xAB, 0xCD, 0xEF, 2 })) return false;
        version = ver; groups = g; tail = at; return true;
    }
    /// <summary>
    /// Version 1, group 0 gives 221 + 8 × 37 = 517, and each further group adds 209 + 4 × 37 = 357,
    /// so group 1 is at 874; the other version starts at 421 and steps by 261.
    /// </summary>
    private static int GroupHeader(int version, int group) => (version == 1 ? 221 : 125) + StyleRows * Row + group * ((version == 1 ? 209 : 113) + KeyboardRows * Row);
    // The four pad records of a version-1 file.
    internal static IEnumerable<(int Index, int Type, byte[] Body)> Pads(byte[] d)
    {
        if (!TryRead(d, out int ver, out _, out int tail) || ver != 1) yield break;
        for (int i = 0; i < 4; i++)
        {
            // Record i starts at tail + 217 + 10i; its third byte is the type, and the array range
            // copies the ten bytes into a new array.
            int o = tail + PadRecords + i * PadRecord;
            yield return (i, d[o + 2], d[o..(o + PadRecord)]);
        }
    }
    internal static bool IsPadLink(int type, byte[] record) => type == 2 && record[0] == 0xFF && record[1] == 0xFF && record[7] == 9;
    internal static string? Name(byte[] d)
    {
        if (!TryRead(d, out int ver, out _, out int tail)) return null;
        // The name starts at tail + 218, plus 40 for version 1, and ends at its first zero byte;
        // with no zero in the 41 bytes, all 41 are taken.
        int at = tail + 218 + Shift(ver), end = Array.IndexOf(d, (byte)0, at, 41);
        return Encoding.Latin1.GetString(d, at, (end < 0 ? at + 41 : end) - at);
    }
    internal static (int SlidersMode, int?[] Functions, int? Ensemble)? Controls(byte[] d, int group)
    {
        if (!TryRead(d, out int ver, out int groups, out int tail) || group < 0 || group >= groups) return null;
        int functions = tail + 272 + Shift(ver), ensemble = d[GroupHeader(ver, group)];
        int slidersMode = group != 0 ? 0 : d[tail + 263 + Shift(ver)];
        // In groups above 0 every function is 0; in group 0 each ten-byte record gives its second
        // byte when its first byte is 0, and null otherwise.
        int?[] gated = Enumerable.Range(0, 4).Select(i => group > 0 ? 0 : d[functions + PadRecord * i] == 0 ? (int?)d[functions + PadRecord * i + 1] : (int?)null).ToArray();
        // The ensemble byte is kept only when it is 0 or 1, and the sliders mode is read only for
        // group 0.
        return (slidersMode, gated, ensemble is <= 1 ? (int?)ensemble : null);
    }
    private static int Shift(int version) => version == 1 ? 40 : 0;
}
