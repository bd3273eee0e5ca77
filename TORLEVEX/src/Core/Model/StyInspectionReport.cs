/*
 * Holds the overall verdict and per-check rows of one inspection. Rows can be looked up by ID
 * without regard to case, and a Mandatory row is preferred when an ID appears more than once. The
 * whole report renders as plain text whose header names the same columns that CheckRow.FormatRow
 * pads.
 */
namespace TORLEVEX.Core.Model;

/// <summary>検査の総合判定と各行の結果。</summary>
public record StyInspectionReport(
    string FilePath,
    long FileSize,
    string Sha256,
    DateTime InspectedAt,
    string InspectorVersion,
    string OverallStatus,
    string ScopeNote,
    IReadOnlyList<CheckRow> Rows)
{
    /// <summary>総合判定が「観測構造に一致」。</summary>
    public bool IsMatch => OverallStatus == "MATCHES OBSERVED STRUCTURE";

    /// <summary>総合判定が「観測構造に不一致」。</summary>
    public bool IsNoMatch => OverallStatus == "DOES NOT MATCH OBSERVED STRUCTURE";

    /// <summary>総合判定が「不完全」。</summary>
    public bool IsIncomplete => OverallStatus == "INCOMPLETE";

    /// <summary>行を ID で引く（MANDATORY を優先）。無ければ null。</summary>
    public CheckRow? GetRow(string id) =>
        Rows.FirstOrDefault(r => r.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && r.Class == CheckClass.Mandatory) ??
        Rows.FirstOrDefault(r => r.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>該当行の結果。無ければ null。</summary>
    public CheckResult? GetResult(string id) => GetRow(id)?.Result;

    /// <summary>テキストレポートへ整形する。</summary>
    public string ToTextReport()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"File: {FilePath}");
        // A negative size prints UNKNOWN; otherwise digits are grouped, e.g. 1234567 becomes
        // 1,234,567 bytes, with the separator taken from the current culture.
        string sizeStr = FileSize >= 0 ? $"{FileSize:#,##0} bytes" : "UNKNOWN";
        // The timestamp is printed as stored, with no time-zone conversion.
        sb.AppendLine($"Size: {sizeStr}   |   SHA-256: {Sha256}   |   Checked: {InspectedAt:yyyy-MM-dd HH:mm:ss}   |   Inspector v{InspectorVersion}");
        sb.AppendLine($"Overall: {OverallStatus}");
        sb.AppendLine();
        sb.AppendLine("ID   CLS  OFFSET     RESULT      EXPECTED | FOUND | NOTE");
        sb.AppendLine(new string('-', 80));
        // Rows print in list order, with no sorting or grouping by class.
        foreach (var row in Rows) sb.AppendLine(row.FormatRow());
        sb.AppendLine();
        sb.AppendLine($"Note: {ScopeNote}");
        return sb.ToString();
    }
}
