/*
 * Turns a completed or partial SetInventoryResult into one report string, either fixed-width plain
 * text or a self-contained HTML page with inline CSS. Both methods read the result in the same
 * order: scan metadata, totals from Summary, then the resource-type and extension tables sorted by
 * total bytes with the largest first, then the duplicate section only when Duplicates is non-null.
 * Only the text report adds a section for scan notices. Neither method writes to disk or changes
 * the result, and the caller decides where the string goes. Labels come from
 * KorgResourceClassifier.GetDisplayName and byte strings from ExplorerItem.FormatBytes, so both
 * outputs share those formats.
 */
using System;
using System.Linq;
using System.Text;
using TORLEVEX.Core.Explorer;
using TORLEVEX.Core.Inventory;

namespace TORLEVEX.Core.Reports;

/// <summary>
/// Generates professional, non-destructive plain-text or HTML reports summarizing
/// the SET folder inventory results, including file counts, extension breakdowns,
/// resource classifications, and lists of confirmed exact duplicates grouped by SHA-256.
/// </summary>
public static class InventoryReportGenerator
{
    /// <summary>
    /// Generates a formatted, detailed, professional plain-text report from the given inventory result.
    /// </summary>
    public static string GenerateTextReport(SetInventoryResult result)
    {
        // A null result throws ArgumentNullException before the builder exists, so a caller never
        // gets a half-built report.
        ArgumentNullException.ThrowIfNull(result);

        var sb = new StringBuilder();

        sb.AppendLine("================================================================================");
        sb.AppendLine("                 KORG SET INVENTORY & DUPLICATE ANALYSIS REPORT                 ");
        sb.AppendLine("================================================================================");
        sb.AppendLine($"Scan Root Path:      {result.RootPath}");
        // ScannedAt is printed as a 24-hour timestamp with no zone marker, so 2:05 PM shows as
        // 14:05:00. Whether that time is local or UTC depends on how the result was filled.
        sb.AppendLine($"Scan Timestamp:      {result.ScannedAt:yyyy-MM-dd HH:mm:ss}");
        // Elapsed is shown in seconds rounded to two decimals, so a TimeSpan of 1.2345 seconds
        // prints as 1.23.
        sb.AppendLine($"Scan Duration:       {result.Elapsed.TotalSeconds:F2} seconds");
        sb.AppendLine($"Completion Status:   {(result.IsCompleted ? "COMPLETED" : "INCOMPLETE / CANCELLED")}");
        // The detail line appears only when a message is present. A null or empty message adds
        // nothing, whether or not the scan completed.
        if (!string.IsNullOrEmpty(result.CancellationOrErrorMessage))
        {
            sb.AppendLine($"Status Detail:       {result.CancellationOrErrorMessage}");
        }
        sb.AppendLine();

        sb.AppendLine("IMPORTANT NOTICE:");
        sb.AppendLine("  Read-Only SET Inventory & Duplicate Analysis: Discovers nested files, observed extensions, and optional SHA-256 duplicate content. Does not modify any files or verify KORG internal semantics or model compatibility.");
        sb.AppendLine();

        // Overall Statistics
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine("INVENTORY TOTALS");
        sb.AppendLine("--------------------------------------------------------------------------------");
        // N0 uses the current culture's group separator and no decimals, so 12345 files prints as
        // 12,345 under an English culture.
        sb.AppendLine($"Total Files Discovered:       {result.Summary.TotalFiles:N0}");
        sb.AppendLine($"Total Discovered Size:        {result.Summary.FormattedTotalBytes}");
        sb.AppendLine($"Total Folders Scanned:        {result.Summary.TotalDirectories:N0}");
        sb.AppendLine($"  - Non-empty Folders:        {result.Summary.NonEmptyDirectoriesCount:N0}");
        sb.AppendLine($"  - Empty Folders:            {result.Summary.EmptyDirectoriesCount:N0}");
        sb.AppendLine($"Unrecognized Files:           {result.Summary.UnrecognizedFilesCount:N0}");
        sb.AppendLine($"Skipped / Notice Locations:   {result.Summary.InaccessibleOrSkippedLocationsCount:N0}");
        sb.AppendLine();

        // Classification Distribution
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine("CLASSIFIED RESOURCE TYPES");
        sb.AppendLine("--------------------------------------------------------------------------------");
        // The header and the rows use the same alignment widths: 32 left-aligned, then 8 and 14
        // right-aligned. A value longer than its width is not cut, so a display name over 32
        // characters pushes the later columns to the right on that row.
        sb.AppendLine($"{"Resource Type",-32} | {"Files",8} | {"Total Size",14}");
        sb.AppendLine(new string('-', 60));
        // Rows are ordered by total bytes, not by file count. OrderByDescending is stable, so
        // types with equal byte totals keep the order in which the distribution enumerates them.
        foreach (var kvp in result.Summary.ResourceTypeDistribution.OrderByDescending(x => x.Value.Bytes))
        {
            // The key is turned into a readable label here, and the raw key never appears in the
            // text output.
            string name = KorgResourceClassifier.GetDisplayName(kvp.Key);
            sb.AppendLine($"{name,-32} | {kvp.Value.Count,8:N0} | {ExplorerItem.FormatBytes(kvp.Value.Bytes),14}");
        }
        sb.AppendLine();

        // Extension Distribution
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine("OBSERVED EXTENSION BREAKDOWN");
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine($"{"Extension",-12} | {"Files",8} | {"Total Size",14}");
        sb.AppendLine(new string('-', 40));
        // Extension rows use the same rule as the resource table, bytes descending. Each key is
        // printed as stored, with whatever case and leading dot the summary holds.
        foreach (var kvp in result.Summary.ExtensionDistribution.OrderByDescending(x => x.Value.Bytes))
        {
            sb.AppendLine($"{kvp.Key,-12} | {kvp.Value.Count,8:N0} | {ExplorerItem.FormatBytes(kvp.Value.Bytes),14}");
        }
        sb.AppendLine();

        // Duplicate Results
        if (result.Duplicates != null)
        {
            // A null Duplicates leaves out the whole section, heading and disclaimer included. An
            // empty Groups list still prints the section and ends it with a "none detected" line.
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine("EXACT DUPLICATE ANALYSIS (SHA-256)");
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine($"Duplicate Groups Found:         {result.Duplicates.Groups.Count:N0}");
            sb.AppendLine($"Total Duplicated Files:         {result.Duplicates.TotalDuplicateFiles:N0}");
            // Reclaimable space is printed twice, once formatted and once as an exact byte count,
            // so the rounded figure can be checked against the raw one.
            sb.AppendLine($"Theoretical Reclaimable Bytes:  {result.Duplicates.FormattedTotalReclaimableBytes} ({result.Duplicates.TotalTheoreticalReclaimableBytes:N0} bytes)");
            sb.AppendLine($"Unstable / Excluded Files:      {result.Duplicates.UnstableOrSkippedFiles:N0}");
            sb.AppendLine();
            sb.AppendLine("DUPLICATE DISCLAIMER:");
            sb.AppendLine("  Exact Duplicate Analysis is based on byte size and SHA-256 streaming hash comparison. Theoretical reclaimable space assumes removing all but one copy per duplicate group. This tool is strictly read-only and never deletes, moves, or merges files. Duplicate files do NOT necessarily imply they are unused, redundant, or safe to remove, as separate KORG sets or banks may reference them independently.");
            sb.AppendLine();

            if (result.Duplicates.Groups.Count > 0)
            {
                // Group numbers start at 1 and follow the order of Duplicates.Groups. The
                // post-increment in the heading produces 1, 2, 3 and so on.
                int groupIndex = 1;
                foreach (var group in result.Duplicates.Groups)
                {
                    sb.AppendLine($"Group #{groupIndex++} — Size: {group.FormattedSize} | SHA-256: {group.Sha256Hash}");
                    // FileCount is shown as the number of copies. The reclaimable figure comes
                    // from the group itself. Under the disclaimer's assumption of keeping one
                    // copy, three copies of a 2 MB file would reclaim 4 MB.
                    sb.AppendLine($"  Theoretical Reclaimable: {group.FormattedReclaimableBytes} ({group.FileCount} copies)");
                    foreach (var file in group.Files)
                    {
                        // Each file is listed by its RelativePath alone. No per-file size is
                        // printed because every file in a group shares the size shown in the group
                        // heading.
                        sb.AppendLine($"    - {file.RelativePath}");
                    }
                    sb.AppendLine();
                }
            }
            else
            {
                sb.AppendLine("No exact duplicate files were detected.");
                sb.AppendLine();
            }
        }

        // Diagnostics
        if (result.Notices.Count > 0)
        {
            // Notices is read without a null check, so the result must supply a non-null
            // collection. This section appears only when that collection has at least one entry.
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine("SCAN NOTICES & SKIPPED LOCATIONS");
            sb.AppendLine("--------------------------------------------------------------------------------");
            foreach (var notice in result.Notices)
            {
                // Each notice takes one line, with the path in brackets followed by the message,
                // in the order the collection yields them.
                sb.AppendLine($"  [{notice.Path}]: {notice.Message}");
            }
            sb.AppendLine();
        }

        sb.AppendLine("================================================================================");
        sb.AppendLine("End of SET Inventory & Duplicate Analysis Report");

        // Every line is written with AppendLine, so the returned string ends with a newline after
        // the closing text.
        return sb.ToString();
    }

