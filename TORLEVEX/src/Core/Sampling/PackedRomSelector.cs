using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Sampling;

/// <summary>Generated bank mapping for the 820 original ROM samples.</summary>
public static class PackedRomSelector
{
    /// <summary>Verified factory-template identity embedded in Factory360.</summary>
    public const string TemplateHash =
        "EA29F3A398C7348E801C2FAA5C97F2C7F7A048FC92A701393235A02386F72C00";

    /// <summary>A preset owns either normal MIDI authority or the validated selector contract.</summary>
    public static bool ValidPreset(FactoryPreset p) => p.SelectorVelocity != null
        ? p.Id.StartsWith("pa700-rom-multisample-", StringComparison.Ordinal) &&
            int.TryParse(p.Id["pa700-rom-multisample-".Length..], out int id) && id is >= 0 and <= 818 &&
            p.SelectorVelocity == Velocity(id) && p.Kind == PresetKind.Melodic &&
            p.Msb == 121 && p.Lsb == 64 + (id / 2) / 128 && p.Program == (id / 2) % 128
        : true;

    /// <summary>Even ROM IDs are selected with velocity 127, odd ROM IDs with velocity 126.</summary>
    public static int Velocity(int romId) => romId is < 0 or > 818
        ? throw new ArgumentOutOfRangeException(nameof(romId))
        : romId % 2 == 0 ? 127 : 126;

    /// <summary>Changes only source bank, two source addresses, level, and two dynamic fields.</summary>
    public static byte[] Build(ReadOnlySpan<byte> template, int high, int low)
    {
        // The hash pins the exact template layout that the fixed offsets below depend on. Low may
        // reach 819 because it is the odd partner of the highest even ID 818.
        if (Convert.ToHexString(SHA256.HashData(template)) != TemplateHash ||
            high is < 0 or > 818 || low is < 0 or > 819)
            throw new InvalidDataException("Unverified template or ROM ID.");
        byte[] data = template.ToArray();
        // Copies the 15-byte block at 313 to 328 so the second source starts identical to the
        // first. Offsets 321 and 336 are both 8 bytes into their block.
        template.Slice(313, 15).CopyTo(data.AsSpan(328, 15));
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(321), (ushort)high);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(336), (ushort)low);
        data[344] = 127;
        return data;
    }

    /// <summary>Requires the generated sole-zone selector and rejects any processing/reference drift.</summary>
    public static void Validate(ReadOnlySpan<byte> data, ReadOnlySpan<byte> template, int romId, int velocity)
    {
        // The velocity must match the even/odd rule, so the wrong half of a pair can never be
        // selected.
        if (velocity != Velocity(romId) || data.Length != 511 ||
            !Pa700SoundParameters.TryRead(268763192u, data, out Pa700SoundParameters p))
            throw new InvalidDataException("Invalid packed selector.");
        // Single throws unless note 60 at this velocity selects exactly one source.
        Pa700SelectedSource s = p.SelectSources(60, velocity).Single();
        if (s.Bank != 0 || s.Multisample != romId || s.LevelWord != 32767 ||
            s.Parameters.AmpVelocityIntensity != 0 || s.Parameters.FilterEgVelocity != 0)
            throw new InvalidDataException("Packed selector source or neutral dynamics differs.");
        // Rebuilds from the even/odd pair, for example ID 7 gives 6 and 7, and ID 818 gives 818
        // and 819. Byte equality then proves nothing else differs from the template.
        byte[] expected = Build(template, romId / 2 * 2, Math.Min(819, romId / 2 * 2 + 1));
        if (!data.SequenceEqual(expected))
            throw new InvalidDataException("Packed selector changed processing outside its source addresses.");
    }
}
