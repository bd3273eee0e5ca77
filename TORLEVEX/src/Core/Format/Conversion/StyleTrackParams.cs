using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Conversion;

public static partial class StyleTrackParams
{
    /// <summary>
    /// Each layout holds 8 wrap bytes from this offset and 8 key-range flag bytes right after them.
    /// In the musical layout wraps are bytes 10-17 and flags 18-25; in the flat layout they are
    /// 7-14 and 15-22.
    /// </summary>
    private const int MusicalWrap = 10;
    private const int FlatWrap = 7;

    /// <summary>
    /// Slot i names the chord table byte i. A 24-byte table fills every slot, while the older
    /// 22-byte table leaves Majb5 and Dim7 at 1.
    /// </summary>
    internal static readonly string[] ChordNames =
    [
        "Maj", "Maj6", "Maj7", "Maj7b5", "Sus4", "Sus2", "Maj7sus4", "Min", "Min6", "Min7", "Min7b5", "Minmaj7",
        "Dom7", "Dom7b5", "Dom7sus4", "Dim", "Dimmaj7", "Aug", "Aug7", "Augmaj7", "MajNo3", "MajNo3No5", "Majb5", "Dim7"
    ];

    /// <summary>
    /// Index i pairs with the octave tuning byte at 31 + i.
    /// </summary>
    private static readonly string[] NoteNames = ["C", "Cs", "D", "Eb", "E", "F", "Fs", "G", "Ab", "A", "Bb", "B"];

    // the chord table as <CHORD_TABLE>: one element per chord name holding the table byte + 1 (1 for the
    // slots past the table's end); empty when the element header holds no recognisable table
    public static string ChordTableXml(byte[] elementHeader)
    {
        var table = ChordTable(elementHeader);
        if (table.IsEmpty) return "";
        var markup = new System.Text.StringBuilder("<CHORD_TABLE>");
        for (var slot = 0; slot < ChordNames.Length; ++slot)
            markup.Append(
                $"""<{ChordNames[slot]} cv="{(slot < table.Length ? table[slot] + 1 : 1)}"/>""");
        return markup.Append("</CHORD_TABLE>").ToString();
    }

    private static ReadOnlySpan<byte> ChordTable(byte[] h)
    {
        // In the newer layout, byte 2 holds the length 24 and the table is bytes 3-26. It is
        // tested first, so a header that also fits the older layout takes the 24-byte table.
        if (h.Length >= 27 && h[2] == 24) return h.AsSpan(3, 24);
        return IsOlderHeader(h) ? h.AsSpan(4, 22) : ReadOnlySpan<byte>.Empty;
    }

    // the older header layout: a 22-byte chord table from byte 4
    private static bool IsOlderHeader(byte[] h) => h.Length >= 26 && h[3] == 22;

    // the per-track records: walk the chunks of the element's plaintext from offset 8 and, for every chunk
    // of type 50331648 (0x3000000), keep the data of its second inner chunk
    public static List<byte[]> ElementRecords(byte[] plain)
    {
        var records = new List<byte[]>();
        foreach (var (type, data) in Chunks(plain, 8))
        {
            if (type != 50331648) continue;
            // Take(2) stops reading after the second inner chunk, and a record with fewer than two
            // is dropped.
            var formatChunks = Chunks(data, 0).Take(2).ToList();
            if (formatChunks.Count == 2) records.Add(formatChunks[1].Data);
        }
        return records;
    }

