using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Codec;

/// <summary>Compresser for the OC3x codec ("OC31" and the accepted "OC30"/"OC32" variants):
/// the framed LZ stream with literal runs (opcode run-2 / 0 + count byte / 1 + 16-bit count)
/// and short (0x40+), medium (0x20/0x21) and long (0x10-0x1F) copies, distances up to 0xC000
/// (49 152). An empty 1 00 00 literal run marks the end of stream.</summary>
public static class Oc31Encoder
{
    /// <summary>Maximum match distance written by the encoder (a window of 0xC000).</summary>
    public const int MaxDistance = 0xC000;

    /// <summary>Encoder distance classes: match length 3 needs the short distance class.</summary>
    private const int ShortMaxDistance = 2048;
    /// <summary>
    /// Farther matches than this use the 0x10-0x1F form with its 0x4001 or 0x8001 base.
    /// </summary>
    private const int MediumMaxDistance = 0x4000;
    /// <summary>
    /// Also the 16-bit count limit shared by copy lengths and literal-run chunks.
    /// </summary>
    private const int MaxMatch = 65535;

    /// <summary>
    /// Must stay 16: Hash keeps the top 16 bits of a 32-bit product, so head needs exactly 1
    /// &lt;&lt; 16 slots.
    /// </summary>
    private const int HashBits = 16;
    /// <summary>
    /// Bounds the work per position; further steps would only reach older candidates.
    /// </summary>
    private const int MaxChain = 128;

    /// <summary>Compresses a buffer to a complete OC3x chunk: the header (4-byte marker, uint32
    /// LE uncompressed size), the LZ stream and the trailing XOR checksum.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> data, string marker = "OC31")
    {
        if (marker.Length != 4 || !marker.StartsWith("OC3", StringComparison.Ordinal))
        {
            throw new ArgumentException("marker must be OC30, OC31 or OC32", nameof(marker));
        }

        Writer w = new(data.Length / 2 + 32);
        foreach (char c in marker)
        {
            w.Add((byte)c);
        }

        // Written without a limit, but Decode rejects declared sizes above 64 MiB.
        w.AddU32LE((uint)data.Length);

        int n = data.Length;
        int[] head = new int[1 << HashBits];
        Array.Fill(head, -1);
        int[] prev = new int[Math.Max(n, 1)];

        void Insert(int i, ReadOnlySpan<byte> d)
        {
            // Hash reads three bytes, so the last two positions are never indexed.
            if (i + 2 >= d.Length)
            {
                return;
            }

            int h = Hash(d, i);
            prev[i] = head[h];
            head[h] = i;
        }

        int pos = 0, anchor = 0, lastCopyIndex = -1;
        while (pos < n)
        {
            int bestLen = 0, bestDist = 0;
            if (pos + 3 <= n) // matches are only sought at length >= 3
            {
                int maxLen = Math.Min(MaxMatch, n - pos);
                int cand = head[Hash(data, pos)];
                int chain = 0;
                // Positions are inserted in increasing order, so each step reaches an older
                // candidate and the first one beyond MaxDistance ends the walk.
                while (cand >= 0 && chain++ < MaxChain)
                {
                    int dist = pos - cand;
                    if (dist > MaxDistance)
                    {
                        break;
                    }

                    // A candidate can only beat bestLen if it also matches at that index, so
                    // others skip the full compare.
                    if (bestLen == 0 || data[cand + bestLen] == data[pos + bestLen])
                    {
                        int len = 0;
                        // cand + len may pass pos; the overlapping match is valid because the
                        // decoder copies byte by byte.
                        while (len < maxLen && data[cand + len] == data[pos + len])
                        {
                            len++;
                        }

                        // Strict comparison keeps the nearer candidate on ties, which can allow a
                        // shorter copy form.
                        if (len > bestLen && Acceptable(len, dist))
                        {
                            bestLen = len;
                            bestDist = dist;
                            if (len == maxLen)
                            {
                                break;
                            }
                        }
                    }

                    cand = prev[cand];
                }
            }

            // The byte stays pending from anchor until the next match or the end.
            if (bestLen == 0)
            {
                Insert(pos, data);
                pos++;
                continue;
            }

            // Flush the pending literals (a <= 3-byte literal run is folded into the previous
            // match record's literal count)
            int litLen = pos - anchor;
            if (litLen > 0)
            {
                // Here the last record written is always the copy at lastCopyIndex, so its final
                // byte can still take the count; the decoder then requires a copy, which follows.
                if (lastCopyIndex >= 0 && litLen <= 3)
                {
                    // EmitCopy leaves the low two bits of that byte zero.
                    w[lastCopyIndex] |= (byte)litLen;
                    w.Add(data.Slice(anchor, litLen));
                }
                else
                {
                    EmitLiteralRun(w, data.Slice(anchor, litLen));
                }
            }

            lastCopyIndex = EmitCopy(w, bestLen, bestDist);

            // Index every position the match covers, then continue after it
            for (int k = 0; k < bestLen; k++)
            {
                // pos is indexed only after its own search, so it never meets itself as a
                // candidate.
                Insert(pos + k, data);
            }

            pos += bestLen;
            anchor = pos;
        }

        if (n - anchor > 0)
        {
            EmitLiteralRun(w, data.Slice(anchor, n - anchor));
        }

        // Mandatory end-of-stream: an empty 1 00 00 literal run
        w.Add(1);
        w.Add(0);
        w.Add(0);

        // The checksum covers the uncompressed bytes; empty input gives 0.
        byte xor = 0;
        foreach (byte b in data)
        {
            xor ^= b;
        }

        w.Add(xor);
        return w.ToArray();
    }

