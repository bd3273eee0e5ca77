/*
 * Turns a read keyboard set into report data, then renders that data as console text or as an HTML
 * page. FromCatalog walks the four kinds in Kinds, lists each bank's entries by slot, and asks the
 * optional status callback what to say about each one; it keeps at most 50 read problems. ToText
 * and ToHtml both take their leading rows from Facts, so the two outputs list the same facts in
 * the same order. All text taken from the set passes through Clean, and the HTML output also
 * encodes it through E. Nothing is stored between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using TORLEVEX.Core.Catalog;

namespace TORLEVEX.Core.Reports;

/// <summary>
/// A keyboard set's contents written out as a report: the set's own facts, what is in it, how much
/// it uses, and anything read from the set that was out of place. The report is built once and
/// rendered two ways: as text for the console and as HTML for a browser or for printing to keep.
/// </summary>
public static class SetContentReport
{
    /// <summary>
    /// Builds the report from a read set. <paramref name="status" /> is called for each item to work
    /// out what to say about it; passing none leaves every item with no status.
    /// </summary>
    public static SetReportData FromCatalog(SetCatalog catalog, string? model, DateTime generatedAt,
        string program, double? ramMb = null, SetReportSamples? samples = null,
        Func<SetCategory, CatalogBank, CatalogEntry, (string? Status, IReadOnlyList<string>? Notes)>? status = null,
        string? soundBankLayout = null, bool soundMappingVerified = true,
        IReadOnlyList<string>? reportNotes = null, bool ramIsUserChoice = false)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var sections = new List<SetReportSection>();
        // Sections follow the order of Kinds, and each kind gets a section even when it has no
        // banks, so every report has four sections.
        foreach (var (category, title) in Kinds)
        {
            var items = new List<SetReportItem>();
            var banks = catalog.GetBanks(category);
            foreach (var bank in banks)
            {
                // Banks keep the order GetBanks returns, and entries inside a bank are sorted by
                // slot.
                foreach (var entry in bank.Entries.Values.OrderBy(e => e.Slot))
                {
                    // Without a callback both parts are null, which StatusOf later shows as None
                    // and the renderers treat as no notes.
                    var (st, notes) = status == null
                        ? ((string?)null, (IReadOnlyList<string>?)null)
                        : status(category, bank, entry);
                    // Slots are shown counted from one, so an entry at slot 0 is listed as 01.
                    items.Add(new SetReportItem(bank.Key, entry.Slot + 1, entry.Name, st, notes));
                }
            }
            // The bank count includes banks that hold no entries, so a section can read "0 in 2
            // bank(s)".
            sections.Add(new SetReportSection(title, banks.Count, items));
        }
        // Only the first MaxIssues problems are kept; any beyond 50 are dropped without a mention.
        return new SetReportData(catalog.Name, model, generatedAt, program, catalog.FileCount,
            catalog.TotalBytes, catalog.PcmFileCount, catalog.PcmBytes, ramMb, samples, sections,
            catalog.Issues.Take(MaxIssues).ToList(), soundBankLayout, soundMappingVerified,
            reportNotes, ramIsUserChoice);
    }

    /// <summary>What a value is shown as when there is nothing to show.</summary>
    public const string None = "-";

    /// <summary>The most problems a report lists.</summary>
    private const int MaxIssues = 50;

    private static readonly (SetCategory Category, string Title)[] Kinds =
        [(SetCategory.Style, "Styles"), (SetCategory.Performance, "Performances / Keyboard Sets"),
         (SetCategory.Pad, "Pads"), (SetCategory.Sound, "Sounds")];

    internal static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return None;
        }
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            sb.Append(char.IsControl(c) || IsBidiFormat(c) ? ' ' : c);
        }
        return sb.ToString().Trim();
    }
    /// <summary>Is this one of the bidirectional control characters.</summary>
    private static bool IsBidiFormat(char c) => c is >= '\u200E' and <= '\u200F' or >= '\u202A' and <= '\u202E' or >= '\u2066' and <= '\u2069';

    /// <summary>
    /// Invariant culture with group separators: 12345 becomes "12,345".
    /// </summary>
    private static string Num(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Divides by 1,048,576 and keeps one decimal: 1,572,864 bytes becomes "1.5 MB".
    /// </summary>
    private static string Mb(double bytes) => (bytes / (1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";

    /// <summary>Everything said about the set itself, as rows for either output.</summary>
    private static List<(string Label, string Value)> Facts(SetReportData d)
    {
        var rows = new List<(string, string)>
        {
            ("SET", Clean(d.SetName)),
            ("Selected keyboard model", d.Model == null ? None : Clean(d.Model)),
            ("Generated", d.GeneratedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)),
            ("Program", Clean(d.Program))
        };
        foreach (var s in d.Sections)
        {
            rows.Add((s.Title, Num(s.Items.Count) + " in " + Num(s.BankCount) + " bank(s)"));
        }
        rows.Add(("Samples", d.Samples == null ? None : Num(d.Samples.Count)));
        // Filled only when samples were given and Unused has a value. "at most" appears only for
        // an upper bound above zero, and missing UnusedBytes counts as 0: an upper bound of 3 with
        // 2,097,152 bytes gives "at most 3 (2.0 MB)".
        rows.Add(("Unused samples", d.Samples?.Unused is { } u
            ? (d.Samples!.UnusedIsUpperBound && u > 0 ? "at most " : "") + Num(u) +
              " (" + Mb(d.Samples.UnusedBytes ?? 0) + ")"
            : None));
        rows.Add(("Files in the SET", Num(d.FileCount) + " (" + Mb(d.TotalBytes) + ")"));
        rows.Add(("Sample files (PCM)", Num(d.PcmFileCount) + " (" + Mb(d.PcmBytes) + ")"));
        // The label says where the RAM size came from. "0.#" drops a zero fraction, so 512 gives
        // "512 MB" and 1.5 gives "1.5 MB".
        rows.Add((d.RamIsUserChoice ? "Sample RAM (set in the program)" : "Sample RAM (selected model)",
            d.RamMb is { } r ? r.ToString("0.#", CultureInfo.InvariantCulture) + " MB" : None));
        // The amount used is always the size of the PCM files, whether or not the RAM size is
        // known.
        rows.Add(("Sample RAM used", Mb(d.PcmBytes) + (d.RamMb is { } t
            ? " of " + t.ToString("0.#", CultureInfo.InvariantCulture) + " MB" : " (RAM size unknown)")));
        // The unverified warning is added only when a layout is named.
        rows.Add(("Sound bank layout", d.SoundBankLayout == null
            ? None
            : Clean(d.SoundBankLayout) + (d.SoundMappingVerified ? "" : " - user sound mapping not verified")));
        foreach (var note in d.Notes ?? [])
        {
            rows.Add(("Note", Clean(note)));
        }
        return rows;
    }

    /// <summary>
    /// Pads to two digits: 1 becomes "01", and 123 stays "123".
    /// </summary>
    private static string Slot(SetReportItem i) => i.Slot.ToString("D2", CultureInfo.InvariantCulture);

    private static string StatusOf(SetReportItem i) => i.Status == null ? None : Clean(i.Status);

    /// <summary>The report as text, lined up so it can be read in a console or a file.</summary>
    public static string ToText(SetReportData d)
    {
        ArgumentNullException.ThrowIfNull(d);
        var sb = new StringBuilder();
        sb.AppendLine("SET report");
        sb.AppendLine(new string('=', 60));
        foreach (var (label, value) in Facts(d))
        {
            // The label and its colon are padded to 30 characters on the left. A longer label
            // pushes its value further right rather than being cut.
            sb.AppendLine($"{label + ":",-30} {value}");
        }
        foreach (var s in d.Sections)
        {
            sb.AppendLine();
            sb.AppendLine($"{s.Title} ({Num(s.Items.Count)})");
            sb.AppendLine(new string('-', 60));
            // An empty section prints one "(none)" line and no item rows.
            if (s.Items.Count == 0)
            {
                sb.AppendLine("  (none)");
                continue;
            }
            foreach (var item in s.Items)
            {
                // Bank is padded to 12 characters, slot is right-aligned in 3 and name is padded
                // to 24. Longer values are not cut, so they shift the later columns on that row.
                sb.AppendLine($"  {Clean(item.Bank),-12} {Slot(item),3}  {Clean(item.Name),-24} {StatusOf(item)}");
                foreach (var n in item.Notes ?? [])
                {
                    sb.AppendLine($"      {Clean(n)}");
                }
            }
        }
        // The problems block is left out entirely when there are none.
        if (d.Issues.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Read problems");
            sb.AppendLine(new string('-', 60));
            foreach (var issue in d.Issues)
            {
                sb.AppendLine("  " + Clean(issue));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Cleans before encoding, so replaced characters and the None marker are escaped like any
    /// other text.
    /// </summary>
    private static string E(string? text) => WebUtility.HtmlEncode(Clean(text));

    // HTML for viewing in a browser or printing to keep. The style is inline (the CSP refuses
    // outside files and scripts).
    public static string ToHtml(SetReportData d)
    {
        ArgumentNullException.ThrowIfNull(d);
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.AppendLine($"<title>SET report - {E(d.SetName)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;margin:24px auto;max-width:960px;padding:0 16px;color:#1c2330;background:#fff;line-height:1.45}");
        sb.AppendLine("h1{font-size:22px;margin:0 0 12px}h2{font-size:16px;margin:28px 0 6px;border-bottom:1px solid #d5dae3;padding-bottom:4px}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;font-size:13px}th,td{text-align:left;padding:4px 10px;border-bottom:1px solid #e6e9ef;vertical-align:top}");
        sb.AppendLine("th{color:#5a6577;font-weight:600}.facts th{width:260px;font-weight:600}.num{text-align:right;width:56px}.note{color:#5a6577;font-size:12px}.foot{margin-top:28px;color:#7a8394;font-size:12px}");
        sb.AppendLine("@media print{body{margin:0}}");
        sb.AppendLine("</style></head><body>");
        sb.AppendLine("<h1>SET report</h1>");
        sb.AppendLine("<table class=\"facts\">");
        foreach (var (label, value) in Facts(d))
        {
            // Facts values are already cleaned, and E escapes them for HTML.
            sb.AppendLine($"<tr><th>{E(label)}</th><td>{E(value)}</td></tr>");
        }
        sb.AppendLine("</table>");
        foreach (var s in d.Sections)
        {
            sb.AppendLine($"<h2>{E(s.Title)} ({Num(s.Items.Count)})</h2>");
            if (s.Items.Count == 0)
            {
                sb.AppendLine("<p class=\"note\">(none)</p>");
                continue;
            }
            sb.AppendLine("<table><tr><th>Bank</th><th class=\"num\">Slot</th><th>Name</th><th>Status</th></tr>");
            foreach (var item in s.Items)
            {
                // Each note becomes its own div inside the status cell; null notes add nothing.
                var notes = string.Concat((item.Notes ?? []).Select(n => "<div class=\"note\">" + E(n) + "</div>"));
                sb.AppendLine($"<tr><td>{E(item.Bank)}</td><td class=\"num\">{Slot(item)}</td><td>{E(item.Name)}</td><td>{E(StatusOf(item))}{notes}</td></tr>");
            }
            sb.AppendLine("</table>");
        }
        if (d.Issues.Count > 0)
        {
            sb.AppendLine("<h2>Read problems</h2><ul>");
            foreach (var issue in d.Issues)
            {
                sb.AppendLine($"<li>{E(issue)}</li>");
            }
            sb.AppendLine("</ul>");
        }
        // The footer is written on every report, including one with no items.
        sb.AppendLine($"<p class=\"foot\">Generated by {E(d.Program)}. Read-only report: the SET was not changed.</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }
}