    private static IEnumerable<(uint Type, byte[] Data)> Chunks(byte[] b, int off)
    {
        // Each chunk has a 4-byte big-endian type, a 4-byte big-endian signed size, then data.
        // Fewer than 8 trailing bytes are ignored.
        while (off + 8 <= b.Length)
        {
            var type = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(off));
            var size = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(off + 4));
            // A negative or overrunning size ends the walk, so that chunk and all after it are
            // lost. Subtracting from the length avoids int overflow in off + 8 + size.
            if (size < 0 || size > b.Length - off - 8) yield break;
            yield return (type, b[(off + 8)..(off + 8 + size)]);
            // Example: a chunk at 8 with size 16 puts the next one at 32.
            off += 8 + size;
        }
    }

    // a track's key range (records: byte 4 lo, byte 5 hi); null when the record is missing/short
    public static (int Lo, int Hi)? KeyRange(byte[]? records, int track) =>
        records is not null && 6 * track + 5 < records.Length
            ? (records[6 * track + 4], records[6 * track + 5])
            : null;

    // a track's NTT/NTR: with 80 or more record bytes, the byte at 72+track — 0-3 is NTT with NTR 0, 32 is
    // NTT 0 with NTR 1, any other value is left out with a warning. Otherwise the older header's byte 1
    // (0-3) is the NTT, without an NTR
    public static (int Ntt, int? Ntr)? NttNtr(byte[]? records, byte[] elementHeader, int track, List<string>? warnings)
    {
        if (records is not null && records.Length >= 80)
        {
            var at = 72 + track;
            // With 80 bytes, tracks 0-7 reach at most byte 79, so this only trips for higher
            // tracks.
            if (at >= records.Length) return null;
            var b = records[at];
            if (b is >= 0 and <= 3) return (b, 0);
            if (b == 32) return (0, 1);
            warnings?.Add($"NTT/NTR byte {b} of track {track} is not a value Korg's output shows (0-3, 32): NTT and NTR left out");
            return null;
        }
        // An older-header byte 1 above 3 gives null with no warning.
        return IsOlderHeader(elementHeader) && elementHeader[1] <= 3 ? (elementHeader[1], null) : null;
    }

    // a track's wrap degree and custom key-range flag (the flag only when its byte is 0 or 1)
    public static (int? Wrap, bool? KeyRange) WrapAndKeyRange(byte[]? musicalHeader, int track, byte[]? flatHeader = null)
    {
        var h = musicalHeader ?? flatHeader;
        var off = musicalHeader is not null ? MusicalWrap : FlatWrap;
        // The flag byte is the later one, so checking it also covers the wrap byte. For example,
        // musical track 3 reads bytes 13 and 21 and needs 22 bytes.
        if (h is null || off + 8 + track >= h.Length) return (null, null);
        var key = h[off + 8 + track];
        // A flag byte above 1 gives a null flag but still returns the wrap.
        return ((int?)h[off + track], key is <= 1 ? key == 1 : null);
    }

    // a warning when the flat layout's wrap bytes (8 from plaintext 7) aren't all 8 or its key-range bytes
    // (the 8 after them) aren't all 1; null without a flat header or when it is too short
    public static string? FlatHeaderWarning(byte[]? flatHeader) =>
        flatHeader is null || flatHeader.Length < FlatWrap + 16 ||
        (!flatHeader.AsSpan(FlatWrap, 8).ContainsAnyExcept<byte>(8) &&
         !flatHeader.AsSpan(FlatWrap + 8, 8).ContainsAnyExcept<byte>(1))
            ? null
            : $"flat settings layout: WrapAroundDegree / KeyRange are written from header bytes {FlatWrap}.. ({Convert.ToHexString(flatHeader, FlatWrap, 16)}); unproven for these values (the 3 such styles in Korg's converter output all hold wrap 8 and key range 1)";

    // <LimitKeyRange> with every track whose flag byte is 1; all tracks when there is no header
    public static string LimitKeyRangeXml(byte[]? musicalHeader, byte[]? flatHeader = null)
    {
        (string Name, int Index)[] slots =
            [("bass", 2), ("drum", 0), ("perc", 1), ("acc1", 3), ("acc2", 4), ("acc3", 5), ("acc4", 6), ("acc5", 7)];
        // the flags start 8 bytes after the wrap offset of the layout in use
        var h = musicalHeader ?? flatHeader;
        // With no header every track is listed. && binds tighter than ||, so otherwise a track
        // needs its byte in range and equal to 1.
        var flagsStart = (musicalHeader is not null ? MusicalWrap : FlatWrap) + 8;
        var lit = from o in slots where h is null || flagsStart + o.Index < h.Length && h[flagsStart + o.Index] == 1 select o;
        return "<LimitKeyRange" + string.Concat(lit.Select(o => " " + o.Name + "=\"1\"")) + "/>";
    }

    // <FillMode> with each non-zero fill/break byte from plaintext 5 on (5 of them in the musical layout,
    // 2 in the flat one); empty when none is set or the header is missing/short
    public static string FillModeXml(byte[]? musicalHeader, byte[]? flatHeader = null)
    {
        string[] names = ["fill1", "fill2", "fill3", "fill4", "break"];
        var h = musicalHeader ?? flatHeader;
        var count = musicalHeader is not null ? 5 : 2;
        // Musical bytes 5-9 need 10 bytes, and flat bytes 5-6 need 7. Set values are written as
        // their raw byte.
        if (h is null || h.Length < 5 + count) return "";
        var modes = string.Concat(Enumerable.Range(0, count)
            .Where(i => h[5 + i] != 0)
            .Select(i => $" {names[i]}=\"{h[5 + i]}\""));
        return modes.Length != 0 ? "<FillMode" + modes + "/>" : "";
    }

    // <OctaveTuning>: the 12 signed per-note offsets at header bytes 31-42 and the tracks byte 28; a bare
    // tracks="0" element for headers of 26-43 bytes, nothing for shorter ones
    public static string SceneOctaveTuningXml(byte[] h)
    {
        // Bytes 28 and 31-42 lie within 44 bytes.
        if (h.Length < 44) return h.Length < 26 ? "" : "<OctaveTuning tracks=\"0\"/>";
        // The sbyte cast makes 0xFF read as -1 and 0x80 as -128.
        var offsets = NoteNames.Select((n, i) => (Name: n, Value: (int)(sbyte)h[31 + i])).ToArray();
        if (offsets.All(o => o.Value == 0)) return $"<OctaveTuning tracks=\"{h[28]}\"/>";
        return $"<OctaveTuning root=\"0\" {string.Join(" ", offsets.Select(o => $"{o.Name}=\"{o.Value}\""))} keys=\"4095\" tracks=\"{h[28]}\"/>";
    }

    // track mutes: bit 2 of the byte 2 before each style track's row in the Set element
    public static bool[] StageTrackMutes(uint setBlockType, byte[]? setPlain) =>
        StyleRowBytes(setBlockType, setPlain, 2).Select(b => b is { } v && (v & 4) != 0).ToArray();

    // routing per style track, from the byte 3 before each row: bits 0-1 are the route (1 and 3 kept,
    // other values null); tracks without a row get 3
    public static int?[] StyleTrackRoutes(uint setBlockType, byte[]? setPlain) =>
        StyleRowBytes(setBlockType, setPlain, 3).Select(b => TrackRoute((b ?? -1) & 3)).ToArray();

    // the trackroute attribute, empty without a route
    internal static string TrackRouteAttribute(int? route) => route is { } r ? $" trackroute=\"{r}\"" : "";

    // route bits 1 and 3 stand as they are, -1 (no row) is 3, anything else has no route
    public static int? TrackRoute(int routeBits) => routeBits is 1 or 3 ? routeBits : routeBits == -1 ? 3 : null;

    private static int?[] StyleRowBytes(uint setBlockType, byte[]? setPlain, int back)
    {
        var bytes = new int?[8];
        // Rows.Min throws on an empty list, hence the Count check first. Unreadable input leaves
        // all 8 entries null.
        if (setPlain is null || !Format.Style.SettingsSoundRows.TryRead(setBlockType, setPlain, out var rows) || rows.Count == 0) return bytes;

        // track rows: the lowest group's rows in index order, mapped onto the 8 style tracks
        var first = rows.Min(r => r.Group);
        var tracks = rows.Where(r => r.Group == first).OrderBy(r => r.Index).ToList();
        // Style track 0 reads row 2, track 1 row 0, track 2 row 1, and tracks 3-7 their own index.
        int[] stageTracks = [2, 0, 1, 3, 4, 5, 6, 7];
        for (var track = 0; track < 8; track++)
            if (stageTracks[track] < tracks.Count && tracks[stageTracks[track]].RowOffset >= back)
                bytes[track] = setPlain[tracks[stageTracks[track]].RowOffset - back];
        return bytes;
    }
}
