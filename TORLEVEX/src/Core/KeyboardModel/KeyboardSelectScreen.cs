using System.Text.RegularExpressions;

namespace TORLEVEX.Core.KeyboardModel;

/// <summary>
/// The keyboard's own select screen for a model: which skin it uses, how many bank
/// buttons per side, and how the banks of sets or styles are grouped into pages.
/// </summary>
public static class KeyboardSelectScreen
{
    public enum Skin { Pa800, Pa600, Pa4X, Pa5X, Lcd }

    public static bool HasScreen(string? familyCode) => SkinOf(familyCode) != null;

    /// <summary>
    /// The code is uppercased first, so "PA3XLe" matches "PA3XLE". Codes not listed, such as PA600,
    /// PA300, PA700 and PA1000, give null, and HasScreen is false for them.
    /// </summary>
    public static Skin? SkinOf(string? familyCode) => familyCode?.ToUpperInvariant() switch
    {
        "PA800" or "PA500" or "PA2X" or "PA1X" => Skin.Pa800,
        "PA900" => Skin.Pa600,
        "PA4X" or "PA3X" or "PA3XLE" => Skin.Pa4X,
        "PA5X" => Skin.Pa5X,
        "PA50" or "PA80" => Skin.Lcd,
        _ => null,
    };

    /// <summary>Bank buttons per side of the select screen.</summary>
    public static int TabsPerSide(string? familyCode) => SkinOf(familyCode) switch
    {
        Skin.Pa4X => 7,
        Skin.Pa600 => 8,
        Skin.Pa5X => 6,
        _ => 5,
    };

    /// <summary>A bank key made of a letter prefix and a number, such as "BANK13".</summary>
    private static readonly Regex BankName = new(@"^(?<p>[A-Za-z]+?)(?<n>\d+)$", RegexOptions.Compiled);

    /// <summary>The select screen's views. Models with the PA800 layout use its fixed views; otherwise
    /// a factory view comes first, then the bank keys grouped by their prefix, each group split into
    /// pages of 2×TabsPerSide tabs.</summary>
    public static IReadOnlyList<Pa800SelectLayout.View> Views(string? familyCode, bool styles, IEnumerable<string> bankKeys)
    {
        // Models with the PA800 layout get fixed views, and bankKeys is ignored.
        if (Pa800SelectLayout.AppliesTo(familyCode))
            return styles ? Pa800SelectLayout.StyleViews : Pa800SelectLayout.PerformanceViews;

        // Two sides of tabs make a page: 14 for Pa4X, 16 for Pa600, 12 for Pa5X and 10 for the
        // rest.
        var perPage = 2 * TabsPerSide(familyCode);
        // The Factory view always comes first. It has a single tab with a null bank key.
        var views = new List<Pa800SelectLayout.View> { new("Factory", new[] { new Pa800SelectLayout.Tab("Factory", null) }) };
        // Prefixes are uppercased, so "bank1" and "BANK2" share a group. Keys without a letter
        // prefix followed by trailing digits join the "USER" group. Groups sort by GroupOrder,
        // then by prefix.
        foreach (var group in bankKeys
                     .Select(k => (Key: k, M: BankName.Match(k)))
                     .GroupBy(x => x.M.Success ? x.M.Groups["p"].Value.ToUpperInvariant() : "USER")
                     .OrderBy(g => GroupOrder(g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            // The sort is numeric, so BANK2 comes before BANK10. Unmatched keys go last. Duplicate
            // keys give duplicate tabs. A digit run beyond int range makes int.Parse throw.
            var tabs = group
                .OrderBy(x => x.M.Success ? int.Parse(x.M.Groups["n"].Value) : int.MaxValue)
                .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .Select(x => new Pa800SelectLayout.Tab(TabLabel(x.Key, x.M), x.Key)).ToList();
            var groupLabel = GroupLabel(group.Key);
            for (var start = 0; start < tabs.Count; start += perPage)
            {
                var page = tabs.Skip(start).Take(perPage).ToArray();
                // A group that fits on one page keeps the bare label. Otherwise the label adds a
                // range. For example, 23 Bank tabs at 10 per page give "Bank 1/10", "Bank 11/20"
                // and "Bank 21/23".
                var label = tabs.Count <= perPage ? groupLabel : $"{groupLabel} {start + 1}/{start + page.Length}";
                views.Add(new Pa800SelectLayout.View(label, page));
            }
        }
        return views;
    }

    /// <summary>
    /// Group-tab banks the keyboard shows on its select screen for sets or styles.
    /// Empty when no bank list is known for the model.
    /// </summary>
    public static IReadOnlyList<string> UsualBanks(string? familyCode, bool styles) => SkinOf(familyCode) switch
    {
        // Styles: USER 01-03 and FAVORITE 01-12; sets: eight BANK buttons.
        Skin.Pa600 => styles
            ? [.. Numbered("USER", 3), .. Numbered("FAVORITE", 12)]
            : Numbered("BANK", 8).ToArray(),
        // Styles: USER 01-03, FAVORITE 01-10, BANK 01-08; sets: USER 01-11 and BANK 01-11.
        Skin.Pa4X => styles
            ? [.. Numbered("USER", 3), .. Numbered("FAVORITE", 10), .. Numbered("BANK", 8)]
            : [.. Numbered("USER", 11), .. Numbered("BANK", 11)],
        _ => [],
    };

    /// <summary>
    /// Numbers are padded to two digits, so "BANK01" rather than "BANK1".
    /// </summary>
    private static IEnumerable<string> Numbered(string prefix, int count) =>
        Enumerable.Range(1, count).Select(n => $"{prefix}{n:00}");

    /// <summary>User memory comes first, unknown prefixes last.</summary>
    private static int GroupOrder(string prefix) => prefix switch
    {
        "USER" => 0,
        "FAVORITE" => 1,
        "LOCAL" => 2,
        "BANK" => 3,
        "DIRECT" => 4,
        _ => 5,
    };

    /// <summary>
    /// Prefixes arrive uppercased. Unknown ones are title-cased ("SONG" → "Song"), and a single
    /// letter is kept as it is.
    /// </summary>
    private static string GroupLabel(string prefix) =>
        prefix is "USER" or "FAVORITE" or "LOCAL" or "BANK" or "DIRECT"
            ? prefix switch { "USER" => "User", "FAVORITE" => "Favorite", "LOCAL" => "Local", "BANK" => "Bank", _ => "Direct" }
            : prefix.Length > 1 ? prefix[0] + prefix[1..].ToLowerInvariant() : prefix;

    /// <summary>Numbers are shown without leading zeros (USER5, not USER05).</summary>
    private static string TabLabel(string key, Match m) => m.Success
        ? (m.Groups["p"].Value.ToUpperInvariant() is "FAVORITE" ? "Fav." : GroupLabel(m.Groups["p"].Value.ToUpperInvariant())) + " " + int.Parse(m.Groups["n"].Value)
        : key;
}
