using System.Text;
using TORLEVEX.Core.Format.Codec;

namespace TORLEVEX.Core.Format.Conversion;

public static partial class StyleTrackParams
{
    // per-track settings of a style track: key range and NTT/NTR from the element records, wrap degree and
    // key-range flag from the musical or flat header
    public static ClipTrackParams ForStyle(byte[]? records, byte[] elementHeader, byte[]? musicalHeader, int track, List<string>? warnings, byte[]? flatHeader = null)
    {
        var keyRange = KeyRange(records, track);
        var nttNtr = NttNtr(records, elementHeader, track, warnings);
        // Style tracks never carry a retrigger mode or tension.
        var (wrap, keyRangeOn) = WrapAndKeyRange(musicalHeader, track, flatHeader);
        return new ClipTrackParams(KeyLow: keyRange?.Lo, KeyHigh: keyRange?.Hi, KeyRange: keyRangeOn,
            Wrap: wrap, Ntt: nttNtr?.Ntt, Ntr: nttNtr?.Ntr, ReTrigger: null, Tension: null);
    }

    // per-track settings of a pad track: the key range always on, its bounds and NTT/NTR as for styles;
    // wrap (byte 6), retrigger mode (byte 1, low 2 bits) and tension (byte 2, bit 0) from the head+tail block
    // when it holds at least 7 bytes
    public static ClipTrackParams ForPad(byte[]? records, byte[] elementHeader, byte[] headTail, int track, List<string>? warnings)
    {
        var keyRange = KeyRange(records, track);
        var nttNtr = NttNtr(records, elementHeader, track, warnings);
        // Byte 6 is the highest one read, so 7 bytes are needed.
        var headTailOk = headTail.Length >= 7;
        // no head+tail block → no value rather than an invented one
        int? reTrigger = headTailOk ? headTail[1] & 3 : null;
        return new ClipTrackParams(KeyLow: keyRange?.Lo, KeyHigh: keyRange?.Hi,
            KeyRange: true,
            Wrap: headTailOk ? headTail[6] : null, Ntt: nttNtr?.Ntt, Ntr: nttNtr?.Ntr,
            ReTrigger: reTrigger,
            Tension: headTailOk ? (headTail[2] & 1) == 1 : null);
    }

    // the per-track settings as XML: one element per set value in a fixed order; nothing for drum tracks
    public static string Xml(string patternType, ClipTrackParams? p)
    {
        // Drum tracks write nothing, even when parameters are set.
        if (patternType == "Drum" || p is null) return "";
        var sb = new StringBuilder();
        static void B(string name, string attr, object? value, ref StringBuilder sb)
        {
            // Booleans are spelled lowercase here, since interpolation alone would give "True" and
            // "False".
            if (value is not null) sb.Append($"<{name} {attr}=\"{(value is true ? "true" : value is false ? "false" : value)}\"/>");
        }
        B("ReTrigger", "mode", p.ReTrigger, ref sb);
        // False and null both write nothing.
        if (p.KeyRange == true) sb.Append("""<KeyRange enabled="true"/>""");
        B("KeyLow", "value", p.KeyLow, ref sb);
        B("KeyHigh", "value", p.KeyHigh, ref sb);
        B("WrapAroundDegree", "value", p.Wrap, ref sb);
        B("NTT", "value", p.Ntt, ref sb);
        B("NTR", "value", p.Ntr, ref sb);
        // Tension is dropped for every other pattern type, even when set.
        if (patternType is "Accompaniment" or "Guitar") B("Tension", "enabled", p.Tension, ref sb);
        // the guitar string defaults, for guitar tracks only
        if (patternType == "Guitar") sb.Append("""<StringHigh value="0"/><StringLow value="4"/>""");
        return sb.ToString();
    }
}