    /// <summary>
    /// Generates a formatted, professional HTML report from the given inventory result.
    /// </summary>
    public static string GenerateHtmlReport(SetInventoryResult result)
    {
        // A null result is rejected first. This method uses RootName for the title and heading and
        // shows RootPath only in the Scan Root card.
        ArgumentNullException.ThrowIfNull(result);

        var sb = new StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"utf-8\">");
        sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        // Every string taken from the result goes through WebUtility.HtmlEncode before it enters
        // the markup, so <, > and & in folder names show as text. Numbers and dates formatted in
        // this method are inserted without encoding.
        sb.AppendLine($"  <title>SET Inventory & Duplicates - {System.Net.WebUtility.HtmlEncode(result.RootName)}</title>");
        // The style lines are plain strings, not interpolated ones, so their braces are literal.
        // Moving a line into a $ string would require doubling each brace.
        sb.AppendLine("  <style>");
        sb.AppendLine("    body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; background-color: #121417; color: #E0E3E8; margin: 0; padding: 24px; line-height: 1.5; }");
        sb.AppendLine("    .container { max-width: 1040px; margin: 0 auto; background-color: #1A1D24; border: 1px solid #2E333D; border-radius: 8px; padding: 28px; box-shadow: 0 4px 12px rgba(0,0,0,0.5); }");
        sb.AppendLine("    h1 { margin-top: 0; color: #4FC3F7; font-size: 22px; border-bottom: 1px solid #2E333D; padding-bottom: 12px; }");
        sb.AppendLine("    h2 { color: #81D4FA; font-size: 16px; margin-top: 24px; margin-bottom: 12px; border-bottom: 1px solid #2A303C; padding-bottom: 6px; }");
        sb.AppendLine("    .disclaimer { background-color: #262B36; border-left: 4px solid #FFB74D; padding: 12px 16px; border-radius: 4px; margin-bottom: 20px; font-size: 13px; color: #FFE082; }");
        sb.AppendLine("    .meta-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(210px, 1fr)); gap: 12px; margin-bottom: 24px; }");
        sb.AppendLine("    .meta-card { background: #20242D; padding: 12px; border-radius: 6px; border: 1px solid #2C323E; }");
        sb.AppendLine("    .meta-card .label { font-size: 11px; text-transform: uppercase; color: #8F99A8; margin-bottom: 4px; }");
        sb.AppendLine("    .meta-card .val { font-size: 15px; font-weight: 600; color: #FFFFFF; }");
        sb.AppendLine("    table { width: 100%; border-collapse: collapse; margin-top: 8px; font-size: 13px; }");
        sb.AppendLine("    th { text-align: left; background-color: #232832; color: #A0ABB8; padding: 9px 12px; border: 1px solid #2E333D; font-weight: 600; }");
        sb.AppendLine("    td { padding: 8px 12px; border: 1px solid #282E39; }");
        sb.AppendLine("    tr:nth-child(even) { background-color: #1E222A; }");
        sb.AppendLine("    .mono { font-family: Consolas, 'Courier New', monospace; font-size: 12px; word-break: break-all; }");
        sb.AppendLine("    .group-header { background-color: #262D38; font-weight: bold; color: #81D4FA; }");
        sb.AppendLine("    .footer { margin-top: 28px; font-size: 11px; color: #64748B; text-align: center; border-top: 1px solid #262B36; padding-top: 12px; }");
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("  <div class=\"container\">");

