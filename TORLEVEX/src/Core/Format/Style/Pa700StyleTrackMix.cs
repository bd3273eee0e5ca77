using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Style
{
    /// <summary>
    /// One Pa700 style element's bank, program and mixer voice settings.
    /// </summary>
    /// <param name="Track">0-based track slot 0-7 in the parsed list.</param>
    /// <param name="Pan">Pan control value 0-127.</param>
    /// <param name="MasterFx1Send">FX1 send value 0-127.</param>
    /// <param name="MasterFx2Send">FX2 send value 0-127.</param>
    /// <param name="LowGainDb">Low equalizer contribution in dB.</param>
    /// <param name="MidGainDb">Mid equalizer contribution in dB.</param>
    /// <param name="HighGainDb">High equalizer contribution in dB.</param>
    public sealed record Pa700StyleTrackMix(int Track, int Pan, int MasterFx1Send, int MasterFx2Send,
        double LowGainDb, double MidGainDb, double HighGainDb)
    {
        /// <summary>Eight explicit track mix rows, when present.</summary>
        public static IReadOnlyList<Pa700StyleTrackMix> Read(ReadOnlySpan<byte> settings, bool rows09010008 = false)
        {
            var mixes = NativeStyleSettings.Child(NativeStyleSettings.Main(settings), 0x02000000);
            var rows = NativeStyleSettings.Child(mixes, 0x05010000);
            if (rows.IsEmpty)
                rows = NativeStyleSettings.Child(mixes, 0x05000000);
            var tracks = new List<Pa700StyleTrackMix>(8);
            while (rows.Length >= 8)
            {
                uint type = BinaryPrimitives.ReadUInt32BigEndian(rows);
                int length = BinaryPrimitives.ReadInt32BigEndian(rows[4..]);
                // One malformed chunk discards every row rather than returning a partial list.
                if (length < 0 || length > rows.Length - 8)
                    return [];
                var row = rows.Slice(8, length);
                rows = rows[(8 + length)..];
                if (type is 0x09000008 or 0x09010108 || rows09010008 && type == 0x09010008)
                {
                    // AddRow reads up to byte 36 after a 9-byte skip, hence 46 bytes; each row
                    // must start with its own index, so rows arrive as 0, 1, 2 and so on. Overlaps
                    // yields the row's position in settings for the volume offset.
                    if (row.Length < 46 || BinaryPrimitives.ReadInt32BigEndian(row) != tracks.Count
                        || !settings.Overlaps(row, out int start) || !AddRow(tracks, row[9..], true, start + 9))
                        return [];
                }
            }
            // Fewer than eight explicit rows falls back to the flat layout; partial rows are
            // cleared first.
            if (tracks.Count == 8)
                return tracks;

            if (settings.Length < 4 || settings[3] != 8 || settings[0] != 0 || settings[1] > 1)
                return [];
            // Flat rows are 24 bytes at a 37-byte stride, e.g. track 2 starts at 125 + 2 * 37 =
            // 199, or 295 when byte 1 is 1.
            int first = settings[1] == 1 ? 221 : 125;
            tracks.Clear();
            for (int i = 0; i < 8; i++)
            {
                int at = first + i * 37;
                // Each flat row follows a 0 byte and starts with 127; flat rows have no equalizer,
                // so 24 bytes suffice.
                if (at + 24 > settings.Length || settings[at - 1] != 0 || settings[at] != 127 || !AddRow(tracks, settings.Slice(at, 24), false, at))
                    return [];
            }
            return tracks;
        }

        private static bool AddRow(List<Pa700StyleTrackMix> rows, ReadOnlySpan<byte> row, bool eq, int at)
        {
            var sound = new StyleTrackSound(row[7], row[3], row[4], row[6]);
            // Every control must be a 7-bit value 0..127, otherwise the row is rejected.
            if (sound.Msb > 127 || sound.Lsb > 127 || sound.Volume > 127 || sound.Program > 127 || row[8] > 127 || row[22] > 127 || row[23] > 127)
                return false;
            // Equalizer bytes are signed half-dB steps: 0xFA is -6, giving -3 dB; only ±18 dB (raw
            // ±36) is accepted.
            double low = eq ? unchecked((sbyte)row[34]) * 0.5 : 0;
            double mid = eq ? unchecked((sbyte)row[35]) * 0.5 : 0;
            double high = eq ? unchecked((sbyte)row[36]) * 0.5 : 0;
            if (Math.Abs(low) > 18 || Math.Abs(mid) > 18 || Math.Abs(high) > 18)
                return false;
            // Sound is null when byte 5 is non-zero; VolumeOffset is absolute in settings so the
            // volume byte can be edited in place.
            rows.Add(new Pa700StyleTrackMix(rows.Count, row[8], row[22], row[23], low, mid, high)
            {
                Sound = row[5] == 0 ? sound : null,
                HasEq = eq, Volume = sound.Volume, VolumeOffset = at + 7
            });
            return true;
        }

        /// <summary>The generation's sound record, or none for a muted track.</summary>
        public StyleTrackSound? Sound { get; init; }
        /// <summary>The generation's track volume control value.</summary>
        public int Volume { get; init; }
        /// <summary>Whether the Pan and Send controls were read from an explicit mix.</summary>
        public bool HasEq { get; init; } = true;
        /// <summary>Absolute settings offset of the editable volume byte, or -1.</summary>
        public int VolumeOffset { get; init; } = -1;
    }
}
