using System.Buffers.Binary;
using System.Text;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.Core.Format.Engine;

/// <summary>Writes a multisample table back into the decoded form <see cref="KmpMultisampleTable.Read"/> reads.</summary>
public static class KmpManagerCore
{
    /// <summary>
    /// The decoded table: five big-endian u16 (<paramref name="header0"/>, then the four record counts), then the
    /// primary samples, drum samples, zones and multisamples at the strides of the sub type page. Records keep
    /// their raw bytes; a zone's sample index and a multisample's name, zone reference, key map, zone count,
    /// flags and id are written from the record's fields.
    /// </summary>
    public static byte[] BuildDecodedPayload(IReadOnlyList<KmpPrimarySample> primaries, IReadOnlyList<KmpDrumSample> drums,
        IReadOnlyList<KmpZone> zones, IReadOnlyList<KmpMultisample> multisamples, byte subType1, byte subType2, int header0)
    {
        var (ps, ds, zs, ms) = KmpMultisampleTable.GetStrides(subType1, subType2);
        var d = new byte[10 + primaries.Count * ps + drums.Count * ds + zones.Count * zs + multisamples.Count * ms];
        int at = 0;
        foreach (int v in new[] { header0, primaries.Count, drums.Count, zones.Count, multisamples.Count })
        {
            BinaryPrimitives.WriteUInt16BigEndian(d.AsSpan(at), (ushort)v);
            at += 2;
        }
        foreach (var p in primaries) at = Put(d, at, p.Raw, ps);
        foreach (var k in drums) at = Put(d, at, k.Raw, ds);
        foreach (var z in zones)
        {
            Put(d, at, z.Raw, zs);
            BinaryPrimitives.WriteUInt16BigEndian(d.AsSpan(at), (ushort)z.SampleIndex);
            at += zs;
        }
        foreach (var m in multisamples)
        {
            var r = d.AsSpan(at, ms);
            Put(d, at, m.Raw, ms);
            r[1] = m.LeadByte;
            r.Slice(2, 16).Clear();
            Encoding.Latin1.GetBytes(m.Name.Length > 16 ? m.Name[..16] : m.Name).CopyTo(r[2..]);
            if (ms == 166)
            {
                Fit(m.Params, r.Slice(18, 10));
                BinaryPrimitives.WriteUInt16BigEndian(r[26..], (ushort)m.FirstZone);
                Fit(m.KeyMap, r.Slice(28, 128));
                r[156] = (byte)m.ZoneCount;
                r[157] = m.Flags;
                Fit(m.MultisampleId, r.Slice(158, 8));
            }
            else if (ms >= 156)
            {
                Fit(m.Params, r.Slice(16, 4));
                BinaryPrimitives.WriteUInt16BigEndian(r[18..], (ushort)m.FirstZone);
                Fit(m.KeyMap, r.Slice(20, 128));
                Fit(m.MultisampleId, r.Slice(148, 8));
            }
            else
                Fit(m.MultisampleId, r[(ms - 8)..]);
            at += ms;
        }
        return d;
    }

    private static int Put(byte[] d, int at, byte[]? raw, int stride)
    {
        if (raw is not null) Fit(raw, d.AsSpan(at, stride));
        return at + stride;
    }

    /// <summary>Copies as much of <paramref name="src"/> as fits; a shorter source leaves the rest as it is.</summary>
    private static void Fit(byte[]? src, Span<byte> dst)
    {
        if (src is not null) src.AsSpan(0, Math.Min(src.Length, dst.Length)).CopyTo(dst);
    }
}
