/*
 * Parses a program block's raw bytes into either melodic oscillator profiles or drum layer
 * profiles, and maps the sources selected for a key and velocity to resource identifiers. TryRead
 * checks the block type tag, then hands off to ReadMelodic or ReadDrums according to the drum
 * flag. Each reader checks sizes, counts and ranges, and returns false with a null profile at the
 * first inconsistency. Multi-byte fields are read as big-endian 16-bit words through Word.
 * Pa700SoundBinding reads its dependencies once, when it is constructed, and then binds sources on
 * each Select call.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORLEVEX.Core.Format.Sound;

public sealed record Pa700ProgramProfile(
    IReadOnlyList<Pa700OscillatorProfile> Oscillators,
    IReadOnlyList<Pa700DrumLayerProfile> DrumLayers,
    int DrumRecordBytes
)
{
    public static bool TryRead(uint blockType, ReadOnlySpan<byte> data, bool drum, out Pa700ProgramProfile? profile)
    {
        profile = null;
        if (blockType != 0x10050038) return false;
        return drum ? ReadDrums(data, out profile) : ReadMelodic(data, out profile);
    }

    private static bool ReadMelodic(ReadOnlySpan<byte> d, out Pa700ProgramProfile? profile)
    {
        profile = null;
        // A melodic block is a 313-byte header followed by 198-byte oscillator records, and 511 is
        // the header plus one record. For example, length 709 gives (709-313)/198 = 2 oscillators,
        // while length 710 fails the remainder check.
        if (d.Length < 511 || (d.Length - 313) % 198 != 0) return false;
        var count = (d.Length - 313) / 198;
        if (count is < 1 or > 24) return false;
        var oscillators = new List<Pa700OscillatorProfile>();
        for (var i = 0; i < count; i++)
        {
            var x = d.Slice(313 + i * 198, 198);
            var velocitySwitch = x[31]; var velocityBottom = x[32]; var velocityTop = x[33]; var keyBottom = x[34]; var keyTop = x[35];
            // A velocity switch of 0 is rejected. The velocity and key ranges must be ordered and stay within 127.
            if (velocitySwitch is < 1 or > 127 || velocityBottom > 127 || velocityTop < velocityBottom || velocityTop > 127 || keyBottom > keyTop || keyTop > 127) return false;
            // Oscillator numbers are 1-based. The first eight bytes and bytes 15 to 22 are kept as
            // hex strings alongside the words read at offsets 8 and 23.
            oscillators.Add(new Pa700OscillatorProfile(i + 1, Word(x, 8), x[10], Convert.ToHexString(x[..8]), Word(x, 23), x[25], Convert.ToHexString(x.Slice(15, 8)), velocitySwitch, velocityBottom, velocityTop, keyBottom, keyTop));
        }
        profile = new Pa700ProgramProfile(oscillators.AsReadOnly(), Array.Empty<Pa700DrumLayerProfile>(), 0);
        return true;
    }

    private static bool ReadDrums(ReadOnlySpan<byte> d, out Pa700ProgramProfile? profile)
    {
        profile = null;
        if (d.Length < 3074) return false;
        var packed = Word(d, 3072);
        var count = packed & 0x7fff;
        // The word at 3072 packs the record count in its low 15 bits and the record size in its
        // top bit. For example, 0x8003 means 3 records of 32 bytes, so the block must be exactly
        // 3074 + 96 = 3170 bytes long.
        var recordSize = (packed & 0x8000) != 0 ? 32 : 24;
        if (count is < 1 or > 1024 || d.Length != 3074 + count * recordSize) return false;
        var layers = new List<Pa700DrumLayerProfile>();
        var total = 0;
        for (var key = 0; key < 128; key++)
        {
            // Each of the 128 keys has a 20-byte map entry starting at offset 512. The entry holds
            // a first-record word, a layer count at byte 4, and up to eight upper velocity bounds
            // from byte 12.
            var map = d.Slice(512 + key * 20, 20);
            int first = Word(map, 0), n = map[4]; int previous = 0;
            // Keys must use consecutive record ranges in key order, so each key's first record
            // must equal the running total of all earlier keys' layers.
            if (first != total || n > 8 || first + n > count) return false;
            for (var j = 0; j < n; j++)
            {
                var upper = map[12 + j];
                var offset = 3074 + (first + j) * recordSize;
                // Upper bounds must strictly rise, and each layer covers previous+1 through upper.
                // For example, bounds 40 and 127 give layers 1..40 and 41..127.
                if (upper <= previous || upper > 127) return false;
                layers.Add(new Pa700DrumLayerProfile(key, j + 1, previous + 1, upper, Word(d, offset + 2), offset, Word(d, offset + 4), d[offset + 8], unchecked((sbyte)d[offset + 9]), map[5], map[10], map[8], d[offset + 21] == 1, Word(d, offset + 12), unchecked((sbyte)d[offset + 6]), unchecked((sbyte)d[offset + 7])));
                previous = upper;
            }
            // A key that has layers must end at velocity 127, so its layers cover every velocity.
            // Keys with no layers pass this check.
            if (n > 0 && previous != 127) return false;
            total += n;
        }
        // The layers summed over all keys must account for every record the packed count declares.
        if (total != count) return false;
        profile = new Pa700ProgramProfile(Array.Empty<Pa700OscillatorProfile>(), layers.AsReadOnly(), recordSize);
        return true;
    }

    private static int Word(ReadOnlySpan<byte> d, int offset) => (int)BinaryPrimitives.ReadUInt16BigEndian(d.Slice(offset, 2));
}

public sealed record Pa700BoundSource(
    Pa700SelectedSource Source,
    string? ResourceId,
    bool Empty
);

public sealed class Pa700SoundBinding
{
    public Pa700SoundParameters Parameters { get; }
    public Pa700SourceDependency[] Dependencies { get; }
    private readonly bool _allowUnresolved;
    public Pa700SoundBinding(Pa700SoundParameters parameters, bool allowUnresolved = false)
    { Parameters = parameters; _allowUnresolved = allowUnresolved; Dependencies = Pa700SourceDependencies.Read(parameters, allowUnresolved); }

    public IReadOnlyList<Pa700BoundSource> Select(int key, int velocity) =>
        Parameters.SelectSources(key, velocity).Select(s =>
        {
            // In bank 0, multisample 0x333 marks an empty source with no resource. Bank 0 values 0
            // to 818 map to a three-digit ROM id, so 7 becomes Pa700/ROM/007.
            if (s.Bank == 0 && s.Multisample == 0x333)
                return new Pa700BoundSource(s, null, true);
            if (s.Bank == 0 && s.Multisample is >= 0 and <= 818)
                return new Pa700BoundSource(s, $"Pa700/ROM/{s.Multisample:D3}", false);
            if (s.Bank == 1)
                return new Pa700BoundSource(s, "SET/RAM/" + s.RamId, false);
            // The temporary recovery preview may retain unresolved references.
            return _allowUnresolved ? new Pa700BoundSource(s, null, false)
                : throw new InvalidDataException("Unsupported oscillator source; no substitute is allowed.");
        }).ToArray();
}

/// <summary>
/// Holds filter envelope values as given. Unlike Pa700AmpEnvelope, it also carries a release level.
/// </summary>
public sealed record Pa700FilterEnvelope(
    int Start,
    int AttackLevel,
    int Break,
    int Sustain,
    int ReleaseLevel,
    int AttackTime,
    int DecayTime,
    int SlopeTime,
    int ReleaseTime
);

public sealed record Pa700AmpEnvelope(
    int Start,
    int AttackLevel,
    int Break,
    int Sustain,
    int AttackTime,
    int DecayTime,
    int SlopeTime,
    int ReleaseTime
);
