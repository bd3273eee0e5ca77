using System.Linq;

namespace TORLEVEX.Core.KeyboardModel;

/// <summary>
/// The PA800/PA2X Style/Performance Select grid (4 rows x 2 columns per page): row i, column j is
/// slot (i + 4j) of that page. Tabs with a file key map to a positional key in the `SET` file;
/// tabs without one have no key there.
/// </summary>
public static class Pa800SelectLayout
{
    /// <summary>
    /// This is four rows times two columns. Slots fill column 0 before column 1, so row 2 of column
    /// 1 on page 1 is slot 8 + 4 + 2 = 14.
    /// </summary>
    public const int CellsPerPage = 8;
    public const int Rows = 4;
    public const int StylePages = 4;
    public const int PerformancePages = 2;

    /// <summary>
    /// The check ignores case, and a null code gives false.
    /// </summary>
    public static bool AppliesTo(string? familyCode)
    {
        var up = familyCode?.ToUpperInvariant();
        return up is "PA800" or "PA2X";
    }

    public sealed record Tab(string Label, string? FileKey);

    public sealed record View(string Label, IReadOnlyList<Tab> Tabs)
    {
        /// <summary>Remembered per view, so switching away and back keeps the page you were on.</summary>
        public string Key { get; init; } = "";
    }

    /// <summary>Slot at a grid position (column 0 = slots 0..3, column 1 = slots 4..7).</summary>
    public static int SlotAt(int page, int row, int column) => page * CellsPerPage + column * Rows + row;

    /// <summary>
    /// The factory tabs in the first view have no file key, so Find never lands on them.
    /// </summary>
    public static IReadOnlyList<View> StyleViews { get; } =
    [
        new("Bank 1/10", Enumerable.Range(1, 10).Select(n => new Tab($"Factory {n}", null)).ToArray()),
        new("Bank 11/20",
        [
            new Tab("Latin", null),
            new Tab("Latin Dance", null),
            new Tab("Jazz", null),
            new Tab("Trad-\nitional", null),
            new Tab("Movie & Show", null),
            new Tab("Un-\nplugged", null),
            new Tab("Cont-\nemporary", null),
            new Tab("User 1", "USER01"),
            new Tab("User 2", "USER02"),
            new Tab("User 3", "USER03"),
        ]),
        new("Favorite", Enumerable.Range(1, 10).Select(n => new Tab($"Fav. {n}", $"FAVORITE{n:D2}")).ToArray()),
    ];

    public static IReadOnlyList<View> PerformanceViews { get; } =
    [
        new("Bank 1/10", Banks(1, "Piano", "E.Piano", "Mallet & Bell", "Accor-\ndion", "Organ", "Digi Organ", "Guitar", "Strings & Vocal", "Trumpet & Trbn.", "Brass")),
        new("Bank 11/20", Banks(11, "Sax", "Wood-\nwind", "Synth 1 (Pad)", "Synth 2 (Lead)", "Bass", "Drum & Perc.", "SFX", "User 1", "User 2", "User DK")),
    ];

    /// <summary>
    /// File keys count on from first, so Banks(11, ...) gives BANK11 to BANK20 and User DK is
    /// BANK20.
    /// </summary>
    private static Tab[] Banks(int first, params string[] labels) =>
        labels.Select((l, i) => new Tab(l, "BANK" + (first + i).ToString("D2"))).ToArray();

    /// <summary>The view/tab/page of a named resource, or null if that resource is not here.</summary>
    public static (int View, int Tab, int Page)? Find(IReadOnlyList<View> views, string fileKey, int slot)
    {
        for (var v = 0; v < views.Count; v++)
        {
            for (var t = 0; t < views[v].Tabs.Count; t++)
            {
                // A tab without a file key never matches a non-null key, and the match ignores
                // case.
                if (!string.Equals(views[v].Tabs[t].FileKey, fileKey, StringComparison.OrdinalIgnoreCase)) continue;
                // The page comes from the slot alone, so slot 14 is on page 1 (14 / 8).
                return (v, t, slot / CellsPerPage);
            }
        }

        return null;
    }

    public static (int View, int Tab) FirstSetTab(IReadOnlyList<View> views)
    {
        for (var v = 0; v < views.Count; v++)
        {
            for (var t = 0; t < views[v].Tabs.Count; t++)
                if (views[v].Tabs[t].FileKey is not null) return (v, t);
        }

        // Falls back to the first tab when no tab has a file key. For StyleViews the first keyed
        // tab is User 1, at view 1, tab 7.
        return (0, 0);
    }
}
