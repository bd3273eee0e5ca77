/*
 * Unpacks one OC3x chunk into a new array of the size its header declares, and reports the outcome
 * as an Oc31Result status rather than throwing on bad data. The header is checked first. A loop
 * then reads opcodes through the local Next helper, which advances ip and raises FormatException
 * when input runs out. A state value records what kind of record came last, which limits the
 * literal-run opcodes allowed next. After the empty literal run ends the loop, the produced
 * length, the one remaining byte and the XOR checksum decide between SizeMismatch,
 * ChecksumMismatch and Ok.
 */
using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Codec;

/// <summary>Header-framed, checksummed LZ codec. 8-byte frame: <c>OC30</c> / <c>OC31</c> /
/// <c>OC32</c> marker and little-endian uncompressed size; the body is a compact LZ77 stream
/// closed by an empty literal run; one extra trailing byte is the XOR of the decoded bytes.</summary>
public static class Oc31Decoder
{
    public static Oc31Result Decode(byte[] buffer)
        => Decode(buffer, 0, buffer?.Length ?? 0);

    /// <summary>
    /// A null buffer throws ArgumentNullException, while a bad range or malformed data returns a
    /// status instead of throwing.
    /// </summary>
    public static Oc31Result Decode(byte[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset + count > buffer.Length)
        {
            return new Oc31Result(Oc31Status.Malformed, "", 0, 0, null, "offset/count out of range");
        }

        // Twelve bytes is the smallest possible chunk: an 8-byte header, the 3-byte end-of-stream
        // run and the checksum byte. Only three marker bytes are checked, so any fourth byte is
        // accepted and echoed in the marker.
        if (count < 12 || buffer[offset] != 'O' || buffer[offset + 1] != 'C' || buffer[offset + 2] != '3')
        {
            return new Oc31Result(Oc31Status.NotOc3x, "", 0, 0, null, "no OC3x marker");
        }

        string marker = "OC3" + (char)buffer[offset + 3];
        uint declared = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset + 4));
        // The 64 MiB cap bounds the output allocation before any data is decoded.
        if (declared > 64 * 1024 * 1024)
        {
            return new Oc31Result(Oc31Status.Malformed, marker, 0, 0, null, $"declared size {declared} is implausible");
        }

        int size = (int)declared;
        int end = offset + count;
        int ip = offset + 8;

        int Next()
        {
            if (ip >= end)
            {
                throw new FormatException("unexpected end of stream");
            }

            return buffer[ip++];
        }

        byte[] output = new byte[size];
        int op = 0;
        // State 0 means the start or a match with no trailing literals, 1 means a literal run, and
        // 2 means a match with trailing literals.
        int state = 0;
        try
        {
            while (true)
            {
                int at = ip - offset;
                int opcode = Next();
                int runLength, distance, literals = 0;

                if (opcode >= 0x40) // plain match
                {
                    int p2 = Next();
                    // Opcodes 0x40 to 0xFF give runs of 3 to 8 and an 11-bit distance from 1 to
                    // 2048. For example, 0x45 followed by 0x84 gives run 3, distance (5<<6 | 33) +
                    // 1 = 354 and no literals.
                    runLength = (opcode >> 5) + 1;
                    distance = (((opcode & 0x1F) << 6) | (p2 >> 2)) + 1;
                    literals = p2 & 3;
                }
                else if (opcode >= 0x10) // extended match
                {
                    int maxRun, distHi, distBase;
                    if (opcode >= 0x20)
                    {
                        maxRun = opcode & 0x1F;
                        distHi = 1;
                        distBase = 0x22;
                    }
                    else
                    {
                        maxRun = opcode & 7;
                        // Bit 3 of a 0x10 to 0x1F opcode adds 0x4000, so the distance base is
                        // either 0x4001 or 0x8001.
                        distHi = 0x4001 + ((opcode & 8) << 11);
                        distBase = 0x0A;
                    }

                    // A zero length field adds the next byte to the base (34 or 10), a field of 1
                    // reads a big-endian 16-bit length, and other values mean field + 2.
                    if (maxRun == 0)
                    {
                        runLength = distBase + Next();
                    }
                    else if (maxRun == 1)
                    {
                        runLength = (Next() << 8) | Next();
                    }
                    else
                    {
                        runLength = maxRun + 2;
                    }

                    int p2 = Next();
                    int p3 = Next();
                    distance = distHi + ((p2 << 6) | (p3 >> 2));
                    literals = p3 & 3;
                }
                else if (state == 0 || (state == 1 && opcode == 1))
                {
                    // literal run (after a literal run only the 2-byte count form is allowed)
                    int run;
                    if (opcode == 0)
                    {
                        // Opcode 0 covers runs of 18 to 273 bytes, and opcodes 2 to 15 cover runs
                        // of 4 to 17 bytes.
                        run = 18 + Next();
                    }
                    else if (opcode == 1)
                    {
                        run = (Next() << 8) | Next();
                        if (run == 0)
                        {
                            break; // end of stream
                        }
                    }
                    else
                    {
                        run = opcode + 2;
                    }

                    if (op + run > size)
                    {
                        throw new FormatException($"literal run overflows declared size at +0x{at:X}");
                    }

                    if (ip + run > end)
                    {
                        throw new FormatException($"literal run beyond end at +0x{at:X}");
                    }

                    Buffer.BlockCopy(buffer, ip, output, op, run);
                    ip += run;
                    op += run;
                    state = 1;
                    continue;
                }
                else
                {
                    // In state 2, any opcode below 0x10 lands here, as does any opcode other than
                    // 1 in state 1.
                    throw new FormatException($"opcode 0x{opcode:X2} not allowed in state {state} at +0x{at:X}");
                }

                int source = op - distance;
                if (source < 0)
                {
                    throw new FormatException($"copy distance {distance} before start at +0x{at:X}");
                }

                // The trailing literals are counted here as well, so the check also covers the
                // literal copy further down.
                if (op + runLength + literals > size)
                {
                    throw new FormatException($"copy overflows declared size at +0x{at:X}");
                }

                // Structural matches may overlap themselves (run-length), copy byte-wise
                for (int k = 0; k < runLength; k++)
                {
                    // When the distance is smaller than the run, bytes written earlier in this
                    // loop are read again. For example, distance 1 with run 5 repeats the previous
                    // byte five times.
                    output[op++] = output[source + k];
                }

                if (literals > 0)
                {
                    if (ip + literals > end)
                    {
                        throw new FormatException($"trailing literals beyond end at +0x{at:X}");
                    }

                    Buffer.BlockCopy(buffer, ip, output, op, literals);
                    ip += literals;
                    op += literals;
                    state = 2;
                }
                else
                {
                    state = 0;
                }
            }
        }
        catch (FormatException exception)
        {
            // The result reports op, the number of bytes decoded before the failure.
            return new Oc31Result(Oc31Status.Malformed, marker, size, op, null, exception.Message);
        }

        // Once the end marker is read, the output must be full and exactly one input byte, the
        // checksum, must remain.
        if (op != size || ip != end - 1)
        {
            return new Oc31Result(
                Oc31Status.SizeMismatch,
                marker,
                size,
                op,
                null,
                $"produced {op}, declared {size}, bytes left {end - ip}");
        }

        byte xor = 0;
        for (int i = 0; i < op; i++)
        {
            xor ^= output[i];
        }

        // The trailer must equal the XOR of every decoded byte.
        if (xor != buffer[ip])
        {
            return new Oc31Result(
                Oc31Status.ChecksumMismatch,
                marker,
                size,
                op,
                null,
                $"XOR 0x{xor:X2} != trailer 0x{buffer[ip]:X2}");
        }

        return new Oc31Result(Oc31Status.Ok, marker, size, op, output, "");
    }
}
