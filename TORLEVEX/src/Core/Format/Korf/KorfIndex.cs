using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using static System.Buffers.Binary.BinaryPrimitives;

namespace TORLEVEX.Core.Format.Korf;

/// <summary>A TLV index field other than the name, the kind/bank/slot and the subtype.</summary>
public sealed record KorfIndexField(ushort Tag, byte[] Data);

/// <summary>One index record: name, kind, bank, slot.</summary>
public sealed record KorfIndexRecord(
    int Ordinal,
    string Name,
    byte Kind,
    byte Bank,
    byte Slot,
    // SubType - tag 1, 2 bytes.
    byte[] SubType,
    // The complete record, unchanged: rewriting reproduces every unparsed byte.
    byte[] Raw,
    // Fields other than the name, the kind/bank/slot and the subtype.
    IReadOnlyList<KorfIndexField> OtherFields,
    // The bytes after the last field.
    byte[] Trailer);

/// <summary>
/// Strict decoder for a KORF index block.
///
/// Fixed24 indexes are 24-byte records. TLV indexes are a flat concatenation of records, one per
/// content block: a 4-byte header (byte length after the length word, then field count) and fields
/// of (tag, byte length, data). Tag 2 is the name string, tag 0 (length 3) is {kind, bank, slot},
/// tag 1 (length 2) is the subtype.
///
/// Any mismatch (unknown block type, truncated record, record count) is recorded as an issue;
/// the decoder never guesses record boundaries, because a wrong offset here would silently
/// mis-assign every content block to the wrong slot.
/// </summary>
public sealed class KorfIndex
{
    private static readonly Encoding Latin1 = Encoding.Latin1;

    private KorfIndex(KorfIndexFormat format, IReadOnlyList<KorfIndexRecord> records, IReadOnlyList<string> issues)
    {
        Format = format;
        Records = records;
        Issues = issues;
    }

    public KorfIndexFormat Format { get; }
    public IReadOnlyList<KorfIndexRecord> Records { get; }
    public IReadOnlyList<string> Issues { get; }
    public bool IsValid => Issues.Count == 0;

    /// <param name="data">entire file</param>
    public static KorfIndex Parse(byte[] data, KorfContainer container)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(container);

        var issues = new List<string>();
        var records = new List<KorfIndexRecord>();

        // Three blocks is the minimum. contentCount below subtracts three.
        if (!container.IsValid || container.Blocks.Count < 3)
        {
            issues.Add("container is not valid");
            return new KorfIndex(KorfIndexFormat.Unknown, records, issues);
        }

        var indexBlock = container.Blocks[1];
        // These ids must stay in step with KorfDocument.IndexTypeFor.
        var format = indexBlock.TypeId switch
        {
            0x05000018 => KorfIndexFormat.Fixed24,
            0x05010018 => KorfIndexFormat.Tlv,
            0x05010118 => KorfIndexFormat.TlvCompact,
            _ => KorfIndexFormat.Unknown,
        };

        // Both are absolute file offsets, and end includes the block header.
        int p = indexBlock.PayloadOffset;
        int end = indexBlock.Offset + indexBlock.Length;

        if (format == KorfIndexFormat.Fixed24)
        {
            // Recorded but not fatal. A remainder under 24 bytes is skipped by the loop bound.
            if (indexBlock.PayloadLength % 24 != 0)
                issues.Add($"index payload {indexBlock.PayloadLength} is not a multiple of 24");

            // A 72-byte payload gives three records.
            for (; p + 24 <= end; p += 24)
            {
                records.Add(new KorfIndexRecord(
                    records.Count,
                    Latin1.GetString(data, p, 18).TrimEnd('\0'),
                    data[p + 18],
                    data[p + 19],
                    data[p + 20],
                    data[(p + 21)..(p + 23)],
                    data[p..(p + 24)],
                    Array.Empty<KorfIndexField>(),
                    []));
            }
        }
        else if (format == KorfIndexFormat.Tlv || format == KorfIndexFormat.TlvCompact)
        {
            // Any malformed record stops the whole walk, so no later record is taken from a
            // guessed offset.
            while (p < end)
            {
                if (p + 4 > end)
                {
                    issues.Add($"truncated record header at 0x{p:X}");
                    break;
                }
                int fieldsLength = ReadUInt16BigEndian(data.AsSpan(p));
                // The length word counts the bytes after itself, so a value of 0x001E spans 32
                // bytes.
                int recEnd = p + 2 + fieldsLength;
                if (recEnd > end)
                {
                    issues.Add($"record beyond index block at 0x{p:X}");
                    break;
                }
                // A length below 2 leaves no room for the field count.
                if (recEnd < p + 4)
                {
                    issues.Add($"record shorter than its header at 0x{p:X}");
                    break;
                }

                int fields = ReadUInt16BigEndian(data.AsSpan(p + 2));
                int q = p + 4;
                string name = string.Empty;
                byte kind = 0, bank = 0, slot = 0;
                byte[] subType = Array.Empty<byte>();
                var other = new List<KorfIndexField>();
                bool fieldOverrun = false;

                for (int f = 0; f < fields; f++)
                {
                    if (q + 4 > recEnd) { fieldOverrun = true; break; }
                    ushort tag = ReadUInt16BigEndian(data.AsSpan(q));
                    int len = ReadUInt16BigEndian(data.AsSpan(q + 2));
                    int dp = q + 4;
                    // Fields are bounded by the record end, not the block end, so one field cannot
                    // run into the next record.
                    if (dp + len > recEnd) { fieldOverrun = true; break; }

                    // A later duplicate overwrites an earlier one. Tag 0 or tag 1 with another
                    // length lands in OtherFields.
                    if (tag == 2) name = Latin1.GetString(data, dp, len).TrimEnd('\0');
                    else if (tag == 0 && len == 3) { kind = data[dp]; bank = data[dp + 1]; slot = data[dp + 2]; }
                    else if (tag == 1 && len == 2) subType = data[dp..(dp + 2)];
                    else other.Add(new KorfIndexField(tag, data[dp..(dp + len)]));
                    q = dp + len;
                }
                if (fieldOverrun) { issues.Add($"field beyond record at 0x{p:X}"); break; }

                records.Add(new KorfIndexRecord(
                    records.Count, name, kind, bank, slot, subType,
                    data[p..recEnd], other, data[q..recEnd]));
                p = recEnd;
            }
        }
        else
        {
            issues.Add($"unknown index block type {indexBlock.TypeHex}");
        }

        int contentCount = container.Blocks.Count - 3;
        // Checked only on an otherwise clean parse, so a broken index reports its own fault rather
        // than a count mismatch as well.
        if (issues.Count == 0 && records.Count != contentCount)
            issues.Add($"index has {records.Count} records but container has {contentCount} content blocks");

        return new KorfIndex(format, records, issues);
    }
}