        sb.AppendLine($"    <h1>SET Inventory & Duplicate Report: {System.Net.WebUtility.HtmlEncode(result.RootName)}</h1>");
        sb.AppendLine("    <div class=\"disclaimer\">");
        // The notice is a constant, but it contains an ampersand, so encoding turns it into &amp;
        // and keeps the markup valid.
        sb.AppendLine($"      <strong>Notice:</strong> {System.Net.WebUtility.HtmlEncode("Read-Only SET Inventory & Duplicate Analysis: Discovers nested files, observed extensions, and optional SHA-256 duplicate content. Does not modify any files or verify KORG internal semantics or model compatibility.")}");
        sb.AppendLine("    </div>");

        sb.AppendLine("    <div class=\"meta-grid\">");
        sb.AppendLine($"      <div class=\"meta-card\"><div class=\"label\">Scan Root</div><div class=\"val mono\" style=\"font-size:12px;\">{System.Net.WebUtility.HtmlEncode(result.RootPath)}</div></div>");
        // The status card shows only Completed or Cancelled / Partial with the elapsed seconds.
        // The cancellation or error message is not written into the HTML.
        sb.AppendLine($"      <div class=\"meta-card\"><div class=\"label\">Status</div><div class=\"val\">{(result.IsCompleted ? "Completed" : "Cancelled / Partial")} ({result.Elapsed.TotalSeconds:F2}s)</div></div>");
        sb.AppendLine($"      <div class=\"meta-card\"><div class=\"label\">Total Files</div><div class=\"val\">{result.Summary.TotalFiles:N0} ({result.Summary.FormattedTotalBytes})</div></div>");
        sb.AppendLine($"      <div class=\"meta-card\"><div class=\"label\">Folders Scanned</div><div class=\"val\">{result.Summary.TotalDirectories:N0} ({result.Summary.EmptyDirectoriesCount} empty)</div></div>");
        // The two duplicate cards are emitted only when duplicate results exist. The grid's
        // auto-fit columns close up the space when they are absent.
        if (result.Duplicates != null)
        {
            sb.AppendLine($"      <div class=\"meta-card\"><div class=\"label\">Duplicate Groups</div><div class=\"val\">{result.Duplicates.Groups.Count:N0} groups ({result.Duplicates.TotalDuplicateFiles:N0} files)</div></div>");
            sb.AppendLine($"      <div class=\"meta-card\"><div class=\"label\">Theoretical Reclaimable</div><div class=\"val\">{System.Net.WebUtility.HtmlEncode(result.Duplicates.FormattedTotalReclaimableBytes)}</div></div>");
        }
        sb.AppendLine("    </div>");

