using System;
using System.Collections.Generic;

namespace TORLEVEX.Core.Format.Style;

/// <summary>
/// Represents a single style element from the styles SAC file
/// </summary>
/// <param name="Index">Original array index</param>
/// <param name="Header">Raw byte header</param>
/// <param name="Sounds">Track sounds</param>
/// <param name="Playlists">Playlist definitions</param>
/// <param name="BitIndex">Index into the style enable bitmask (-1 if not applicable)</param>
/// <param name="IsEnabled">Whether enabled based on bitmask (default true)</param>
public sealed record StyleElement(
    int Index,
    byte[] Header,
    IReadOnlyList<StyleTrackSound> Sounds,
    IReadOnlyList<StylePlaylist> Playlists,
    int BitIndex = -1,
    bool IsEnabled = true)
{
    /// <summary>
    /// Gets the chord variation table if present (header[2] == 24)
    /// </summary>
    public ReadOnlySpan<byte> ChordVariationTable =>
        Header.Length >= 27 && Header[2] == 24 ? Header.AsSpan(3, 24) : ReadOnlySpan<byte>.Empty;

    /// <summary>
    /// Gets the time signature from the header if available.
    /// Beat count and note value are packed in bits 7-3 and 2-0 of the header byte.
    /// </summary>
    public (int BeatCount, int NoteValue)? TimeSignature
    {
        get
        {
            // The marker byte decides where the time signature sits: index 1 when Header[2] is 24,
            // otherwise index 2 when Header[3] is 22. The length checks keep each marker read in
            // bounds.
            int headerByte = Header.Length >= 3 && Header[2] == 24 ? 1
                : Header.Length >= 4 && Header[3] == 22 ? 2
                : -1;

            // A beat count of zero in the top five bits means no time signature, so null is
            // returned. For example, byte 0x22 gives a beat count of 4 and a note value of 2.
            return headerByte >= 0 && Header[headerByte] >> 3 != 0
                ? (Header[headerByte] >> 3, Header[headerByte] & 0b111)
                : null;
        }
    }
}
