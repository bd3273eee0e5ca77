using System.Text;

namespace TORLEVEX.Core.FileViewer;

public static partial class FileInspector
{
    /// <summary>Hex+ASCII lines of 16 bytes: the offset, the bytes in hex, then the printable ASCII ('.' for the rest).</summary>
    private static string FormatDump(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder();
        for (int row = 0; row < data.Length; row += 16)
        {
            var line = data.Slice(row, Math.Min(16, data.Length - row));
            sb.Append(row.ToString("X8")).Append("  ");
            for (int i = 0; i < 16; i++)
                sb.Append(i < line.Length ? line[i].ToString("X2") + " " : "   ");
            sb.Append(' ');
            foreach (byte b in line)
                sb.Append(b is >= 0x20 and < 0x7F ? (char)b : '.');
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
