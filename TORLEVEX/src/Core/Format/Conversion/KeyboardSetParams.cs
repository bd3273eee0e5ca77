using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TORLEVEX.Core.Format.Conversion;

/// <summary>
/// The keyboard set control settings (<c>ControlFunctions</c> and the set <c>MidiEffect</c>) read from a
/// decrypted parameters chunk, written as PA5x-style XML, plus the per-track children a keyboard track chunk
/// must have (<see cref="TrackChildrenXml"/>).
/// </summary>
internal static class KeyboardSetParams
{
    /// <summary>The per-track children: a MidiEffect (track 0 only), then the EQSetting and OctaveTuning records.</summary>
    internal static string TrackChildrenXml(int track) =>
        (track == 0 ? "<MidiEffect type=\"0\" attenuation=\"5\" interval=\"0\" deltatime=\"5\" repetitions=\"1\" wetonly=\"no\"/>" : "")
        + "<EQSetting dryOff=\"0\" bypass=\"0\" trim=\"99\" highGain=\"0\" midGain=\"0\" lowGain=\"0\" midFreq=\"0\"/><OctaveTuning tracks=\"0\"/>";

    internal const string DefaultControlsXml = "<ControlFunctions slidersmode=\"0\" function1=\"0\" function2=\"0\" function3=\"0\" function4=\"0\"/><MidiEffect autosplit=\"0\" ensembleEnabled=\"0\"/>";

    /// <summary>
    /// The control-settings XML of one keyboard set (already decrypted parameters chunk): its
    /// <c>ControlFunctions</c> and set <c>MidiEffect</c>, read from the set group's chunks when present,
    /// from the flat settings block otherwise.
    /// </summary>
    internal static string ControlsXml(byte[] prfPlain, int groupIndex = 0, List<string>? warnings = null,
        string what = "keyboard set")
    {
        // A missing set group is not an error; the flat settings block is used instead.
        byte[]? group = GroupChunk(prfPlain, groupIndex);
        if (group == null)
        {
            return FlatControlsXml(prfPlain, groupIndex, warnings, what);
        }
        List<(uint Id, byte[] Data)> set = Chunks(group).ToList();
        // FirstOrDefault on a tuple gives a default tuple when nothing matches, so Data is null
        // then. Matching on Id >> 16 compares only the high 16 bits, so any low half is accepted.
        byte[]? sliders = set.FirstOrDefault(k => k.Id >> 16 == 0x1000).Data; // data[7] = slidersmode
        List<byte[]> functions = set.Where(k => k.Id >> 16 == 0x1500).Select(k => k.Data).ToList(); // the 4 controller chunks: data[7] = function value
        byte[]? ensemble = set.FirstOrDefault(k => k.Id >> 16 == 0x1200).Data; // data[0] = ensemble enabled
        string res = "";
        // All four controller chunks and slidersmode must be present. Otherwise ControlFunctions
        // is left out with no warning, unlike the flat path.
        if (sliders is { Length: > 7 } && functions.Count == 4 && functions.All(f => f is { Length: > 7 }))
            res += $"<ControlFunctions slidersmode=\"{sliders[7]}\" function1=\"{functions[0][7]}\" function2=\"{functions[1][7]}\" function3=\"{functions[2][7]}\" function4=\"{functions[3][7]}\"/>";
        // Any other ensemble value, or a missing chunk, drops the set MidiEffect with no warning.
        if (ensemble is { Length: > 0 } && ensemble[0] is 0 or 1) // only values seen in Korg's converter output
            res += $"<MidiEffect autosplit=\"0\" ensembleEnabled=\"{ensemble[0]}\"/>";
        return res;
    }

    /// <summary>
    /// The same values for a flat settings block (<see cref="FlatSettings"/>); values that don't fit the
    /// compared output are left out with a warning added to <paramref name="warnings"/>.
    /// </summary>
    private static string FlatControlsXml(byte[] prfPlain, int groupIndex, List<string>? warnings, string what)
    {
        // The pattern fails when Controls gives no result. A warning is added only if the block is
        // flat but has unexpected sizes.
        if (FlatSettings.Controls(prfPlain, groupIndex) is not (var mode, var fns, var ens))
        {
            if (FlatSettings.IsFlat(prfPlain))
                warnings?.Add($"{what}: the flat settings block does not have the sizes of the compared ones: ControlFunctions and MidiEffect (ensemble) left out");
            return "";
        }
        string res = "";
        if (fns.All(f => f is not null))
            res += $"<ControlFunctions slidersmode=\"{mode}\" {string.Join(" ", fns.Select((f, i) => $"function{i + 1}=\"{f}\""))}/>";
        else warnings?.Add($"{what}: a control function of the flat settings is not a value seen in Korg's converter output (its high byte is not 0): ControlFunctions left out");
        if (ens is { } e) res += $"<MidiEffect autosplit=\"0\" ensembleEnabled=\"{e}\"/>";
        else warnings?.Add($"{what}: the ensemble byte of the flat settings is not 0 or 1 (the only values seen in Korg's converter output): MidiEffect left out");
        return res;
    }

    /// <summary>The set's name: from the set group's 0x0F000008 chunk, or, for group 0 of a flat settings block with a single group, the flat block's own name.</summary>
    internal static string GroupName(byte[] plain, int groupIndex)
    {
        if (GroupChunk(plain, groupIndex) is not { } group)
            return groupIndex is 0 && FlatSettings.TryRead(plain, out _, out var flatGroups, out _) && flatGroups is 1
                ? FlatSettings.Name(plain) ?? ""
                : "";
        return Chunks(group).FirstOrDefault(k => k.Id == 0x0F000008).Data is { Length: >= 4 } prfm
            ? Encoding.Latin1.GetString(prfm, 4, Array.IndexOf(prfm, (byte)0, 4) is var nul and >= 0 ? nul - 4 : prfm.Length - 4) // name is NUL-terminated
            : "";
    }

    /// <summary>The chunk of the set group at <paramref name="groupIndex"/> (0x00000000 → 0x01000000 → the n-th 0x03000000 → 0x0A010000 or 0x0A000000); null when absent.</summary>
    private static byte[]? GroupChunk(byte[] plain, int groupIndex) =>
        Child(Child(plain, 0x00000000u), 0x01000000u) is { } slot
            && Chunks(slot).Where(c => c.Id == 0x03000000u).Select(c => c.Data).ElementAtOrDefault(groupIndex) is { } sets
            ? Child(sets, 0x0A010000u) ?? Child(sets, 0x0A000000u)
            : null;

    /// <summary>A chunk = uint32 BE id, int32 BE contents size, contents (children are chunks).</summary>
    internal static byte[]? Child(byte[]? data, uint id) => data is null ? null : Chunks(data).FirstOrDefault(c => c.Id == id).Data;

    internal static IEnumerable<(uint Id, byte[] Data)> Chunks(byte[] b)
    {
        var off = 0;
        while (off + 8 <= b.Length)
        {
            var id   = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(off));
            var size = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(off + 4));
            // A negative size or one running past the buffer ends the walk quietly. Chunks already
            // yielded stand, and later bytes are ignored. Example: a 20-byte buffer whose first
            // size is 12 yields bytes 8..19, and off becomes 20, which ends the loop.
            if (size < 0 || size > b.Length - off - 8)
            {
                yield break;
            }
            // The range copies the contents, so the callers' arrays never alias the source.
            yield return (id, b[(off + 8)..(off + 8 + size)]);
            off += 8 + size;
        }
    }
}
