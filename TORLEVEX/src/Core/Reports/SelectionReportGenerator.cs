/*
 * Builds a plain-text or HTML report about a list of ExplorerItem entries and the directory they
 * were selected in. Both methods compute the same three figures: folder count, file count and a
 * byte total over files only. They then render a summary followed by one entry per item, in list
 * order. The generation time comes from DateTime.Now at the call, not from the items, and the
 * caller receives the whole report as a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TORLEVEX.Core.Explorer;

namespace TORLEVEX.Core.Reports;

/// <summary>
/// Exports professional plain-text and HTML reports summarizing selected filesystem items.
/// </summary>
public static class SelectionReportGenerator
{
    /// <summary>
    /// Generates a formatted, professional plain-text report of the given selected items.
    /// </summary>
    public static string GenerateTextReport(IReadOnlyList<ExplorerItem> items, string currentDirectory)
    {
        // Only items is null-checked. A null currentDirectory prints as an empty value because
        // interpolation turns null into an empty string.
        ArgumentNullException.ThrowIfNull(items);

        var sb = new StringBuilder();

        sb.AppendLine("================================================================================");
        sb.AppendLine("                   KORGSETSTUDIO - SELECTED ITEMS METADATA REPORT               ");
        sb.AppendLine("================================================================================");
        sb.AppendLine($"Current Directory:   {currentDirectory}");
        sb.AppendLine($"Report Generated At: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Total Items Selected:{items.Count:N0}");

        // An empty list gives 0 folders, 0 files and FormatBytes(0), followed by a table that has
        // only its header.
        int dirCount = items.Count(i => i.IsDirectory);
        int fileCount = items.Count(i => !i.IsDirectory);
        // Directories are left out of the byte total, so their SizeBytes never counts.
        // Enumerable.Sum over long is checked and throws OverflowException if the total passes
        // long.MaxValue.
        long totalBytes = items.Where(i => !i.IsDirectory).Sum(i => i.SizeBytes);

        sb.AppendLine($"Summary:             {dirCount} folder(s), {fileCount} file(s) ({ExplorerItem.FormatBytes(totalBytes)})");
        sb.AppendLine();

        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine($"{"Name",-32} | {"Type",-18} | {"Size",12} | {"Last Modified",-19}");
        sb.AppendLine(new string('-', 88));

        foreach (var item in items)
        {
            // Long names are cut to fit the 32-wide column. A 40-character name keeps its first 29
            // characters plus "...", which is exactly 32. A name of 32 characters or fewer is left
            // intact, and the full name still appears in the details section.
            string name = item.Name.Length > 32 ? item.Name.Substring(0, 29) + "..." : item.Name;
            // The type column follows the same rule at width 18: the first 15 characters plus
            // "...".
            string type = item.TypeName.Length > 18 ? item.TypeName.Substring(0, 15) + "..." : item.TypeName;
            // FormattedSize is used for every row, directories included. Only the details section
            // below substitutes <DIR>.
            string size = item.FormattedSize;
            string date = item.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");

            sb.AppendLine($"{name,-32} | {type,-18} | {size,12} | {date,-19}");
        }
        sb.AppendLine();
        sb.AppendLine("--------------------------------------------------------------------------------");
        sb.AppendLine("FULL ITEM DETAILS");
        sb.AppendLine("--------------------------------------------------------------------------------");

        int idx = 1;
        foreach (var item in items)
        {
            // Numbering starts at 1 and follows list order, which matches the order of the table
            // above.
            sb.AppendLine($"[{idx++}] {item.Name}");
            sb.AppendLine($"     Path:          {item.FullPath}");
            sb.AppendLine($"     Type:          {item.TypeName}");
            sb.AppendLine($"     Size:          {(item.IsDirectory ? "<DIR>" : $"{item.SizeBytes:N0} bytes ({item.FormattedSize})")}");
            sb.AppendLine($"     Modified:      {item.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"     Created:       {item.CreationTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"     Attributes:    {item.Attributes}");
            sb.AppendLine();
        }

        sb.AppendLine("================================================================================");
        sb.AppendLine("End of Selected Items Metadata Report");

        return sb.ToString();
    }

    /// <summary>
    /// Generates a formatted, professional HTML report for the given list of selected items.
    /// </summary>
    public static string GenerateHtmlReport(IReadOnlyList<ExplorerItem> items, string currentDirectory)
    {
        // The counts are computed before any markup so the summary cards can use them. The same
        // files-only total and overflow behaviour apply as in the text report.
        ArgumentNullException.ThrowIfNull(items);

        int dirCount = items.Count(i => i.IsDirectory);
        int fileCount = items.Count(i => !i.IsDirectory);
        long totalBytes = items.Where(i => !i.IsDirectory).Sum(i => i.SizeBytes);

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"utf-8\">");
        sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
        // The title uses only the last segment of currentDirectory via Path.GetFileName. A path
        // ending in a separator gives an empty segment, and a null path gives null, which adds
        // nothing to the title.
        sb.AppendLine($"  <title>Selected Items Report - {System.Net.WebUtility.HtmlEncode(System.IO.Path.GetFileName(currentDirectory))}</title>");
        // The style lines are plain strings, so their braces stay literal. An interpolated string
        // would need each brace doubled.
        sb.AppendLine("  <style>");
        sb.AppendLine("    body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; background-color: #121417; color: #E0E3E8; margin: 0; padding: 24px; line-height: 1.5; }");
        sb.AppendLine("    .container { max-width: 1040px; margin: 0 auto; background-color: #1A1D24; border: 1px solid #2E333D; border-radius: 8px; padding: 28px; box-shadow: 0 4px 12px rgba(0,0,0,0.5); }");
        sb.AppendLine("    h1 { margin-top: 0; color: #4FC3F7; font-size: 22px; border-bottom: 1px solid #2E333D; padding-bottom: 12px; }");
        sb.AppendLine("    .meta-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(220px, 1fr)); gap: 12px; margin-bottom: 24px; }");
        sb.AppendLine("    .meta-card { background: #20242D; padding: 12px; border-radius: 6px; border: 1px solid #2C323E; }");
        sb.AppendLine("    .meta-card .label { font-size: 11px; text-transform: uppercase; color: #8F99A8; margin-bottom: 4px; }");
        sb.AppendLine("    .meta-card .val { font-size: 15px; font-weight: 600; color: #FFFFFF; }");
        sb.AppendLine("    table { width: 100%; border-collapse: collapse; margin-top: 8px; font-size: 13px; }");
        sb.AppendLine("    th { text-align: left; background-color: #232832; color: #A0ABB8; padding: 10px 12px; border: 1px solid #2E333D; font-weight: 600; }");
        sb.AppendLine("    td { padding: 9px 12px; border: 1px solid #282E39; vertical-align: top; }");
        sb.AppendLine("    tr:nth-child(even) { background-color: #1E222A; }");
        sb.AppendLine("    .mono { font-family: Consolas, 'Courier New', monospace; font-size: 12px; word-break: break-all; }");
        sb.AppendLine("    .footer { margin-top: 28px; font-size: 11px; color: #64748B; text-align: center; border-top: 1px solid #262B36; padding-top: 12px; }");
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("  <div class=\"container\">");
        sb.AppendLine("    <h1>Selected Items Report</h1>");

        sb.AppendLine("    <div class=\"meta-grid\">");
        sb.AppendLine($"      <div class=\"meta-card\"><div class=\"label\">Directory</div><div class=\"val mono\">{System.Net.WebUtility.HtmlEncode(currentDirectory)}</div></div>");
        // The time is local and taken at this call, so two reports of the same selection differ
        // here.
        sb.AppendLine($"      <div class=\"meta-card\"><div class=\"label\">Generated At</div><div class=\"val\">{DateTime.Now:yyyy-MM-dd HH:mm:ss}</div></div>");
        sb.AppendLine($"      <div class=\"meta-card\"><div class=\"label\">Selected Count</div><div class=\"val\">{items.Count:N0} ({dirCount} folders, {fileCount} files)</div></div>");
        sb.AppendLine($"      <div class=\"meta-card\"><div class=\"label\">Total File Size</div><div class=\"val\">{ExplorerItem.FormatBytes(totalBytes)}</div></div>");
        sb.AppendLine("    </div>");

        sb.AppendLine("    <table>");
        sb.AppendLine("      <thead><tr><th>#</th><th>Name</th><th>Type</th><th>Size</th><th>Last Modified</th><th>Full Path</th></tr></thead>");
        sb.AppendLine("      <tbody>");
        int idx = 1;
        foreach (var item in items)
        {
            sb.AppendLine("        <tr>");
            // Row numbers start at 1 and follow list order.
            sb.AppendLine($"          <td>{idx++}</td>");
            sb.AppendLine($"          <td><strong>{System.Net.WebUtility.HtmlEncode(item.Name)}</strong></td>");
            sb.AppendLine($"          <td>{System.Net.WebUtility.HtmlEncode(item.TypeName)}</td>");
            // The literal is pre-escaped as &lt;DIR&gt; because it bypasses HtmlEncode and would
            // otherwise be parsed as a tag.
            sb.AppendLine($"          <td>{(item.IsDirectory ? "&lt;DIR&gt;" : System.Net.WebUtility.HtmlEncode(item.FormattedSize))}</td>");
            // The date is inserted without encoding. Its fixed format yields only digits and
            // separators.
            sb.AppendLine($"          <td>{item.LastWriteTime:yyyy-MM-dd HH:mm:ss}</td>");
            // The full path gets the mono class, whose break-all rule lets long paths wrap inside
            // the cell.
            sb.AppendLine($"          <td class=\"mono\">{System.Net.WebUtility.HtmlEncode(item.FullPath)}</td>");
            sb.AppendLine("        </tr>");
        }
        sb.AppendLine("      </tbody>");
        sb.AppendLine("    </table>");

        // The footer is fixed markup with the entity already written out, so it is appended
        // without encoding.
        sb.AppendLine("    <div class=\"footer\">Generated by KORGSETStudio SET Explorer 2.0 &bull; Read-only non-destructive analysis</div>");
        sb.AppendLine("  </div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");

        return sb.ToString();
    }
}
