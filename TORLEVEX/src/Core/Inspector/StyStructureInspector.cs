/*
 * Checks a file image against a fixed byte layout and returns a report of Pass, Fail, NotChecked
 * and Info rows. Inspect reads the file from disk and the public InspectBuffer takes bytes already
 * in memory. Both record the C00–C02 open and size rows, then hand off to the private
 * InspectBuffer. That method runs the header, step-walk and index checks, then the informational
 * tallies, all appending to one shared row list. The walk produces the step start offsets that the
 * index and info stages rely on, so their call order matters. BuildReport fills in any missing
 * mandatory id as NotChecked and derives the overall verdict from mandatory rows only.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using TORLEVEX.Core.Binary;
using TORLEVEX.Core.Model;

namespace TORLEVEX.Core.Inspector;

public sealed class StyStructureInspector
{
    /// <summary>
    /// Every id listed here appears in each report; when a check stage returns early, BuildReport
    /// adds a NotChecked row for each id it skipped.
    /// </summary>
    private static readonly string[] MandatoryIds =
    {
        "C00","C01","C02","C10","C11","C12","C13","C14",
        "C20","C21","C22","C30","C31","C32","C33","C34","C35"
    };

    /// <summary>
    /// Reads the whole file, hashes it, then runs the buffer checks. Any exception while opening or
    /// reading adds a failing C00 row and returns at once. In that case the hash stays "NOT
    /// CHECKED", and the size stays -1 if the length was never read.
    /// </summary>
    public static StyInspectionReport Inspect(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        var rows = new List<CheckRow>();
        long fileSize = -1;
        string sha256 = "NOT CHECKED";
        DateTime utcNow = DateTime.UtcNow;
        byte[]? buffer = null;

        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            fileSize = fs.Length;
            rows.Add(new CheckRow("C00", CheckClass.Mandatory, -1, "opens for reading", "opened", CheckResult.Pass, ""));

            // The header fields read below need bytes 0x00..0x1F, so a shorter file stops here.
            // The later ids are then filled in as NotChecked.
            if (fileSize < 32)
            {
                rows.Add(new CheckRow("C01", CheckClass.Mandatory, -1, ">= 32 bytes", $"{fileSize} bytes", CheckResult.Fail, "too small for 0x00..0x1F"));
                return BuildReport(filePath, fileSize, sha256, utcNow, rows);
            }

            rows.Add(new CheckRow("C01", CheckClass.Mandatory, -1, ">= 32 bytes", $"{fileSize} bytes", CheckResult.Pass, ""));

            // The limit is 64 MiB (67,108,864 bytes). A larger file is marked NotChecked rather
            // than Fail, so with C00 and C01 passing the verdict becomes INCOMPLETE, not a
            // mismatch.
            if (fileSize > 64 * 1024 * 1024)
            {
                rows.Add(new CheckRow("C02", CheckClass.Mandatory, -1, $"<= {64 * 1024 * 1024} bytes", $"{fileSize} bytes", CheckResult.NotChecked, "file larger than inspector limit"));
                return BuildReport(filePath, fileSize, sha256, utcNow, rows);
            }

            rows.Add(new CheckRow("C02", CheckClass.Mandatory, -1, $"<= {64 * 1024 * 1024} bytes", $"{fileSize} bytes", CheckResult.Pass, ""));

            // The 64 MiB cap above keeps the length within int range for both the array and the
            // count passed to Read.
            buffer = new byte[fileSize];
            int offset = 0;
            // Read may return fewer bytes than requested, so this loops until the buffer is full
            // or a zero-byte read ends the stream.
            while (offset < fileSize)
            {
                int read = fs.Read(buffer, offset, (int)(fileSize - offset));
                if (read <= 0)
                    break;
                offset += read;
            }

            // The hash is computed once here and passed on, so the private InspectBuffer does not
            // hash the data again.
            sha256 = Convert.ToHexString(SHA256.HashData(buffer));
        }
        catch (Exception ex)
        {
            rows.Add(new CheckRow("C00", CheckClass.Mandatory, -1, "opens for reading", "error: " + ex.Message, CheckResult.Fail, ""));
            return BuildReport(filePath, fileSize, sha256, utcNow, rows);
        }

        // buffer is non-null here, because every path that leaves it null has already returned.
        return InspectBuffer(buffer!, filePath, fileSize, sha256, utcNow, rows);
    }

    /// <summary>Inspects an in-memory file image with the same checks as <see cref="Inspect(string)"/>.</summary>
    public static StyInspectionReport InspectBuffer(byte[] buffer, string filePath = "memory.sty", string? customSha256 = null)
    {
        // Repeats the C00–C02 rows that Inspect produces. C00 passes unconditionally because no
        // file is opened, and a supplied customSha256 replaces the computed hash without being
        // compared to the data.
        ArgumentNullException.ThrowIfNull(buffer);
        var rows = new List<CheckRow>();
        long fileSize = buffer.Length;
        DateTime utcNow = DateTime.UtcNow;
        string sha256 = customSha256 ?? Convert.ToHexString(SHA256.HashData(buffer));

        rows.Add(new CheckRow("C00", CheckClass.Mandatory, -1, "opens for reading", "opened", CheckResult.Pass, ""));
        if (fileSize < 32)
        {
            rows.Add(new CheckRow("C01", CheckClass.Mandatory, -1, ">= 32 bytes", $"{fileSize} bytes", CheckResult.Fail, "too small for 0x00..0x1F"));
            return BuildReport(filePath, fileSize, sha256, utcNow, rows);
        }

        rows.Add(new CheckRow("C01", CheckClass.Mandatory, -1, ">= 32 bytes", $"{fileSize} bytes", CheckResult.Pass, ""));
        if (fileSize > 64 * 1024 * 1024)
        {
            rows.Add(new CheckRow("C02", CheckClass.Mandatory, -1, $"<= {64 * 1024 * 1024} bytes", $"{fileSize} bytes", CheckResult.NotChecked, "file larger than inspector limit"));
            return BuildReport(filePath, fileSize, sha256, utcNow, rows);
        }

        rows.Add(new CheckRow("C02", CheckClass.Mandatory, -1, $"<= {64 * 1024 * 1024} bytes", $"{fileSize} bytes", CheckResult.Pass, ""));
        return InspectBuffer(buffer, filePath, fileSize, sha256, utcNow, rows);
    }

    /// <summary>
    /// Runs the structural stages in a fixed order. The step list and completeness flag from
    /// CheckWalk feed CheckIndex and AddInfo, and every stage appends to rows before BuildReport
    /// sets the verdict.
    /// </summary>
    private static StyInspectionReport InspectBuffer(
        byte[] buffer,
        string filePath,
        long fileSize,
        string sha256,
        DateTime inspectedAt,
        List<CheckRow> rows)
    {
        var reader = new SafeByteReader(buffer);
        CheckHeader(reader, fileSize, rows);
        var steps = CheckWalk(reader, fileSize, rows, out bool walkComplete);
        CheckIndex(reader, fileSize, steps, walkComplete, rows);
        AddInfo(reader, fileSize, steps, walkComplete, rows);
        return BuildReport(filePath, fileSize, sha256, inspectedAt, rows);
    }

    /// <summary>
    /// Compares fixed header fields: the four bytes at 0 and at 8 as hex text, big-endian uint32
    /// values at 4 and 12, and ASCII KORF at 23. C11 expects the value at 4 to equal the file size
    /// minus 8, so a 1000-byte file must store 992.
    /// </summary>
    private static void CheckHeader(SafeByteReader reader, long fileSize, List<CheckRow> rows)
    {
        string hex0 = reader.FormatHex4(0L);
        rows.Add(new CheckRow("C10", CheckClass.Mandatory, 0, "01 00 01 14", hex0,
            hex0 == "01 00 01 14" ? CheckResult.Pass : CheckResult.Fail));

        long u32BE4 = reader.ReadUInt32BE(4L);
        long expected4 = fileSize - 8L;
        rows.Add(new CheckRow("C11", CheckClass.Mandatory, 4, expected4.ToString(), u32BE4.ToString(),
            u32BE4 == expected4 ? CheckResult.Pass : CheckResult.Fail));

        string hex8 = reader.FormatHex4(8L);
        rows.Add(new CheckRow("C12", CheckClass.Mandatory, 8, "02 00 00 18", hex8,
            hex8 == "02 00 00 18" ? CheckResult.Pass : CheckResult.Fail));

        // Offsets 8 and 12 are also the first step header that CheckWalk reads. A length of 12
        // places the next step at 8 + 8 + 12 = 28.
        long u32BE12 = reader.ReadUInt32BE(12L);
        rows.Add(new CheckRow("C13", CheckClass.Mandatory, 12, "12", u32BE12.ToString(),
            u32BE12 == 12 ? CheckResult.Pass : CheckResult.Fail));

        string hex23 = reader.FormatHex4(23L);
        bool isKorf = reader.IsAscii4(23L, "KORF");
        rows.Add(new CheckRow("C14", CheckClass.Mandatory, 23, "4B 4F 52 46 (KORF)", hex23,
            isKorf ? CheckResult.Pass : CheckResult.Fail));
    }

    /// <summary>
    /// Walks a chain of steps starting at offset 8. Each step has an 8-byte header whose big-endian
    /// uint32 at +4 gives the body length, so the next step starts at offset + 8 + length. Returns
    /// the start offsets in file order. walkComplete is true only if no check stopped the walk and
    /// it ended exactly at the file size.
    /// </summary>
    private static List<long> CheckWalk(SafeByteReader reader, long fileSize, List<CheckRow> rows, out bool walkComplete)
    {
        var steps = new List<long>();
        // Upper bound on recorded steps; every step advances the offset by at least 8 bytes.
        long maxIterations = fileSize / 8 + 1;
        long offset = 8L;
        bool walkSuccess = true;
        string errorNote = "";

        while (offset < fileSize)
        {
            // Fewer than 8 remaining bytes cannot hold a step header.
            if (offset + 8 > fileSize)
            {
                walkSuccess = false;
                errorNote = "step header past end of file";
                break;
            }

            long length = reader.ReadUInt32BE(offset + 4);
            // The body must fit in the bytes left after the header. For example, at offset 28 in a
            // 100-byte file the length may be at most 100 - 36 = 64.
            if (length < 0 || length > fileSize - (offset + 8))
            {
                walkSuccess = false;
                errorNote = $"step length {length} runs past end of file";
                break;
            }

            steps.Add(offset);

            if (steps.Count > maxIterations)
            {
                walkSuccess = false;
                errorNote = "too many steps";
                break;
            }

            offset = offset + 8 + length;
        }

        // A failed walk reports the offset where it stopped; a completed walk is reported without
        // a position.
        if (walkSuccess)
            rows.Add(new CheckRow("C20", CheckClass.Mandatory, -1, "all steps inside file", $"{steps.Count} steps", CheckResult.Pass));
        else
            rows.Add(new CheckRow("C20", CheckClass.Mandatory, offset, "all steps inside file", errorNote, CheckResult.Fail, $"walk stopped; {steps.Count} steps read"));

        if (walkSuccess)
        {
            bool endsAtFileSize = offset == fileSize;
            rows.Add(new CheckRow("C21", CheckClass.Mandatory, offset, $"walk ends at {fileSize}", $"ends at {offset}",
                endsAtFileSize ? CheckResult.Pass : CheckResult.Fail));
        }
        else
        {
            rows.Add(new CheckRow("C21", CheckClass.Mandatory, -1, $"walk ends at {fileSize}", "walk did not complete", CheckResult.Fail));
        }

        // C22 expects FE 00 00 18 at the start of the last step found, which CheckIndex then
        // treats as the index step.
        if (!walkSuccess)
        {
            rows.Add(new CheckRow("C22", CheckClass.Mandatory, -1, "FE 00 00 18", "", CheckResult.NotChecked, "block walk not complete"));
        }
        else if (steps.Count > 0)
        {
            long pos = steps[steps.Count - 1];
            string hex = reader.FormatHex4(pos);
            rows.Add(new CheckRow("C22", CheckClass.Mandatory, pos, "FE 00 00 18", hex,
                hex == "FE 00 00 18" ? CheckResult.Pass : CheckResult.Fail));
        }
        else
        {
            rows.Add(new CheckRow("C22", CheckClass.Mandatory, -1, "FE 00 00 18", "no steps", CheckResult.Fail));
        }

        walkComplete = walkSuccess && offset == fileSize;
        return steps;
    }

    /// <summary>
    /// Treats the last step as an index. KBEG must follow its 8-byte header, KEND must sit 8 bytes
    /// before the file end, and a big-endian uint32 count fills the last four bytes. The big-endian
    /// uint32 values between KBEG and KEND must all be step starts. In order, they must equal the
    /// steps after the first and before the last. Each stage returns early on failure, and
    /// BuildReport fills the skipped ids as NotChecked.
    /// </summary>
    private static void CheckIndex(SafeByteReader reader, long fileSize, List<long> steps, bool walkComplete, List<CheckRow> rows)
    {
        if (!walkComplete)
        {
            rows.Add(new CheckRow("C30", CheckClass.Mandatory, -1, "KBEG", "", CheckResult.NotChecked, "block walk not complete"));
            return;
        }

        // At least three steps are needed: the step at offset 8, one or more steps in between, and
        // the index step. With fewer, the list has nothing to be compared against.
        if (steps.Count < 3)
        {
            rows.Add(new CheckRow("C30", CheckClass.Mandatory, -1, "KBEG", $"{steps.Count} step(s)", CheckResult.NotChecked, "fewer than 3 steps; no index step to check"));
            return;
        }

        long indexHeader = steps[steps.Count - 1];
        long kbegPos = indexHeader + 8;

        // KEND is located from the file end, not from the index step header, so the last 8 bytes
        // are expected to hold KEND followed by the count.
        long kendPos = fileSize - 8;

        string hexKbeg = reader.FormatHex4(kbegPos);
        bool isKbeg = reader.IsAscii4(kbegPos, "KBEG");
        rows.Add(new CheckRow("C30", CheckClass.Mandatory, kbegPos, "4B 42 45 47 (KBEG)", hexKbeg,
            isKbeg ? CheckResult.Pass : CheckResult.Fail));

        string hexKend = reader.FormatHex4(kendPos);
        bool isKend = reader.IsAscii4(kendPos, "KEND");
        rows.Add(new CheckRow("C31", CheckClass.Mandatory, kendPos, "4B 45 4E 44 (KEND)", hexKend,
            isKend ? CheckResult.Pass : CheckResult.Fail));

        if (!isKbeg || !isKend)
            return;

        // Counts the bytes strictly between the two tags. For example, KBEG at 500 and KEND at 520
        // leave 520 - 500 - 4 = 16 bytes, which is 4 values.
        long length = kendPos - kbegPos - 4;
        bool lengthValid = length >= 0 && length % 4 == 0;
        rows.Add(new CheckRow("C32", CheckClass.Mandatory, kbegPos + 4, "length >= 0 and multiple of 4",
            length.ToString(), lengthValid ? CheckResult.Pass : CheckResult.Fail));

        if (!lengthValid)
            return;

        long count = length / 4;

        // count comes from the tag positions, so C33 cross-checks it against the value stored in
        // the last four bytes.
        long countPos = fileSize - 4;
        long storedCount = reader.ReadUInt32BE(countPos);
        rows.Add(new CheckRow("C33", CheckClass.Mandatory, countPos, count.ToString(), storedCount.ToString(),
            storedCount == count ? CheckResult.Pass : CheckResult.Fail));

        // The set makes each lookup constant time. The note lists at most 20 offending entries,
        // formatted as #index=value, while badC34 still counts every one.
        var stepSet = new HashSet<long>(steps);
        int badC34 = 0;
        var c34Offsets = new List<string>();
        for (int i = 0; i < count; i++)
        {
            long value = reader.ReadUInt32BE(kbegPos + 4 + 4 * i);
            if (!stepSet.Contains(value))
            {
                badC34++;
                if (c34Offsets.Count < 20)
                    c34Offsets.Add($"#{i}={value}");
            }
        }
        string badC34Note = string.Join(", ", c34Offsets);
        rows.Add(new CheckRow("C34", CheckClass.Mandatory, kbegPos + 4, "every value is a step start",
            $"{count - badC34}/{count}", badC34 == 0 ? CheckResult.Pass : CheckResult.Fail, badC34Note));

        // The list should hold every step except the first at offset 8 and the index step itself;
        // for example, 5 steps give 3 values.
        int expectedCount = steps.Count - 2;
        if (count != expectedCount)
        {
            rows.Add(new CheckRow("C35", CheckClass.Mandatory, kbegPos + 4, $"{expectedCount} values = steps without 0x08 and last",
                $"{count} values", CheckResult.Fail));
            return;
        }

        int mismatches = 0;
        var mismatchOffsets = new List<string>();
        // Value i must equal steps[i + 1], keeping the order in which the walk found the steps.
        for (int i = 0; i < count; i++)
        {
            long value = reader.ReadUInt32BE(kbegPos + 4 + 4 * i);
            long expected = steps[i + 1];
            if (value != expected)
            {
                mismatches++;
                if (mismatchOffsets.Count < 20)
                    mismatchOffsets.Add($"#{i}");
            }
        }
        string mismatchNote = string.Join(", ", mismatchOffsets);
        rows.Add(new CheckRow("C35", CheckClass.Mandatory, kbegPos + 4, "list = steps without 0x08 and last, same order",
            $"{count - mismatches}/{count} in place", mismatches == 0 ? CheckResult.Pass : CheckResult.Fail, mismatchNote));
    }

    /// <summary>
    /// Adds Info rows, which never affect the verdict. They cover tag counts, per-step marker
    /// tallies, OC3 bytes outside step+8, a 06/09 type pattern, and byte-pattern tallies grouped by
    /// a step's first four bytes. Grouped tallies collect in one dictionary keyed as "id text" and
    /// are split into rows at the end.
    /// </summary>
    private static void AddInfo(SafeByteReader reader, long fileSize, List<long> steps, bool walkComplete, List<CheckRow> rows)
    {
        // Marks where the info rows begin, so that only those rows receive the partial-result note
        // below.
        int mandatoryRowCount = rows.Count;
        long korfCount = reader.CountAscii4("KORF");
        long kbegCount = reader.CountAscii4("KBEG");
        long kendCount = reader.CountAscii4("KEND");
        rows.Add(new CheckRow("C36", CheckClass.Info, -1, "(20 fixtures: 1 each)",
            $"KORF {korfCount}, KBEG {kbegCount}, KEND {kendCount}", CheckResult.Info));

        if (steps.Count == 0)
            return;

        if (steps.Count > 1)
        {
            long step1 = steps[1];
            rows.Add(new CheckRow("I01", CheckClass.Info, step1, "", reader.FormatHex4(step1), CheckResult.Info, "no model inference"));
        }

        // Keys are compared ordinally. Each key starts with a three-character row id and a space,
        // which the loop at the end splits off.
        var observationCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        int oc31Count = 0;
        int oc32Count = 0;
        int otherOc3Count = 0;
        int noMarkerCount = 0;

        foreach (long stepOffset in steps)
        {
            // A "-" from MarkerAt counts as no marker; any result other than OC31 or OC32 goes to
            // the other tally.
            string marker = reader.MarkerAt(stepOffset);
            string i02Key = "I02 " + reader.FormatHex4(stepOffset) + " " + marker;
            observationCounts[i02Key] = observationCounts.GetValueOrDefault(i02Key) + 1;

            switch (marker)
            {
                case "OC31": oc31Count++; break;
                case "OC32": oc32Count++; break;
                case "-": noMarkerCount++; break;
                default: otherOc3Count++; break;
            }

            // For marked steps, compares the step length N with the little-endian uint32 at body+4
            // and the big-endian uint32 at body+13. It also tests the bytes near the step's end.
            if (marker != "-")
            {
                long offset_plus_8 = stepOffset + 8;
                long N = reader.ReadUInt32BE(stepOffset + 4);
                long stepEnd = stepOffset + 8 + N;
                long U32LE_at_o4 = reader.ReadUInt32LE(offset_plus_8 + 4);

                string hexStart = reader.FormatHex4(stepOffset);
                string i07TotalKey = "I07 " + hexStart + " total";
                observationCounts[i07TotalKey] = observationCounts.GetValueOrDefault(i07TotalKey) + 1;

                if (U32LE_at_o4 > N)
                {
                    string i07Key = "I07 " + hexStart + " U32LE(o+4)>N";
                    observationCounts[i07Key] = observationCounts.GetValueOrDefault(i07Key) + 1;
                }
                // N >= 17 keeps the four bytes read at body+13 inside the step body.
                if (N >= 17 && reader.ReadUInt32BE(offset_plus_8 + 13) == U32LE_at_o4 - 8)
                {
                    string i07Key = "I07 " + hexStart + " U32BE(o+13)=U32LE-8";
                    observationCounts[i07Key] = observationCounts.GetValueOrDefault(i07Key) + 1;
                }
                // Tests that the bytes at end-4, end-3 and end-2 are 01, 00 and 00; the final byte
                // is not compared.
                if (stepEnd - 4 >= 0 && stepEnd <= fileSize && reader.GetByte(stepEnd - 4) == 1 && reader.GetByte(stepEnd - 2) == 0 && reader.GetByte(stepEnd - 3) == 0)
                {
                    string i07Key = "I07 " + hexStart + " end 01 00 00 xx";
                    observationCounts[i07Key] = observationCounts.GetValueOrDefault(i07Key) + 1;
                }
            }
        }

        // Counts every O C 3 byte sequence whose position minus 8 is not a step start, meaning it
        // does not sit at the start of a step body.
        var stepSet = new HashSet<long>(steps);
        long oc30OutsideCount = 0;
        for (long pos = 0; pos <= fileSize - 4; pos++)
        {
            if (reader.GetByte(pos) == (byte)'O' && reader.GetByte(pos + 1) == (byte)'C' && reader.GetByte(pos + 2) == (byte)'3' && !stepSet.Contains(pos - 8))
                oc30OutsideCount++;
        }

        int sixStepCount = 0;
        int nineStepCount = 0;
        bool alternating = true;
        bool is06Then09 = true;
        bool seenNine = false;
        // Inspects only the steps from index 2 up to the one before the index step, using each
        // step's first byte. The sequence 06 09 06 09 is alternating, while 06 06 09 is a 06 block
        // followed by a 09 block.
        for (int i = 2; i <= steps.Count - 2; i++)
        {
            byte typeId = reader.GetByte(steps[i]);
            if (typeId == 0x06) sixStepCount++;
            if (typeId == 0x09) nineStepCount++;

            if ((i - 2) % 2 == 0 && typeId != 0x06) alternating = false;
            if ((i - 2) % 2 == 1 && typeId != 0x09) alternating = false;

            if (typeId == 0x09) seenNine = true;
            if (typeId == 0x06 && seenNine) is06Then09 = false;
            if (typeId != 0x06 && typeId != 0x09) is06Then09 = false;
        }

        // Alternating is tested first, so a sequence such as 06 09, which fits both patterns, is
        // reported as alternating.
        string pattern = (sixStepCount + nineStepCount == 0) ? "no data steps"
            : alternating ? "alternating 06/09"
            : is06Then09 ? "06 block then 09 block"
            : "other";

        // Starts at 1 so the byte before each AB CD EF match can go into the key. pos + 7 ==
        // stepEnd means exactly 4 bytes remain after the match.
        for (long pos = 1; pos <= fileSize - 3; pos++)
        {
            if (reader.GetByte(pos) == 0xAB && reader.GetByte(pos + 1) == 0xCD && reader.GetByte(pos + 2) == 0xEF)
            {
                // StepIndexAt gives the last step starting at or before pos; matches before offset
                // 8 get -1 and are skipped.
                int stepIndex = StepIndexAt(steps, pos);
                if (stepIndex >= 0)
                {
                    long stepOffset = steps[stepIndex];
                    long stepEnd = stepOffset + 8 + reader.ReadUInt32BE(stepOffset + 4);
                    string endSuffix = (pos + 7 == stepEnd) ? " before end" : " inside";
                    string i08Key = $"I08 {reader.FormatHex4(stepOffset)} pre={reader.GetByte(pos - 1):X2}{endSuffix}";
                    observationCounts[i08Key] = observationCounts.GetValueOrDefault(i08Key) + 1;
                }
            }
        }

        // Tallies each xx A0 F8 sequence by its leading byte and by the first four bytes of the
        // step containing it.
        for (long pos = 0; pos <= fileSize - 3; pos++)
        {
            if (reader.GetByte(pos + 1) == 0xA0 && reader.GetByte(pos + 2) == 0xF8)
            {
                int stepIndex = StepIndexAt(steps, pos);
                if (stepIndex >= 0)
                {
                    string i09Key = $"I09 {reader.GetByte(pos):X2} A0 F8 in {reader.FormatHex4(steps[stepIndex])}";
                    observationCounts[i09Key] = observationCounts.GetValueOrDefault(i09Key) + 1;
                }
            }
        }

        rows.Add(new CheckRow("I03", CheckClass.Info, -1, "",
            $"OC31 {oc31Count}, OC32 {oc32Count}, other OC3? {otherOc3Count}, no marker {noMarkerCount}",
            CheckResult.Info, "markers at step+8; not decoded"));
        rows.Add(new CheckRow("I04", CheckClass.Info, -1, "(20 fixtures: 0)", oc30OutsideCount.ToString(),
            CheckResult.Info, "OC3? not at step+8"));

        string equalityNote = (sixStepCount == nineStepCount) ? " (equal)" : " (not equal)";
        rows.Add(new CheckRow("I05", CheckClass.Info, -1, "", $"06: {sixStepCount}, 09: {nineStepCount}{equalityNote}", CheckResult.Info));
        rows.Add(new CheckRow("I06", CheckClass.Info, -1, "", pattern, CheckResult.Info, "not evaluated"));

        // Splits each key: the first three characters become the row id, and the text after the
        // separating space becomes the quantity.
        foreach (var kv in observationCounts)
        {
            string rowId = kv.Key.Length >= 3 ? kv.Key.Substring(0, 3) : "INF";
            string rowQuantity = kv.Key.Length > 4 ? kv.Key.Substring(4) : kv.Key;
            rows.Add(new CheckRow(rowId, CheckClass.Info, -1, "", $"{rowQuantity} = {kv.Value}", CheckResult.Info));
        }

        // After an incomplete walk the step list may be short, so every info row is noted as
        // partial except C36, whose counts do not use the step list.
        if (!walkComplete)
        {
            for (int i = mandatoryRowCount; i < rows.Count; i++)
            {
                CheckRow row = rows[i];
                if (row.Id == "C36")
                    continue;
                string note = string.IsNullOrEmpty(row.Note) ? "incomplete walk: partial result" : row.Note + "; incomplete walk: partial result";
                rows[i] = row with { Note = note };
            }
        }
    }

    /// <summary>
    /// Binary search over the ascending step offsets for the last one that is &lt;= pos. For
    /// example, steps 8, 28, 60 with pos 40 give index 1. Returns -1 when pos lies before the first
    /// step; whether pos falls before that step's end is not checked.
    /// </summary>
    private static int StepIndexAt(List<long> steps, long pos)
    {
        int lo = 0, hi = steps.Count - 1, best = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (steps[mid] <= pos)
            {
                best = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return best;
    }

    /// <summary>
    /// Adds a NotChecked row for each absent mandatory id, then sets the verdict. Any mandatory
    /// Fail gives a mismatch; otherwise any Unknown or NotChecked gives INCOMPLETE; otherwise the
    /// file matches. Info rows never change the verdict.
    /// </summary>
    private static StyInspectionReport BuildReport(
        string filePath,
        long fileSize,
        string sha256,
        DateTime inspectedAt,
        List<CheckRow> rows)
    {
        // Ids are matched case-insensitively, and only mandatory rows count, so an info row with a
        // mandatory id would not prevent the filler row.
        var rowIds = new HashSet<string>(rows.Where(r => r.Class == CheckClass.Mandatory).Select(r => r.Id), StringComparer.OrdinalIgnoreCase);
        foreach (string id in MandatoryIds)
        {
            if (!rowIds.Contains(id))
                rows.Add(new CheckRow(id, CheckClass.Mandatory, -1, "", "", CheckResult.NotChecked));
        }

        bool anyFail = false;
        bool anyInconclusive = false;
        foreach (var row in rows)
        {
            if (row.Class != CheckClass.Mandatory)
                continue;
            if (row.Result == CheckResult.Fail)
                anyFail = true;
            else if (row.Result == CheckResult.Unknown || row.Result == CheckResult.NotChecked)
                anyInconclusive = true;
        }

        string recommendation = anyFail ? "DOES NOT MATCH OBSERVED STRUCTURE"
            : anyInconclusive ? "INCOMPLETE"
            : "MATCHES OBSERVED STRUCTURE";

        return new StyInspectionReport(
            filePath,
            fileSize,
            sha256,
            inspectedAt,
            "0.1",
            recommendation,
            "Compared with a structure observed in 20 files from 2 sets of unknown model; this is not an official specification and not a validity check.",
            rows.AsReadOnly());
    }
}
