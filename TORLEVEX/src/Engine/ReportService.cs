using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.KeyboardModel;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Reports;

namespace TORLEVEX.Engine;

public static class ReportService
{
    /// <summary>The report data: the set's contents, plus the sample counts and the unused sample
    /// bytes when <paramref name="includeSamples"/> is set (read-only).</summary>
    public static SetReportData Build(OpenedSet set, bool includeSamples = true)
    {
        SetReportSamples? samples = null;
        if (includeSamples)
        {
            SampleCompressPlan plan = SampleCompress.Analyze(set.Root);
            // Unused counts go out as null when the analysis was refused outright. A refusal still
            // gives figures when the layout was only unverified or the unused total is an upper
            // bound.
            bool known = plan.Refused is null || plan.UnverifiedLayout || plan.UnusedIsUpperBound;
            samples = new SetReportSamples(
                plan.Samples,
                known ? plan.Unused.Count : null,
                known ? plan.UnusedBytes : null,
                plan.UnusedIsUpperBound);
        }

        KeyboardModelProfile? model = set.Model.Profile;
        SetCatalog catalog = set.Catalog;

        return SetContentReport.FromCatalog(
            catalog,
            model?.DisplayName,
            DateTime.Now,
            "Korg Set Manager",
            model?.DefaultRamMb is int ram ? ram : null,
            samples: samples);
    }

    /// <summary>The report as text (read-only; the set is not changed).</summary>
    public static string Text(OpenedSet set, bool includeSamples = true) =>
        SetContentReport.ToText(Build(set, includeSamples));

    /// <summary>
    /// The report as a .txt file, written with UTF-8 with BOM.
    /// It must not be written inside the SET it describes: the report would change what it counts.
    /// The set is never changed.
    /// </summary>
    public static string Save(OpenedSet set, string path)
    {
        string full = Path.GetFullPath(path);
        // The path is made absolute first, so a relative path resolved from the current directory
        // cannot slip past the inside-the-set check.
        if (SetEditSession.IsInside(full, set.Root))
            throw new InvalidOperationException("The report must not be saved inside the SET it describes.");
        // WriteAllText replaces any file already at that path.
        File.WriteAllText(full, Text(set), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return full;
    }
}
