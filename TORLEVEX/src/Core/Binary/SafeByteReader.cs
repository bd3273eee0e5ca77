namespace TORLEVEX.Core.Binary;

/// <summary>
/// Invariant-culture big/little-endian reading with bounds checking — safe analog of the Perl script's
/// <c>unpack</c>. For out-of-range offsets it returns a sentinel (<c>-1</c>) or an empty string, consistent
/// with the philosophy that arbitrary bytes decoded from backups must not crash the application.
/// </summary>
public sealed class SafeByteReader
{
    private readonly byte[] _buffer;

    /// <param name="buffer">Source data (not copied; must not be modified).</param>
    public SafeByteReader(byte[] buffer) => _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));

    /// <summary>File length in bytes.</summary>
    public long Length => _buffer.Length;

    /// <summary>Read-only view over the whole buffer (for scanning strings irrespective of decoding).</summary>
    public ReadOnlySpan<byte> Span => _buffer;

    /// <summary>Returns <b>true</b> if the range <c>pos..pos+length</c> lies within bounds.</summary>
    public bool InRange(long pos, long length) => pos >= 0 && length >= 0 && pos + length <= _buffer.Length;

    /// <summary>Byte at <paramref name="pos"/>; outside bounds is a handled exception (not a natural sentinel).</summary>
    public byte GetByte(long pos)
    {
        if (pos < 0 || pos >= _buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(pos), $"Offset {pos} is out of bounds (0..{_buffer.Length - 1}).");
        }
        return _buffer[pos];
    }

    /// <summary>Reads a big-endian 4-byte unsigned number at offset <paramref name="pos"/>, or <c>-1</c> if out of range.</summary>
    public long ReadUInt32BE(long pos)
    {
        if (!InRange(pos, 4))
        {
            return -1;
        }
        // The cast cannot truncate because InRange already bounded pos by the array length.
        int p = (int)pos;
        // Long result holds the full unsigned range and keeps -1 distinct; bytes 00 00 01 02 give
        // 258.
        return ((long)_buffer[p] << 24) | ((long)_buffer[p + 1] << 16) | ((long)_buffer[p + 2] << 8) | _buffer[p + 3];
    }

    /// <summary>Reads a little-endian 4-byte unsigned number at offset <paramref name="pos"/>, or <c>-1</c> if out of range.</summary>
    public long ReadUInt32LE(long pos)
    {
        if (!InRange(pos, 4))
        {
            return -1;
        }
        int p = (int)pos;
        // Bytes 02 01 00 00 give 258.
        return _buffer[p] | ((long)_buffer[p + 1] << 8) | ((long)_buffer[p + 2] << 16) | ((long)_buffer[p + 3] << 24);
    }

    /// <summary>4 bytes at offset formatted as hex (<c>"XX XX XX XX"</c>), <c>"(out of range)"</c> otherwise.</summary>
    public string FormatHex4(long pos)
    {
        if (!InRange(pos, 4))
        {
            return "(out of range)";
        }
        int p = (int)pos;
        return $"{_buffer[p]:X2} {_buffer[p + 1]:X2} {_buffer[p + 2]:X2} {_buffer[p + 3]:X2}";
    }

    /// <summary>Checks whether the 4 bytes at offset equal the 4-character ASCII string (e.g. <c>"STIL"</c>, <c>"rFSS"</c>).</summary>
    public bool IsAscii4(long pos, string ascii4)
    {
        // A bad pattern throws even when pos is out of range.
        if (ascii4 is not {Length: 4})
        {
            throw new ArgumentException("String must have length 4", nameof(ascii4));
        }
        if (!InRange(pos, 4))
        {
            return false;
        }
        int p = (int)pos;
        for (int i = 0; i < 4; i++)
        {
            // Each char is cast to byte, so only its low byte is compared.
            if (_buffer[p + i] != (byte)ascii4[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Counts overlapping occurrences of the 4-character ASCII string.</summary>
    public long CountAscii4(string ascii4)
    {
        if (ascii4 is not {Length: 4})
        {
            throw new ArgumentException("String must have length 4", nameof(ascii4));
        }
        if (_buffer.Length < 4)
        {
            return 0;
        }
        // The cheap first-byte test skips the IsAscii4 call at most positions.
        byte head = (byte)ascii4[0];
        long count = 0;
        // Stopping at Length - 4 gives every candidate four bytes; "AAAAA" contains "AAAA" twice.
        for (int pos = 0, last = _buffer.Length - 4; pos <= last; pos++)
        {
            if (_buffer[pos] == head && IsAscii4(pos, ascii4))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Sub-step marker at step position <paramref name="stepPos"/>: the "OC3x" string at
    /// <c>stepPos+8</c> if the step has any data (the value at <c>stepPos+4</c> is at least 4), otherwise "-".
    /// Matches the Perl script's <c>sub_step_marker</c>.
    /// </summary>
    public string MarkerAt(long stepPos)
    {
        // A marker position out of range, or a length at stepPos+4 that reads as -1, both give
        // "-".
        long markerPos = stepPos + 8;
        if (!InRange(markerPos, 4))
        {
            return "-";
        }
        long bodyLength = ReadUInt32BE(stepPos + 4);
        if (bodyLength < 4)
        {
            return "-";
        }
        int m = (int)markerPos;
        return _buffer[m] == (byte)'O' && _buffer[m + 1] == (byte)'C' && _buffer[m + 2] == (byte)'3'
            ? _buffer[m + 3] switch
            {
                (byte)'1' => "OC31",
                (byte)'2' => "OC32",
                var digit => "OC3" + (char)digit,
            }
            : "-";
    }
}
