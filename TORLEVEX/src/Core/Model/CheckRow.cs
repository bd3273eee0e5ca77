/*
 * Holds one check's outcome and renders it as a fixed-width terminal line.
 */
namespace TORLEVEX.Core.Model;

/// <summary>検査1項目の結果。</summary>
public record CheckRow(
    string Id,
    CheckClass Class,
    long? Offset,
    string Expected,
    string Found,
    CheckResult Result,
    string Note = "")
{
    /// <summary>ターミナル向けの1行整形。</summary>
    public string FormatRow()
    {
        // Null or negative offsets print as "-"; otherwise the offset prints as eight hex digits,
        // e.g. 26 gives 0x0000001A.
        string off = Offset.HasValue && Offset.Value >= 0 ? $"0x{Offset.Value:X8}" : "-";
        // Any class other than Mandatory is labelled INFO.
        string cls = Class == CheckClass.Mandatory ? "MAND" : "INFO";
        string res = Result.ToDisplayText();
        // Left-aligned padding of 5, 5, 11 and 12 lines the fields up under the report header.
        string line = $"{Id,-5}{cls,-5}{off,-11}{res,-12}exp: {Expected}  |  found: {Found}";
        if (!string.IsNullOrEmpty(Note)) line += "  |  " + Note;
        return line;
    }

    public override string ToString() => FormatRow();
}