        // Classified Resource Distribution Table
        sb.AppendLine("    <h2>Classified Resource Types</h2>");
        sb.AppendLine("    <table>");
        sb.AppendLine("      <thead><tr><th>Resource Classification</th><th>File Count</th><th>Observed Size</th></tr></thead>");
        sb.AppendLine("      <tbody>");
        // The sort is the same as in the text report, so both formats list resource types in the
        // same order for the same result.
        foreach (var kvp in result.Summary.ResourceTypeDistribution.OrderByDescending(x => x.Value.Bytes))
        {
            sb.AppendLine("        <tr>");
            sb.AppendLine($"          <td><strong>{System.Net.WebUtility.HtmlEncode(KorgResourceClassifier.GetDisplayName(kvp.Key))}</strong></td>");
            sb.AppendLine($"          <td>{kvp.Value.Count:N0}</td>");
            sb.AppendLine($"          <td>{System.Net.WebUtility.HtmlEncode(ExplorerItem.FormatBytes(kvp.Value.Bytes))}</td>");
            sb.AppendLine("        </tr>");
        }
        sb.AppendLine("      </tbody>");
        sb.AppendLine("    </table>");

        // Extension Breakdown Table
        sb.AppendLine("    <h2>Observed Extension Distribution</h2>");
        sb.AppendLine("    <table>");
        sb.AppendLine("      <thead><tr><th>Extension</th><th>File Count</th><th>Observed Size</th></tr></thead>");
        sb.AppendLine("      <tbody>");
        foreach (var kvp in result.Summary.ExtensionDistribution.OrderByDescending(x => x.Value.Bytes))
        {
            sb.AppendLine("        <tr>");
            // Extension keys are encoded like every other string taken from the result.
            sb.AppendLine($"          <td><strong>{System.Net.WebUtility.HtmlEncode(kvp.Key)}</strong></td>");
            sb.AppendLine($"          <td>{kvp.Value.Count:N0}</td>");
            sb.AppendLine($"          <td>{System.Net.WebUtility.HtmlEncode(ExplorerItem.FormatBytes(kvp.Value.Bytes))}</td>");
            sb.AppendLine("        </tr>");
        }
        sb.AppendLine("      </tbody>");
        sb.AppendLine("    </table>");

