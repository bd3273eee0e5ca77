using System.Text.RegularExpressions;

namespace TORLEVEX.Core.KeyboardModel;

/// <summary>
/// PAD SELECT grouping: which type tabs a model shows, where each stored pad
/// bank lands among them, and how the tabs are split into views.
/// </summary>
public static partial class PadSelectLayout
{
    /// <summary>Type tabs — matching the PA SERIES SERVICE MANUAL §4.03.</summary>
    public const string Hit = "hit", Sequence = "sequence", Local = "local", User = "user", Direct = "direct";
    public const string Factory = "factory";

    /// <summary>Tabs per side of a view.</summary>
    public const int GroupsPerSide = 5;
    /// <summary>PAD BANK 01–10 (hit) and 11–20 (sequence): the user's own pads.</summary>
    public const int UserBanks = 10;

    /// <summary>PA5X has NO database banks — no Hit/Sequence/Local/Direct —
    /// only a Factory list and a list of user pad banks. Its screen is
    /// 10 columns x 5 rows.</summary>
    static bool IsPa5x(string familyCode) =>
        string.Equals(familyCode, "PA5X", StringComparison.OrdinalIgnoreCase);

    /// <summary>Tabs per side per view: 5 normally, 6 on PA5X (10 columns).</summary>
    public static int TabsPerSide(string familyCode) => IsPa5x(familyCode) ? GroupsPerSide + 1 : GroupsPerSide;

    public static IReadOnlyList<string> Types(string familyCode, IEnumerable<string>? bankKeys = null)
    {
        // PA5X returns before the bank keys are looked at, so stored banks never add Hit,
        // Sequence, Local or Direct tabs there.
        if (IsPa5x(familyCode)) return [Factory, User];
        // A null code matches no model, leaving Hit, Sequence, User plus whatever the banks force.
        var code = (familyCode ?? "").ToUpperInvariant();
        // PA300/600/900 always show "Local". A cell actually stored in a populated Local bank
        // shows it too, so read-back can always position on it.
        var anyLocalBanks = bankKeys != null && bankKeys.Any(k => PlaceOf(k)?.type == Local);
        // PA4X/PA700/PA1000 always show Direct; other models only when a Direct bank exists.
        var anyDirectBanks = bankKeys != null && bankKeys.Any(k => PlaceOf(k)?.type == Direct);
        var tabs = new List<string> { Hit, Sequence };
        // List order is tab order: Local sits before User, Direct after it.
        if (code is "PA300" or "PA600" or "PA900" || anyLocalBanks) tabs.Add(Local);
        tabs.Add(User);
        if (code is "PA4X" or "PA700" or "PA1000" || anyDirectBanks) tabs.Add(Direct);
        return tabs;
    }

    /// <summary>Group labels for a type, in catalogue order. Reused across the
    /// owners (§4.23); the panel shows them as-is.</summary>
    public static IReadOnlyList<string> Groups(string type) => type switch
    {
        Hit => HitGroups,
        Sequence => SequenceGroups,
        Factory => Pa5xFactoryGroups,
        _ => [],
    };

    /// <summary>
    /// Unknown types are returned unchanged as their own label.
    /// </summary>
    public static string TypeLabel(string type) => type switch
    {
        Hit => "Hit",
        Sequence => "Sequence",
        Local => "Local",
        User => "User",
        Direct => "Direct",
        Factory => "Factory",
        _ => type,
    };

    [GeneratedRegex("^(?<p>[A-Za-z]+?)(?<n>\\d+)$")]
    private static partial Regex BankName();

    /// <summary>Where a database bank shows on PAD SELECT (manual §4.23):
    /// BANK 01–10 → Hit 1–10, BANK 11–20 → Sequence 1–10,
    /// LOCAL n → Local, USER n → User, DIRECT n → Direct. Null for anything that
    /// is not such a bank — callers show those by name in a flat, ungrouped
    /// list rather than guessing a placement.</summary>
    public static (string type, int group)? PlaceOf(string bankKey)
    {
        var m = BankName().Match(bankKey ?? "");
        // TryParse rejects digit runs too long for an int, and n < 1 rejects BANK00, so both come
        // back null.
        if (!m.Success || !int.TryParse(m.Groups["n"].Value, out var n) || n < 1) return null;
        // The prefix is compared upper-cased, so "bank5" places like "BANK05".
        switch (m.Groups["p"].Value.ToUpperInvariant())
        {
            case "BANK":
                if (n <= UserBanks) return (Hit, n - 1);
                // BANK07 → (Hit, 6) and BANK15 → (Sequence, 4). BANK21 and above fall through to
                // null.
                if (n <= UserBanks * 2) return (Sequence, n - UserBanks - 1);
                break;
            case "LOCAL": return (Local, n - 1);
            case "USER": return (User, n - 1);
            case "DIRECT": return (Direct, n - 1);
        }
        return null;
    }

