// Parser for the PCG program span: a 186-byte header, then 179-byte oscillators
// with two 12-byte layers each, and a big-endian multisample Number at +8..+9.
namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// Reader for PCG program blocks: a fixed header, contiguous 179-byte oscillators,
/// and two 12-byte layer slots per oscillator.
/// </summary>
public static class PcgProgramLayout
{
    /// <summary>Fixed program-block header length.</summary>
    public const int HeaderLength = 0xBA;
    /// <summary>
    /// Length of every oscillator record.
    /// </summary>
    public const int OscillatorLength = 0xB3;
    /// <summary>Layer-slot length: an 8-byte Id, a BE Number and two raw bytes.</summary>
    public const int LayerLength = 0x0C;
    /// <summary>
    /// The PCG program block type.
    /// </summary>
    public const uint ProgramBlockType = 0x10010038;

    /// <summary>
    /// Parse a span shaped as a header followed by contiguous 179-byte records. Each
    /// record starts with two 12-byte layer slots
    /// (<c>Id(8)</c> + BE <c>Number(2)</c> + two raw bytes). The Number is read big-endian.
    /// </summary>
    /// <remarks>
    /// Returns the layer table as <see cref="OscillatorLayer"/>s in record order. If
    /// the span doesn't align with the layout, returns <c>false</c> with an empty result rather than
    /// guessing.
    /// </remarks>
    public static bool TryRead(
        ReadOnlySpan<byte> decoded,
        out int oscillatorCount,
        out IReadOnlyList<OscillatorLayer> layers)
    {
        // The outputs are set before any check, so a failed read still returns a count of zero and
        // an empty list.
        oscillatorCount = 0;
        layers = Array.Empty<OscillatorLayer>();

        // A header-only span is rejected, so at least one oscillator is required, and the rest
        // must be whole records. For example, 186 + 2 × 179 = 544 bytes gives two oscillators.
        if (decoded.Length <= HeaderLength || (decoded.Length - HeaderLength) % OscillatorLength != 0)
            return false;

        oscillatorCount = (decoded.Length - HeaderLength) / OscillatorLength;
        var result = new List<OscillatorLayer>(oscillatorCount * 2);
        for (int osc = 0; osc < oscillatorCount; osc++)
        {
            for (int layer = 0; layer < 2; layer++)
            {
                // Both layer slots sit at the start of each oscillator record. For oscillator 1,
                // layer 1, the offset is 186 + 179 + 12 = 377.
                int slot = HeaderLength + OscillatorLength * osc + LayerLength * layer;
                var id = decoded.Slice(slot, 8).ToArray();
                // The high byte comes first, so bytes 0x01, 0x02 give 258.
                ushort number = (ushort)((decoded[slot + 8] << 8) | decoded[slot + 9]);
                var raw = decoded.Slice(slot + 10, 2).ToArray();
                result.Add(new OscillatorLayer(osc, layer, id, number, raw));
            }
        }
        layers = result;
        return true;
    }
}
