/*
 * Edits per-oscillator sound parameters through a fixed table of byte fields. Each field has an
 * offset, a width, an allowed range and a signed flag. Read decodes one field big-endian from an
 * oscillator's bytes. Apply writes range-checked values into a copy of the full data. It then
 * re-parses that copy and rejects the whole edit if the result does not parse or breaks a velocity
 * ordering rule.
 */
using System.Buffers.Binary;
using System.Linq;

namespace TORLEVEX.Core.Format.Sound;

public sealed record Pa700ParameterField(
    string Id,
    string Category,
    string Name,
    int Offset,
    int Width,
    int Minimum,
    int Maximum,
    bool Signed);

public static class Pa700ParameterEdit
{
    /// <summary>
    /// Built once, when the type is first used. Read and Apply look fields up by Id.
    /// </summary>
    public static IReadOnlyList<Pa700ParameterField> Fields { get; } = BuildFields();

    private static IReadOnlyList<Pa700ParameterField> BuildFields()
    {
        // Offsets here count from the start of one oscillator's block, not from the start of the
        // whole data.
        var fields = new List<Pa700ParameterField>
        {
            new("high-level", "Basic", "High level (native word)", 11, 2, 0, 32_768, false),
            new("low-level", "Basic", "Low level (native word)", 26, 2, 0, 32_768, false),
            new("velocity-switch", "Basic", "High / Low velocity switch", 31, 1, 1, 127, false),
            new("velocity-bottom", "Basic", "Velocity bottom", 32, 1, 1, 127, false),
            new("velocity-top", "Basic", "Velocity top", 33, 1, 1, 127, false),
            new("key-bottom", "Basic", "Key bottom (MIDI)", 34, 1, 0, 127, false),
            new("key-top", "Basic", "Key top (MIDI)", 35, 1, 0, 127, false),
            new("transpose", "Pitch", "Transpose (semitones)", 68, 1, -12, 12, true),
            new("fine-tune", "Pitch", "Fine tuning (cents)", 69, 2, -1200, 1200, true),
            new("cutoff", "Filter", "Filter A cutoff", 99, 1, 0, 99, false),
            new("amp-level", "Amp", "Level (native word)", 151, 2, 0, 32_768, false),
            new("amp-velocity", "Amp", "Velocity intensity", 153, 1, 0, 99, false),
            new("scaled-bottom", "Amp", "Scaled velocity bottom", 164, 1, 0, 127, false),
            new("scaled-top", "Amp", "Scaled velocity top", 165, 1, 0, 127, false),
            new("pan", "Amp", "Pan (1 left / 64 centre / 127 right)", 195, 1, 1, 127, false)
        };
        string[] filterStage = ["Start", "Attack", "Break", "Sustain", "Release"];
        // Filter EG levels fall on odd offsets 129, 131, …, 137, with times between them. For
        // example, i = 0 gives level 129 and time 130.
        for (int i = 0; i < 5; i++)
            fields.Add(new($"filter-level-{i}", "Filter EG", filterStage[i] + " level", 129 + i * 2, 1, -99, 99, true));
        string[] stage = ["Attack", "Decay", "Slope", "Release"];
        for (int i = 0; i < 4; i++)
        {
            fields.Add(new($"filter-time-{i}", "Filter EG", stage[i] + " time (native 0–99)", 130 + i * 2, 1, 0, 99, false));
            // Only four amp levels are added, from Start to Sustain, at 166, 168, 170 and 172. The
            // amp times take the odd offsets 167 to 173.
            fields.Add(new($"amp-level-{i}", "Amp EG", filterStage[i] + " level", 166 + i * 2, 1, -99, 99, true));
            fields.Add(new($"amp-time-{i}", "Amp EG", stage[i] + " time (native 0–99)", 167 + i * 2, 1, 0, 99, false));
        }
        return fields.AsReadOnly();
    }

    public static int Read(Pa700SoundParameters parameters, int oscillator, string id)
    {
        // Single throws on an unknown id. It would also throw if two fields shared an Id.
        var field = Fields.Single(f => f.Id == id);
        var data = parameters.OscillatorBytes(oscillator).Span;
        // A signed field reinterprets the raw bits, so 0xFFFF reads as -1.
        if (field.Width == 2) return field.Signed ? BinaryPrimitives.ReadInt16BigEndian(data.Slice(field.Offset, 2)) : BinaryPrimitives.ReadUInt16BigEndian(data.Slice(field.Offset, 2));
        return field.Signed ? unchecked((sbyte)data[field.Offset]) : data[field.Offset];
    }

    public static byte[] Apply(Pa700SoundParameters parameters, int oscillator, IReadOnlyDictionary<string, int> values)
    {
        parameters.OscillatorBytes(oscillator);
        var data = parameters.CopyOriginalData();
        foreach (var pair in values)
        {
            var field = Fields.SingleOrDefault(f => f.Id == pair.Key) ?? throw new ArgumentException("Unsupported native parameter.");
            if (pair.Value < field.Minimum || pair.Value > field.Maximum) throw new ArgumentOutOfRangeException(pair.Key, $"Use {field.Minimum}–{field.Maximum}.");
            // Oscillator blocks are 198 bytes long and start at byte 313. For example, fine-tune
            // on oscillator 2 is at 313 + 198 + 69 = 580.
            int at = 313 + (oscillator - 1) * 198 + field.Offset;
            // Negative values are stored in two's complement. For example, -1200 becomes 0xFB50,
            // and a one-byte -99 becomes 0x9D.
            if (field.Width == 2) BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(at, 2), unchecked((ushort)pair.Value));
            else data[at] = unchecked((byte)pair.Value);
        }
        // Each field's own bounds cannot catch ScaledVelocityBottom being above ScaledVelocityTop.
        // That rule, and whether the data parses at all, are checked on the edited copy after
        // every value is written.
        if (!Pa700SoundParameters.TryRead(0x10050038u, data, out var updated) || updated.Oscillators.Any(o => o.ScaledVelocityBottom > o.ScaledVelocityTop)) throw new InvalidDataException("Native key/velocity ranges or parameter values are invalid.");
        return data;
    }
}