    /// <summary>The bank key for a group — the inverse of
    /// <see cref="PlaceOf"/>: Hit G → BANK G+1, Sequence G → BANK G+11,
    /// Local G → LOCAL G+1, User G → USER G+1, Direct G → DIRECT G+1.
    /// Null for a type with no banks (Factory) or a group outside its range.</summary>
    public static string? BankKey(string type, int group) => (type, group) switch
    {
        (Hit, >= 0 and < UserBanks) => $"BANK{group + 1:00}",
        (Sequence, >= 0 and < UserBanks) => $"BANK{group + 11:00}",
        (Local, >= 0) => $"LOCAL{group + 1:00}",
        (User, >= 0) => $"USER{group + 1:00}",
        (Direct, >= 0) => $"DIRECT{group + 1:00}",
        _ => null,
    };

    /// <summary>Groups the banks into the views PAD SELECT shows.
    /// Hit and Sequence get one tab per catalogued group, holding the bank placed
    /// there (or none, so an empty group still reserves its tab). User lists at
    /// least the ten nominal banks, plus any bank that is not a recognised bank
    /// name. Local and Direct list their placed banks in bank order. PA5X shows
    /// its factory groups and then its banks as User tabs. Each type is split
    /// into views of two sides' worth of tabs.
    /// </summary>
    public static IReadOnlyList<Pa800SelectLayout.View> Views(
        string familyCode, IEnumerable<string> bankKeys,
        IReadOnlyDictionary<string, string>? folderLabels = null)
    {
        // Materialised once because the keys are read again by Types and by the placement pass.
        var keys = bankKeys.ToList();
        var perSide = TabsPerSide(familyCode);
        // 10 tabs per view normally, 12 on PA5X.
        var perView = 2 * perSide;
        var views = new List<Pa800SelectLayout.View>();
        // PA5X: the factory groups as tabs without banks, then every bank
        // as a User tab, by its folder label where one is known.
        if (IsPa5x(familyCode))
        {
            // Added directly, not chunked. The 12 factory groups fill one PA5X view exactly.
            views.Add(new Pa800SelectLayout.View(TypeLabel(Factory),
                Pa5xFactoryGroups.Select(g => new Pa800SelectLayout.Tab(g, null)).ToArray()) { Key = Factory });
            AddChunked(views, TypeLabel(User), User,
                keys.Select(k => new Pa800SelectLayout.Tab(
                    folderLabels != null && folderLabels.TryGetValue(k, out var fl) ? fl : k, k)).ToList(), perView);
            return views;
        }
        var placed = keys.Select(k => (key: k, place: PlaceOf(k))).ToList();
        foreach (var type in Types(familyCode, keys))
        {
            var tabs = new List<Pa800SelectLayout.Tab>();
            switch (type)
            {
                case Hit or Sequence:
                    // Grouped types: one tab per named group. An empty group still
                    // reserves its tab — silently dropping it would shift every later tab.
                    var groups = Groups(type);
                    for (var g = 0; g < groups.Count; g++)
                        tabs.Add(new Pa800SelectLayout.Tab(groups[g],
                            placed.FirstOrDefault(p => p.place is { } pl && pl.type == type && pl.group == g).key));
                    break;
                case User:
                    // A flat bank list, not a group grid: the nominal ten always, every
                    // placed user bank beyond them, and the banks the catalogue never
                    // named. Empty banks are kept.
                    var banks = Math.Max(UserBanks,
                        placed.Where(p => p.place?.type == User).Select(p => p.place!.Value.group + 1)
                            .DefaultIfEmpty(0).Max());
                    for (var i = 0; i < banks; i++)
                        tabs.Add(new Pa800SelectLayout.Tab($"User {i + 1}",
                            placed.FirstOrDefault(p => p.place is { } pl && pl.type == User && pl.group == i).key
                            ?? BankKey(User, i)!));
                    // Keys PlaceOf rejects, including BANK21 and above, end up here under their
                    // own names. For a non-PA5X model User is always a tab, so these are never
                    // lost.
                    foreach (var odd in placed.Where(p => p.place is null))
                        tabs.Add(new Pa800SelectLayout.Tab(odd.key, odd.key));
                    break;
                // A tab forced by the model but with no placed banks (Local on PA300) gets an
                // empty tab list, and AddChunked still adds one view for it.
                default:
                    // Local and Direct: a flat list of every placed bank, in bank order.
                    foreach (var p in placed.Where(p => p.place is { } pl && pl.type == type)
                        .OrderBy(p => p.place!.Value.group))
                        tabs.Add(new Pa800SelectLayout.Tab($"{TypeLabel(type)} {p.place!.Value.group + 1}", p.key));
                    break;
            }

            AddChunked(views, TypeLabel(type), type, tabs, perView);
        }
        return views;
    }

