using System.Linq;

namespace TORLEVEX.Core.Format.Conversion;

/// <summary>
///     Links between a style's pads and the scenes of a live set: reading the pad link records of a style setup and
///     writing the messages that set one linked pad.
/// </summary>
internal static class StyleLinks
{
    /// <summary>
    ///     The first user pad bank.
    /// </summary>
    internal const int FirstUserPadBank = 20;

    /// <summary>
    ///     The links of the given scenes: scenes with a role of 0 to 3 are taken in role order, and each gives four
    ///     links, one per track, at clip slot 4 * role + track index.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<(int ClipSlot, int Scene, int Track)> LiveSetLinks(System.Collections.Generic.IEnumerable<(int SceneNumber, int Role)> scenes)
    {
        // Clip slot n within a role goes to track tracks[n], so track 2 never gets a link.
        int[] tracks = [1, 0, 3, 4];
        // Roles outside 0 to 3 are dropped. Two scenes with the same role both yield links for the
        // same four clip slots, in input order.
        foreach (var (sceneNum, role) in scenes
                         .Where(s => s.Role is >= 0 and < 4)
                         .OrderBy(s => s.Role))
        {
            for (int n = 0; n < tracks.Length; n++)
            {
                // Scene numbers are taken as 1-based and returned 0-based: scene 5 with role 2
                // gives slots 8 to 11, scene 4, tracks 1, 0, 3, 4.
                yield return (4 * role + n, sceneNum - 1, tracks[n]);
            }
        }
    }

    /// <summary>
    ///     Per pad, the (m3, m4) it links and its 19-byte pad chunk. Read from the style's 0900 04 area when there is
    ///     one; otherwise each flat pad record that is a link is turned into a chunk of the same layout (pad number,
    ///     0x09, m3, m4, the four message bytes and 90 in byte 18).
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<(int Index, int Bank, int Slot, byte[] Setup)> PadChunks(byte[] setPlain)
    {
        byte[]? padArea = StyleRowsChunk(setPlain);
        if (padArea is null)
        {
            foreach (var (offset, type, body) in FlatSettings.Pads(setPlain))
            {
                if (FlatSettings.IsPadLink(type, body))
                {
                    // The record offset goes in byte 3, so the chunk's big-endian pad number
                    // equals it. Bytes 13 to 17 are 0 and byte 18 is 90, so PadSetup raises no
                    // warning for these chunks.
                    yield return (offset, body[8], body[9],
                        [0, 0, 0, (byte)offset, 0x09, body[8], 0, body[9],
                         body[3], body[4], body[5], body[6], 0, 0, 0, 0, 0, 0, 90]);
                }
            }
            // A style without its own area yields only flat links, never area chunks.
            yield break;
        }

        foreach (var (code, chunk) in KeyboardSetParams.Chunks(padArea))
        {
            // At least 19 bytes, as PadSetup reads up to byte 18; m3 is byte 5 and m4 byte 7, and
            // byte 6 must be 0.
            if (code == 0x08000008 && chunk.Length >= 19 && chunk[4] == 0x09 && chunk[6] == 0x00)
            {
                // Bytes 0 to 3 hold the pad number big-endian; only pads 0 to 3 are yielded.
                int pad = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(chunk);
                if (pad is >= 0 and < 4)
                {
                    yield return (pad, chunk[5], chunk[7], chunk);
                }
            }
        }
    }

    /// <summary>
    ///     Why a style's flat pad records were not read as links, or null when the style has its own 0900 04 area or
    ///     every flat pad record is a link.
    /// </summary>
    internal static string? PadLinksNotRead(byte[] setPlain)
    {
        if (StyleRowsChunk(setPlain) is not null)
        {
            return null;
        }

        var linked = FlatSettings.Pads(setPlain).ToList();
        // No pad records at all gives a message rather than null.
        if (linked.Count == 0)
        {
            return "(flat 0900) are not read, no pad is linked (Korg's converter links them)";
        }

        // Each non-link record is listed by its 1-based pad number and its type.
        var unlinked = linked.Where(p => !FlatSettings.IsPadLink(p.Type, p.Body)).ToList();
        return unlinked.Count == 0
            ? null
            : "(flat 0900 03) are not read where the pad record is not a link by bank and slot ("
              + string.Join(", ", unlinked.Select(p => $"Pad {p.Index + 1} type {p.Type}")) + "): "
              + "not linked (Korg's converter wrote no pad for the one style with 4 records of type 1 that was compared)";
    }

