using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Style
{
    /// <summary>
    /// Settings carried by a Pa700 native style element.
    /// </summary>
    /// <param name="Tempo">Style tempo in beats per minute when carried.</param>
    /// <param name="UseSavedSounds">Saved tone setting when carried.</param>
    /// <param name="Ntt">Eight native tone references when all bytes are in the defined 0..16 range.</param>
    /// <param name="Tracks">Explicit track mix rows when settings contain them.</param>
    public sealed record NativeStyleSettings(int? Tempo, bool? UseSavedSounds, byte[]? Ntt, IReadOnlyList<Pa700StyleTrackMix> Tracks)
    {
        /// <summary>Returns the first direct child with the exact type, if complete.</summary>
        internal static ReadOnlySpan<byte> Child(ReadOnlySpan<byte> data, uint type)
        {
            // Walks sibling chunks, each a 4-byte big-endian type, a 4-byte big-endian length and
            // its body; an empty span means not found or a bad length.
            while (data.Length >= 8)
            {
                uint t = BinaryPrimitives.ReadUInt32BigEndian(data);
                int n = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                // Comparing with Length - 8 instead of adding 8 to n keeps a huge length from
                // overflowing; a bad length ends the walk.
                if (n < 0 || n > data.Length - 8)
                    break;
                if (t == type)
                    return data.Slice(8, n);
                data = data[(8 + n)..];
            }
            return default;
        }

        /// <summary>Returns the main section inside a native file.</summary>
        internal static ReadOnlySpan<byte> Main(ReadOnlySpan<byte> data)
            => Child(Child(data, 0), 0x01000000);

        private static ReadOnlySpan<byte> Header(uint generation, ReadOnlySpan<byte> data, out int nttOffset)
        {
            nttOffset = 10;
            if (generation is 0x00090002 or 0x00090003)
            {
                nttOffset = 7;
                // These generations use a flat file whose fourth byte is 8, with the settings row
                // at byte 24.
                return data.Length >= 26 && data[3] == 8 ? data[24..] : default;
            }

            var m = Main(data);
            if (generation == 0x00090100)
            {
                var section = Child(m, 0x04000108);
                return section.Length >= 8 ? section[6..] : default;
            }

            if (generation is not 0x00090200 and not 0x00090201)
                return default;

            var s = Child(m, 0x04020200);
            if (!s.IsEmpty)
            {
                var direct = Child(s, 0x27000008);
                // Seven bytes leave at least the saved-sounds and tempo bytes after the 5-byte
                // prefix.
                return direct.Length >= 7 ? direct[5..] : default;
            }

            var key = Child(m, 0x04020008);
            if (key.Length < 8)
                return default;
            // After 8 bytes come two NUL-terminated strings, then a 4-byte length and a block of
            // that size to skip.
            var n = key[8..];
            for (int i = 0; i < 2; i++)
            {
                int end = n.IndexOf((byte)0);
                if (end < 0)
                    return default;
                n = n[(end + 1)..];
            }
            if (n.Length < 4)
                return default;
            int length = BinaryPrimitives.ReadInt32BigEndian(n);
            // Keeping two bytes beyond the block guarantees the row holds saved-sounds and tempo.
            if (length < 0 || length > n.Length - 6)
                return default;
            nttOffset = 11;
            return n[(4 + length)..];
        }

        /// <summary>Builds tempo, saved-sounds, and the Ntt body for a version.</summary>
        internal static (int? Tempo, bool? UseSavedSounds, byte[]? Ntt) Musical(uint type, ReadOnlySpan<byte> data)
        {
            var row = Header(type >> 8, data, out int at);
            // Byte 1 is tempo; outside 30..250 the row is treated as not a settings row and
            // nothing is reported.
            if (row.Length < 2 || row[1] is < 30 or > 250)
                return default;
            // Tone references are kept only when all eight bytes exist and each is 0..16.
            byte[]? ntt = row.Length < at + 8 ? null : row.Slice(at, 8).ToArray();
            return ((int?)row[1],
                row[0] switch { 0 => false, 1 => true, _ => null },
                ntt is not null && ntt.All(v => v <= 16) ? ntt : null);
        }

        /// <summary>The serialized settings preceding a style element's tracks.</summary>
        internal static byte[]? TrackControlHeader(uint type, ReadOnlySpan<byte> data)
        {
            uint generation = type >> 8;
            // Generation 0x00090200 is read with the 0x00090201 layout.
            if (generation == 0x00090200)
                generation = 0x00090201;
            if (generation is not 0x00090100 and not 0x00090201)
                return null;
            var row = Header(generation, data, out _);
            return row.IsEmpty ? null : row.ToArray();
        }

        /// <summary>Reads the Saved Sounds setting stored in the enclosing style.</summary>
        internal static int? SavedSoundsFlag(uint type, ReadOnlySpan<byte> data)
        {
            uint generation = type >> 8;
            if (generation == 0x00090200)
                generation = 0x00090201;
            if (generation == 0x00090201)
            {
                // Byte 4 of the direct mix chunk wins; the first header byte is the fallback.
                var mix = Child(Child(Main(data), 0x04020200), 0x27000008);
                if (mix.Length >= 5)
                    return mix[4];
            }
            var row = Header(generation, data, out _);
            return row.IsEmpty ? null : row[0];
        }

        /// <summary>Returns the settings wholly contained in a flat style file.</summary>
        public static byte[]? FlatHeader(uint type, ReadOnlySpan<byte> data)
        {
            if (type >> 8 != 0x00090003)
                return null;
            var row = Header(0x00090003, data, out _);
            return row.IsEmpty ? null : row.ToArray();
        }

        /// <summary>The native start-element value at the classic setting offset.</summary>
        internal static int? StartElement(uint type, ReadOnlySpan<byte> data)
        {
            var row = Header(type >> 8, data, out _);
            return row.Length < 4 || row[1] is not (>= 30 and <= 250) ? null : row[3];
        }

        /// <summary>Reads the visible performance settings carried by this style type.</summary>
        public static NativeStyleSettings Read(uint type, ReadOnlySpan<byte> data)
        {
            var (Tempo, UseSavedSounds, Ntt) = Musical(type, data);
            return new NativeStyleSettings(Tempo, UseSavedSounds, Ntt, Pa700StyleTrackMix.Read(data));
        }
    }
}