        // Duplicates Section
        if (result.Duplicates != null)
        {
            sb.AppendLine("    <h2>Exact Duplicate Groups (SHA-256)</h2>");
            sb.AppendLine("    <div class=\"disclaimer\">");
            sb.AppendLine($"      <strong>Notice:</strong> {System.Net.WebUtility.HtmlEncode("Exact Duplicate Analysis is based on byte size and SHA-256 streaming hash comparison. Theoretical reclaimable space assumes removing all but one copy per duplicate group. This tool is strictly read-only and never deletes, moves, or merges files. Duplicate files do NOT necessarily imply they are unused, redundant, or safe to remove, as separate KORG sets or banks may reference them independently.")}");
            sb.AppendLine("    </div>");

            // An empty group list gets a paragraph instead of an empty table. The disclaimer above
            // is emitted in both cases.
            if (result.Duplicates.Groups.Count == 0)
            {
                sb.AppendLine("    <p>No exact duplicate files were detected.</p>");
            }
            else
            {
                sb.AppendLine("    <table>");
                sb.AppendLine("      <thead><tr><th>Group / File Path</th><th>Size</th><th>Theoretical Reclaimable</th></tr></thead>");
                sb.AppendLine("      <tbody>");

                int groupIndex = 1;
                foreach (var group in result.Duplicates.Groups)
                {
                    // Each group is one highlighted header row followed by one row per file. The
                    // file rows use colspan 3, so the path spans the full table width.
                    sb.AppendLine("        <tr class=\"group-header\">");
                    sb.AppendLine($"          <td>Group #{groupIndex++} (SHA-256: <span class=\"mono\">{System.Net.WebUtility.HtmlEncode(group.Sha256Hash)}</span>)</td>");
                    // Size is per copy, hence "each". The third column holds the group's
                    // reclaimable total.
                    sb.AppendLine($"          <td>{System.Net.WebUtility.HtmlEncode(group.FormattedSize)} each</td>");
                    sb.AppendLine($"          <td>{System.Net.WebUtility.HtmlEncode(group.FormattedReclaimableBytes)}</td>");
                    sb.AppendLine("        </tr>");

                    foreach (var file in group.Files)
                    {
                        sb.AppendLine("        <tr>");
                        // &bull; is written as a literal entity and left unencoded, while the path
                        // beside it is encoded. Encoding the entity would display its raw text
                        // instead of a bullet.
                        sb.AppendLine($"          <td colspan=\"3\" class=\"mono\" style=\"padding-left: 28px;\">&bull; {System.Net.WebUtility.HtmlEncode(file.RelativePath)}</td>");
                        sb.AppendLine("        </tr>");
                    }
                }

                sb.AppendLine("      </tbody>");
                sb.AppendLine("    </table>");
            }
        }

        // The footer is fixed markup with a pre-written entity and no interpolated data, so it is
        // appended without encoding.
        sb.AppendLine("    <div class=\"footer\">Generated by KORGSETStudio Inventory & Duplicate Analyzer &bull; Strictly Read-Only Analysis</div>");
        sb.AppendLine("  </div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        // The result is one complete HTML document with inline styles and no external resources,
        // so it can be saved as a single file.
        return sb.ToString();
    }
}