    /// <summary>Encoder's acceptance test: length 3 needs short-class distance (<= 2 KiB),
    /// every match needs a distance within the window.</summary>
    private static bool Acceptable(int len, int dist)
        => dist is >= 1 and <= MaxDistance && (len >= 4 || (len == 3 && dist <= ShortMaxDistance));

    /// <summary>16-bit multiplicative hash of the next three bytes.</summary>
    private static int Hash(ReadOnlySpan<byte> d, int i)
        => unchecked(((d[i] << 16 | d[i + 1] << 8 | d[i + 2]) * (int)0x9E3779B1) >>> 16);

    /// <summary>Literal-run framing: opcode run-2 (len 4..17), 0 + count byte (18..273),
    /// 1 + uint16 count (otherwise).</summary>
    private static void EmitLiteralRun(Writer w, ReadOnlySpan<byte> lits)
    {
        // After a literal run the decoder accepts only opcode 1, so later chunks of a run over
        // 65535 bytes need the 16-bit form; runs of 1..3 need it too.
        bool first = true; // only the first run may use the short forms
        while (lits.Length > 0)
        {
            int run = Math.Min(lits.Length, MaxMatch);
            if (first && run >= 4 && run <= 17)
            {
                w.Add((byte)(run - 2));
            }
            else if (first && run >= 18 && run <= 273)
            {
                w.Add(0);
                w.Add((byte)(run - 18));
            }
            else
            {
                w.Add(1);
                w.Add((byte)(run >> 8));
                w.Add((byte)run);
            }

            w.Add(lits.Slice(0, run));
            lits = lits[run..];
            first = false;
        }
    }

    /// <summary>Copy-frame selection: the short form (len 3..8, dist <= 2 KiB), the 0x20/0x21
    /// medium form (dist <= 16 KiB) and the 0x10-0x1F long form (bit 3 adds 16 KiB to the
    /// distance base). The returned index (the final distance byte) absorbs the <= 3 trailing
    /// literals.</summary>
    private static int EmitCopy(Writer w, int len, int dist)
    {
        // Length 3..8 keeps the opcode at 0x40 or above; Acceptable guarantees len >= 3 here.
        if (dist <= ShortMaxDistance && len <= 8)
        {
            int v = dist - 1;
            w.Add((byte)(((len - 1) << 5) | (v >> 6)));
            w.Add((byte)((v & 0x3F) << 2));
            return w.Count - 1;
        }

        if (dist <= MediumMaxDistance)
        {
            int v = dist - 1;
            // Lengths 4..33 give opcodes 0x22-0x3F; len - 2 of 0 or 1 would read as the 0x20/0x21
            // count forms.
            if (len is >= 4 and <= 33)
            {
                w.Add((byte)(0x20 | (len - 2)));
            }
            else if (len is >= 34 and <= 289)
            {
                w.Add(0x20);
                w.Add((byte)(len - 34));
            }
            else
            {
                w.Add(0x21);
                w.Add((byte)(len >> 8));
                w.Add((byte)len);
            }

            w.Add((byte)(v >> 6));
            w.Add((byte)((v & 0x3F) << 2));
            return w.Count - 1;
        }

        {
            // Long classes: the distance base is 0x4001, or 0x8001 with marker bit 3 set
            int v = dist - (MediumMaxDistance + 1);
            // Example: dist 0x8001 gives v 0x4000, so bit 3 is set and v becomes 0; the maximum
            // 0xC000 ends at v 0x3FFF.
            int farBit = 0;
            if (v >= MediumMaxDistance)
            {
                farBit = 0x8;
                v -= MediumMaxDistance;
            }

            int lead = 0x10 | farBit;
            // Bit 3 stays free because len - 2 is at most 7.
            if (len is >= 4 and <= 9)
            {
                w.Add((byte)(lead | (len - 2)));
            }
            else if (len is >= 10 and <= 265)
            {
                w.Add((byte)lead);
                w.Add((byte)(len - 10));
            }
            else
            {
                w.Add((byte)(lead | 0x1));
                w.Add((byte)(len >> 8));
                w.Add((byte)len);
            }

            w.Add((byte)(v >> 6));
            w.Add((byte)((v & 0x3F) << 2));
        }

        return w.Count - 1;
    }

    /// <summary>Simple growable buffer whose bytes can be patched in place (the literal count
    /// of a copy record is written afterwards).</summary>
    private sealed class Writer
    {
        private byte[] _buf;

        public Writer(int capacity) => _buf = new byte[Math.Max(capacity, 64)];

        public int Count { get; private set; }

        /// <summary>
        /// Returned by ref so Encode can OR a literal count into a byte already written.
        /// </summary>
        public ref byte this[int i] => ref _buf[i];

        private void Ensure(int extra)
        {
            if (Count + extra <= _buf.Length)
            {
                return;
            }

            Array.Resize(ref _buf, Math.Max(_buf.Length * 2, Count + extra));
        }

        public void Add(byte b)
        {
            Ensure(1);
            _buf[Count++] = b;
        }

        public void Add(ReadOnlySpan<byte> s)
        {
            Ensure(s.Length);
            s.CopyTo(_buf.AsSpan(Count));
            Count += s.Length;
        }

        public void AddU32LE(uint v)
        {
            Ensure(4);
            BinaryPrimitives.WriteUInt32LittleEndian(_buf.AsSpan(Count), v);
            Count += 4;
        }

        public byte[] ToArray() => _buf.AsSpan(0, Count).ToArray();
    }
}
