using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TORLEVEX.Core.Format.Conversion;

/// <summary>
/// Escaping Korg file/folder names into valid file/folder names and back.
/// </summary>
public static class SolmerexNames
{
    /// <summary>
    /// Windows-reserved file-name characters and <c>%</c> itself.
    /// </summary>
    private static bool NeedsEscape(char c) => c is '"' or '%' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|';

    /// <summary>Escapes a bare file stem: <c>%NN</c> (two hex digits of the character's code) for <see cref="NeedsEscape"/> characters, <c>_</c> for control characters, empty/blank input → <c>"Unnamed"</c>.</summary>
    public static string EscapeFileStem(string rawName)
    {
        var name = (rawName ?? string.Empty).Trim();
        if (name.Length is 0)
        {
            return "Unnamed";
        }
        var sb = new StringBuilder(name.Length + 8);
        foreach (var c in name)
        {
            if (NeedsEscape(c))
            {
                // '%' is escaped as well, so Unescape can restore the name. All escaped characters
                // are ASCII, so there are always two digits. Example: ':' becomes "%3A".
                sb.Append('%').Append(((int)c).ToString("X2"));
            }
            else if (c < 0x20)
            {
                // Control characters become '_' and are not restored by Unescape.
                sb.Append('_');
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.Length > 0 ? sb.ToString() : "Unnamed";
    }

    /// <summary>Escapes a bank folder name: trailing dots are removed, then <see cref="EscapeFileStem"/>; empty/blank input → <c>"Bank"</c>.</summary>
    public static string EscapeFolderName(string rawName)
    {
        // Trailing dots are removed first, so "..." falls back to "Bank".
        var name = (rawName ?? string.Empty).Trim().TrimEnd('.');
        return name.Length > 0 ? EscapeFileStem(name) : "Bank";
    }

    /// <summary>
    /// Escapes <paramref name="rawName"/> and, while its lower-cased stem is already in <paramref name="usedLower"/>, escapes it again with an incrementing <c>(n)</c> suffix; returns the stem used and records it.
    /// </summary>
    public static string UniqueFileStem(string rawName, HashSet<string> usedLower)
    {
        var baseRaw = string.IsNullOrWhiteSpace(rawName) ? "Unnamed" : rawName;
        var name    = EscapeFileStem(baseRaw);
        // The comparison is case-insensitive, so stems differing only in case never share a name.
        // The suffix goes on the raw name before escaping. Example: if "A" is taken, the next
        // tries are "A(1)", then "A(2)".
        for (var i = 1; !usedLower.Add(name.ToLowerInvariant()); i++)
        {
            name = EscapeFileStem($"{baseRaw}({i})");
        }
        return name;
    }

    /// <summary>Turns <c>%NN</c> escapes back into their characters; anything else stays as-is.</summary>
    public static string Unescape(string escaped)
    {
        if (string.IsNullOrEmpty(escaped) || !escaped.Contains('%'))
        {
            return escaped ?? string.Empty;
        }
        var sb = new StringBuilder(escaped.Length);
        for (var i = 0; i < escaped.Length; i++)
        {
            // Lower-case hex is also accepted. A '%' without two following characters is kept
            // literally.
            if (escaped[i] is '%' && i + 2 < escaped.Length && int.TryParse(escaped.AsSpan(i + 1, 2), NumberStyles.HexNumber, null, out var code))
            {
                sb.Append((char)code);
                i += 2;
            }
            else
            {
                sb.Append(escaped[i]);
            }
        }
        return sb.ToString();
    }
}
