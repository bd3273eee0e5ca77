/*
 * Builds an edited copy of a PA700 user Sound bank and returns it as bytes; it does not write the
 * file. Both builders first check that the source can be edited and that the layout is native.
 * They then change a copy of the sound's original parameter bytes and check the result by parsing
 * it again. SaveBank confirms the file on disk still matches the stored SHA-256 hash. It then puts
 * the new bytes into the container item of kind 4 at the source slot and serializes the container.
 * Finally it parses that output back and compares the decoded item with the new bytes.
 */
namespace TORLEVEX.App.Editing;

public static class UserOscillatorEdit
{
    /// <summary>
    /// Every condition must hold: the sound is not factory, the model is PA700 (case-insensitive),
    /// the category is exactly "Sound", MSB is 121, LSB is 64–67, and the file name is USER01.PCG
    /// through USER04.PCG.
    /// </summary>
    public static bool CanEdit(EditorSource source) =>
        !source.Factory && source.Model.Equals("PA700", StringComparison.OrdinalIgnoreCase) &&
        source.Category == "Sound" && source.Msb == 121 && source.Lsb is >= 64 and <= 67 &&
        Enumerable.Range(1, 4).Any(n => Path.GetFileName(source.File).Equals($"USER{n:D2}.PCG", StringComparison.OrdinalIgnoreCase));

    public static byte[] BuildBank(MixerDocument document, int oscillator, bool high, bool ram, int multisample, string ramId = "")
    {
        if (!CanEdit(document.Source))
        {
            throw new InvalidOperationException("Factory sounds are read-only. Copy to a User Sound bank first.");
        }
        var parameters = document.SoundParameters ?? throw new InvalidDataException("Unsupported Sound layout.");
        if (parameters.IsImportedLayout)
        {
            throw new InvalidDataException("This imported layout is adapted for playback. Export a native Pa700 Write Sound copy before editing its bank.");
        }
        // Oscillators are numbered from 1. A multisample can be up to 819 in ROM or up to 65535 in
        // RAM, so it always fits the 16-bit field written below.
        if (oscillator < 1 || oscillator > parameters.Oscillators.Count || multisample < 0 || multisample > (ram ? 65535 : 819))
        {
            throw new ArgumentOutOfRangeException(nameof(multisample));
        }
        // A ROM assignment stores eight zero bytes as its ID. A RAM assignment needs ramId as hex
        // that decodes to exactly eight bytes, and Convert.FromHexString throws on text that is
        // not valid hex.
        var id = ram ? Convert.FromHexString(ramId) : new byte[8];
        if (id.Length != 8)
        {
            throw new InvalidDataException("RAM requires its eight-byte multisample ID.");
        }
        if (ram)
        {
            // The RAM ID must be present in MULTISMP/RAM.KMP under the SET root, and its ordinal
            // must equal the requested multisample number.
            var table = TORLEVEX.Core.Format.Sound.KmpMultisampleTable.LoadFromKmpFile(Path.Combine(document.Source.SetRoot, "MULTISMP", "RAM.KMP"));
            var match = table?.FindById(id);
            if (match is null || match.Ordinal != multisample)
            {
                throw new InvalidDataException("RAM number and ID must match an existing multisample in this SET.");
            }
        }
        if (CaptureHash(document.Source.File) != document.SourceHash)
        {
            throw new IOException("Source bank changed; reload before editing.");
        }
        var data = parameters.CopyOriginalData();
        // Each oscillator takes 198 bytes starting at byte 313, and the low slot is 15 bytes after
        // the high slot. For example, oscillator 2 low gives 313+198+15=526: the ID sits at
        // 526–533, the big-endian number at 534–535 and the RAM flag at 536.
        var offset = 313 + (oscillator - 1) * 198 + (high ? 0 : 15);
        id.CopyTo(data, offset);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(offset + 8), checked((ushort)multisample));
        data[offset + 10] = (byte)(ram ? 1 : 0);
        // The parsed result is discarded here; parsing only confirms that the edited bytes still
        // form a readable definition.
        if (!TORLEVEX.Core.Format.Sound.Pa700SoundParameters.TryRead(0x10050038, data, out _))
        {
            throw new InvalidDataException("Edited definition failed validation.");
        }
        return SaveBank(document, data);
    }

    public static byte[] BuildParameterBank(MixerDocument document, int oscillator, IReadOnlyDictionary<string, int> values) =>
        BuildParameterBank(document, new Dictionary<int, IReadOnlyDictionary<string, int>>
        {
            [oscillator] = values
        });

    public static byte[] BuildParameterBank(MixerDocument document, IReadOnlyDictionary<int, IReadOnlyDictionary<string, int>> changes)
    {
        if (!CanEdit(document.Source))
        {
            throw new InvalidOperationException("Factory sounds are read-only. Copy to a User bank first.");
        }
        var parameters = document.SoundParameters ?? throw new InvalidDataException("Unsupported Sound layout.");
        if (parameters.IsImportedLayout)
        {
            throw new InvalidDataException("This imported layout is adapted for playback. Export a native Pa700 Write Sound copy before editing its bank.");
        }
        var data = parameters.CopyOriginalData();
        // Each change is applied to the parameters parsed from the previous result, so later
        // changes build on earlier ones. If there are no changes, the unmodified copy is saved.
        foreach (var change in changes)
        {
            data = TORLEVEX.Core.Format.Sound.Pa700ParameterEdit.Apply(parameters, change.Key, change.Value);
            if (!TORLEVEX.Core.Format.Sound.Pa700SoundParameters.TryRead(0x10050038, data, out var edited) || edited is null)
            {
                throw new InvalidDataException("Edited native parameters failed validation.");
            }
            parameters = edited;
        }
        return SaveBank(document, data);
    }

    private static byte[] SaveBank(MixerDocument document, byte[] data)
    {
        if (CaptureHash(document.Source.File) != document.SourceHash)
        {
            throw new IOException("Source bank changed; reload before editing.");
        }
        var korf = TORLEVEX.Core.Format.Korf.KorfDocument.Load(document.Source.File);
        // If no kind-4 item has this slot, FindIndex returns -1 and the indexer below throws.
        var index = korf.Items.FindIndex(i => i.Kind == 4 && i.Slot == document.Source.Slot);
        korf.Items[index] = korf.Items[index].WithContent(data);
        var output = korf.Save();
        var roundTrip = TORLEVEX.Core.Format.Korf.KorfDocument.Parse(output);
        // Single throws unless exactly one kind-4 item has the slot. The decoded bytes must match
        // data byte for byte.
        if (!roundTrip.Items.Single(i => i.Kind == 4 && i.Slot == document.Source.Slot).Decode().SequenceEqual(data))
        {
            throw new InvalidDataException("Native bank round-trip failed.");
        }
        return output;
    }

    /// <summary>
    /// Hashes the whole file with SHA-256 and returns uppercase hex, so any change to any byte
    /// makes the comparison with SourceHash fail.
    /// </summary>
    private static string CaptureHash(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
}
