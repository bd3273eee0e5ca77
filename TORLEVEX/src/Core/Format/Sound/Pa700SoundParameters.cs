/*
 * Validates and wraps a raw Pa700 program block. TryRead first has Pa700ProgramProfile accept the
 * header. It then range-checks each oscillator's 198-byte block, starting at offset 313, and
 * builds the oscillator objects from it. It keeps its own copy of the input, which the header
 * getters read at fixed offsets, some with fallbacks for short data. SelectSources filters
 * oscillators by their key and velocity windows and picks the high or low sample set at the
 * velocity switch. Import provenance stays unset until SetImportProvenance fills it or it is
 * copied from another imported instance.
 */
using System.Buffers.Binary;

namespace TORLEVEX.Core.Format.Sound;

public sealed class Pa700SoundParameters
{
    /// <summary>
    /// Header bytes are 0–312, and oscillator n occupies 198 bytes at 313 + (n - 1) * 198.
    /// </summary>
    private readonly byte[] _data;
    public bool IsImportedLayout { get; private set; }
    public int UntranslatedRomReferences { get; private set; }
    public int CatalogMappedRomReferences { get; private set; }

    /// <summary>
    /// Besides marking the instance as imported, this overwrites StoredBlockType, so the passed
    /// type replaces the 0x10050038 default.
    /// </summary>
    internal void SetImportProvenance(uint type,
        int unresolved,
        int catalogMapped = 0)
    {
        IsImportedLayout = true;
        StoredBlockType = type;
        UntranslatedRomReferences = unresolved;
        CatalogMappedRomReferences = catalogMapped;
    }

    /// <summary>
    /// When the source was not imported, nothing changes here, including this instance's block type
    /// and counters.
    /// </summary>
    public void CopyImportProvenanceFrom(Pa700SoundParameters source)
    {
        if (source.IsImportedLayout)
            SetImportProvenance(source.StoredBlockType,
                source.UntranslatedRomReferences,
                source.CatalogMappedRomReferences);
    }

