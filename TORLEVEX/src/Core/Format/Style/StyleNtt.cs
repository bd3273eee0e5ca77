/*
 * Returns the third item NativeStyleSettings.Musical gives for 0x09020100.
 */
namespace TORLEVEX.Core.Format.Style;

public static class StyleNtt
{
    public static byte[] Read(ReadOnlySpan<byte> decoded) => NativeStyleSettings.Musical(0x09020100, decoded).Item3;
}