    static void AddChunked(List<Pa800SelectLayout.View> views, string label, string key,
        List<Pa800SelectLayout.Tab> tabs, int perView)
    {
        // A list that fits keeps the plain label with no range suffix. An empty list still yields
        // one view.
        if (tabs.Count <= perView)
        {
            views.Add(new Pa800SelectLayout.View(label, tabs) { Key = key });
            return;
        }
        for (var i = 0; i < tabs.Count; i += perView)
        {
            var chunk = tabs.Skip(i).Take(perView).ToArray();
            // The suffix is the 1-based tab range. With 23 tabs and 10 per view the labels are
            // "1/10", "11/20" and "21/23", all sharing one Key.
            views.Add(new Pa800SelectLayout.View($"{label} {i + 1}/{i + chunk.Length}", chunk) { Key = key });
        }
    }

    /// <summary>The PAD SELECT screen title per model.</summary>
    public static string Title(string familyCode) =>
        (familyCode ?? "").ToUpperInvariant() is "PA4X" or "PA700" or "PA1000" or "PA5X" ? "PAD" : "PAD SELECT";

    // The manual's own filing (§4.23) and the device's left-to-right folder
    // order.
    public static IReadOnlyList<string> HitGroups { get; } =
    [
        "Drum", "Percussion", "World 1", "World 2", "Orchestral",
        "Synth & Pad", "Voice", "Blocks", "Misc & SFX 1", "Misc & SFX 2",
    ];

    public static IReadOnlyList<string> SequenceGroups { get; } =
    [
        "Drum", "Percussion", "Groove", "Bass", "Piano", "Guitar",
        "Orchestral", "Solo", "Synth & Pad", "Misc & SFX",
    ];

    public static IReadOnlyList<string> Pa5xFactoryGroups { get; } =
    [
        "Percussion", "Ethnic", "Piano", "Acoustic Guitar", "Electric Guitar",
        "Orchestral", "Cinematic", "Synth", "Drum Hit", "Percussion Hit", "Ethnic Hit", "SFX",
    ];
}

public sealed record SelectScreenLayout(int CellsPerPage, int Rows, int StylePages, int PerformancePages, int PadPages)
{
    public int CellsPerPage { get; init; } = CellsPerPage;
    public int Rows { get; init; } = Rows;
    public int StylePages { get; init; } = StylePages;
    public int PerformancePages { get; init; } = PerformancePages;
    public int PadPages { get; init; } = PadPages;
    /// <summary>
    /// Integer division, so a Rows of zero throws DivideByZeroException.
    /// </summary>
    public int Columns => CellsPerPage / Rows;
    /// <summary>
    /// Slots run down each column before moving right. With CellsPerPage 8 and Rows 4, page 1, row
    /// 2, column 1 gives 8 + 4 + 2 = 14.
    /// </summary>
    public int SlotAt(int page, int row, int column) => page * CellsPerPage + column * Rows + row;
    /// <summary>
    /// Any other category gets a single page.
    /// </summary>
    public int PagesFor(Catalog.SetCategory category) => category switch
    {
        Catalog.SetCategory.Style => StylePages,
        Catalog.SetCategory.Performance => PerformancePages,
        Catalog.SetCategory.Pad => PadPages,
        _ => 1,
    };

    /// <summary>SELECT screen geometry and page counts (STYLE / PERFORMANCE /
    /// PAD) per model family. Unknown models get one 8x4 page per category.
    /// </summary>
    public static SelectScreenLayout For(string familyCode) => familyCode?.ToUpperInvariant() switch
    {
        // PA800 and PA2X: 8x4 pages, 4 STYLE, 2 PERFORMANCE, 4 PAD.
        "PA800" or "PA2X" => new SelectScreenLayout(8, 4, 4, 2, 4),
        // PA4X, PA700 and PA1000: one family generation, 6 pages on each of the three screens.
        "PA700" or "PA4X" or "PA1000" => new SelectScreenLayout(8, 4, 6, 6, 6),
        // PA3X/PA3XLE: 6 STYLE and PERFORMANCE pages, 4 PAD pages.
        "PA3X" or "PA3XLE" => new SelectScreenLayout(8, 4, 6, 6, 4),
        // PA300/PA600/PA900: 8x4 pages of 32 cells.
        "PA600" or "PA900" or "PA300" => new SelectScreenLayout(8, 4, 5, 5, 4),
        // PA80/PA50: only the first cell list per category is sweepable.
        "PA80" or "PA50" => new SelectScreenLayout(8, 4, 2, 1, 1),
        // PA5X: 10 columns x 5 rows, one page per screen.
        "PA5X" => new SelectScreenLayout(10, 5, 1, 1, 1),
        // Any other model: one 8x4 page per screen.
        _ => new SelectScreenLayout(8, 4, 1, 1, 1),
    };
}