    public IReadOnlyList<Pa700OscillatorParameters> Oscillators { get; }
    /// <summary>
    /// Reads a big-endian unsigned 16-bit value at bytes 310–311, giving 0–65535, with no length
    /// fallback unlike the send getters.
    /// </summary>
    public int LegatoMaxTimeMs
        => BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(310, 2));
    public int LegatoMaxRange => _data[312];
    public ReadOnlyMemory<byte> ProgramHeader => _data.AsMemory(0, 313);

    /// <summary>
    /// Falls back to 20 when the data doesn't reach byte 300; otherwise the byte is clamped, so a
    /// stored 200 reads as 127.
    /// </summary>
    public int ReverbSend
        => _data.Length > 300 ? Math.Clamp((int)_data[300], 0, 127) : 20;

    public int ChorusSend
        => _data.Length > 301 ? Math.Clamp((int)_data[301], 0, 127) : 0;

    public int ChorusToReverb
        => _data.Length > 302 ? Math.Clamp((int)_data[302], 0, 127) : 0;

    /// <summary>
    /// Yields 0 when byte 79 (or byte 146 for Fx2Type) lies beyond the data.
    /// </summary>
    public int Fx1Type => _data.Length > 79 ? _data[79] : 0;
    public int Fx2Type => _data.Length > 146 ? _data[146] : 0;
    /// <summary>
    /// Returns a clone, so changes to the result don't reach the bytes the getters read.
    /// </summary>
    public byte[] CopyOriginalData() => (byte[])_data.Clone();
    /// <summary>
    /// Number is 1-based; oscillator 2 maps to 198 bytes starting at 313 + 198 = 511.
    /// </summary>
    public ReadOnlyMemory<byte> OscillatorBytes(int number)
    {
        if (number is < 1 || number > Oscillators.Count)
            throw new ArgumentOutOfRangeException(nameof(number));

        return _data.AsMemory(313 + (number - 1) * 198, 198);
    }

    public uint StoredBlockType { get; private set; }
        = 0x10050038u;

    private Pa700SoundParameters(byte[] data,
        IReadOnlyList<Pa700OscillatorParameters> oscillators)
    {
        _data = data;
        Oscillators = oscillators;
    }

    /// <summary>
    /// Any rejection leaves parameters null and returns false, whether from the profile or from any
    /// single oscillator field out of range.
    /// </summary>
    public static bool TryRead(uint blockType, ReadOnlySpan<byte> data,
        out Pa700SoundParameters? parameters)
    {
        parameters = null;
        if (!Pa700ProgramProfile.TryRead(blockType, data, false, out var profile))
            return false;

        var repeatedOscillators = new List<Pa700OscillatorParameters>();
        foreach (var basic in profile.Oscillators)
        {
            // The oscillator number from the profile picks the slice; data too short for it makes
            // Slice throw rather than return false.
            var block = data.Slice(313 + (basic.Number - 1) * 198, 198);

            // Words at 11, 26 and 151 may be at most 32768, and byte 164 may not exceed byte 165.
            // Byte 68 is read signed and must lie within ±12, so 0xF4 (-12) passes and 0xF3 (-13)
            // fails.
            if (Word(block, 11) > 32768 || Word(block, 26) > 32768 ||
                Word(block, 151) > 32768 || block[195] > 127 ||
                block[164] > block[165] || block[165] > 127 ||
                block[99] > 99 ||
                Signed(block[153]) is < -99 or > 99 ||
                block[147] > 127 || block[149] > 127 || block[184] > 127 ||
                block[186] > 127 ||
                Signed(block[68]) is < -12 or > 12)
                return false;

            // The unsigned bytes must stay within 0–99 and the signed ones within ±99.
            var lowValues = new[] { block[130], block[132], block[134],
                block[136], block[167], block[169], block[171], block[173] };
            var signedValues = new[] { Signed(block[129]), Signed(block[131]),
                Signed(block[133]), Signed(block[135]), Signed(block[137]),
                Signed(block[166]), Signed(block[168]), Signed(block[170]),
                Signed(block[172]) };

            if (lowValues.Any(v => v > 99) ||
                signedValues.Any(v => v < -99 || v > 99))
                return false;

            repeatedOscillators.Add(new Pa700OscillatorParameters(
                basic,
                Word(block, 11),
                Word(block, 26),
                Word(block, 151),
                block[195],
                block[164],
                block[165],
                block[99],
                Signed(block[153]),
                new(Signed(block[129]), Signed(block[131]),
                    Signed(block[133]), Signed(block[135]), Signed(block[137]),
                    block[130], block[132], block[134], block[136]),
                new(Signed(block[166]), Signed(block[168]),
                    Signed(block[170]), Signed(block[172]), block[167],
                    block[169], block[171], block[173]),
                block[184], block[186], Signed(block[185]), Signed(block[187]),
                Signed(block[68])) {
                    // These initializer values, including the signed big-endian 16-bit fine tune
                    // at bytes 69–70, are not range-checked.
                    FineTuneCents = BinaryPrimitives.ReadInt16BigEndian(block[69..71]),
                    DamperMode = block[43],
                    NoNoteOffFrom = block[36],
                    FilterTrim = block[92],
                    FilterResonance = block[93],
                    FilterTrackIntensity = Signed(block[100]),
                    FilterEgIntensity = Signed(block[105]),
                    FilterEgVelocity = Signed(block[106]),
                    FilterTrackLowKey = block[147],
                    FilterTrackHighKey = block[149],
                    FilterTrackLowRamp = Signed(block[148]),
                    FilterTrackHighRamp = Signed(block[150])});
        }

        // ToArray copies the span, so later writes to the caller's buffer don't affect this
        // instance.
        parameters = new(data.ToArray(), repeatedOscillators.AsReadOnly());
        return true;
    }

    /// <summary>
    /// Returns an empty list for a key outside 0–127 or a velocity outside 1–127; otherwise returns
    /// one entry per oscillator whose key and velocity windows both contain the inputs.
    /// </summary>
    public IReadOnlyList<Pa700SelectedSource> SelectSources(int key,
        int velocity)
    {
        if (key is < 0 or > 127 || velocity is < 1 or > 127)
            return Array.Empty<Pa700SelectedSource>();

        var selected = new List<Pa700SelectedSource>();
        foreach (var oscillator in Oscillators)
        {
            var basic = oscillator.Basic;
            if (key < basic.KeyBottom || key > basic.KeyTop ||
                velocity < basic.VelocityBottom ||
                velocity > basic.VelocityTop)
                continue;

            // A velocity equal to the switch counts as high: with switch 64, velocity 64 takes the
            // high bank and 63 the low.
            var high = velocity >= basic.VelocitySwitch;
            selected.Add(new Pa700SelectedSource(oscillator.Number, high,
                high ? basic.HighBank : basic.LowBank,
                high ? basic.HighMultisample : basic.LowMultisample,
                high ? basic.HighRamId : basic.LowRamId,
                high ? oscillator.HighLevelWord : oscillator.LowLevelWord,
                oscillator));
        }

        return selected.AsReadOnly();
    }

    private static int Word(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));

    /// <summary>
    /// Reinterprets the byte as two's complement, so 0xFF gives -1 and 0x80 gives -128.
    /// </summary>
    private static int Signed(byte value) => unchecked((sbyte)value);
}