    private static byte[]? StyleRowsChunk(byte[] setPlain) => StyleRows(setPlain).Chunk;

    /// <summary>The style's 0900 04 area: the first chunk with a 0x05 top byte in the style's rows (its code, chunk).</summary>
    internal static (uint Code, byte[]? Chunk) StyleRows(byte[] setPlain)
    {
        var setup = KeyboardSetParams.Child(setPlain, 0x00000000);
        var style = KeyboardSetParams.Child(setup, 0x01000000);
        var area = KeyboardSetParams.Child(style, 0x02000000);
        // A missing area yields default, whose Chunk is null. Code is unsigned, so the shift keeps
        // just the top byte.
        return area is null ? default : KeyboardSetParams.Chunks(area)
            .FirstOrDefault(c => c.Id >> 24 == 0x05);
    }

    /// <summary>
    ///     The messages that set up one linked pad: bank select MSB and LSB and the program, the mixer controllers
    ///     from the pad chunk, then the NRPN 3/0 to 3/5 values (chunk bytes 15 to 17 as 64-relative signed values,
    ///     byte 18 as is), each followed by 38 0, and a closing NRPN reset.
    /// </summary>
    internal static System.Collections.Generic.List<(int Tick, byte[] Message)> PadSetup(
        int channel, int msb, int lsb, int program, int expression, byte[] chunk, System.Collections.Generic.List<string>? warnings,
        bool flat = false)
    {
        // Warnings only report; the chunk values are still written.
        if (chunk[13] != 0 || chunk[14] != 0)
        {
            warnings?.Add($"linked pad: pad chunk bytes 13/14 are {chunk[13]}/{chunk[14]}, written as NRPN 3/0 = 0 and 3/1 = 99 as for the 0/0 of every compared pad (unproven for this value)");
        }
        if (chunk[18] != 90)
        {
            warnings?.Add($"linked pad: pad chunk byte 18 is {chunk[18]}, written as NRPN 3/5 (every compared pad holds 90 there: unproven for this value)");
        }
        foreach (int at in new[] { 15, 16, 17 })
        {
            // Bytes are read as signed: 0xF6 is -10 and gives 54, while 0x7F gives 191, which Cc
            // clamps to 127.
            int value = 64 + (sbyte)chunk[at];
            if (value is < 0 or > 127)
            {
                warnings?.Add($"linked pad: pad chunk byte {at} ({(sbyte)chunk[at]}) is out of range for NRPN 3/{at - 13}, clamped");
            }
        }

        // Only the low four bits of channel are used, so 16 wraps to channel 0.
        byte cc = (byte)(0xB0 | (channel & 0x0F));
        var setup = new System.Collections.Generic.List<(int Tick, byte[] Message)>();
        // Every data byte is clamped to 0 to 127, so out-of-range bank, program or mixer values
        // saturate instead of setting the status bit.
        void Cc(int tick, int controller, int value) => setup.Add((tick, [cc, (byte)controller, (byte)System.Math.Clamp(value, 0, 127)]));
        int Signed(int at) => unchecked((sbyte)chunk[at]);
        // bank select MSB and LSB, then the program
        Cc(24, 0, msb);
        Cc(24, 32, lsb);
        setup.Add((24, [(byte)(0xC0 | (channel & 0x0F)), (byte)System.Math.Clamp(program, 0, 127)]));
        // CC7, CC10, CC11, CC91, CC93, CC94
        Cc(24, 7, chunk[8]);
        Cc(24, 10, chunk[9]);
        Cc(24, 11, expression);
        Cc(24, 91, chunk[10]);
        Cc(24, 93, chunk[11]);
        Cc(24, 94, chunk[12]);
        // the links: NRPN 3/0 to 3/5, each followed by 38 0, reset after
        var links = new[]
        {
            (101, 127), (100, 127), (99, 3), (98, 0), (6, flat ? 127 : 0), (38, 0),
            (98, 1), (6, 99), (38, 0), (98, 2), (6, 64 + Signed(15)), (38, 0),
            (98, 3), (6, 64 + Signed(16)), (38, 0), (98, 4), (6, 64 + Signed(17)), (38, 0),
            (98, 5), (6, chunk[18]), (38, 0), (101, 127), (100, 127),
        };
        // The 23 NRPN messages go one tick apart at ticks 25 to 47, after everything at tick 24,
        // so each selector arrives before its data entry.
        for (int i = 0; i < links.Length; i++)
        {
            Cc(25 + i, links[i].Item1, links[i].Item2);
        }
        return setup;
    }
}
