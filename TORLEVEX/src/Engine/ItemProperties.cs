/*
 * Turns one entry of an opened SET into display rows: five label and value pairs, all in the
 * General section, taken from the item and the SET's name.
 */
using TORLEVEX.Core.Catalog;
namespace TORLEVEX.Engine;

public sealed record PropertyRow(string Section, string Label, string Value);

/// <summary>
/// Read shows Performance as "Keyboard set", and any other unlisted category falls back to its enum
/// name; the zero-based slot is shown one-based, so slot 0 reads as 1.
/// </summary>
public static class ItemProperties
{
    /// <summary>The general properties of one entry.</summary>
    public static IReadOnlyList<PropertyRow> Read(OpenedSet set, SetItem item) =>
    [
        new("General", "Name", item.Name),
        new("General", "Kind",
            item.Category switch
            {
                SetCategory.Style => "Style",
                SetCategory.Performance => "Keyboard set",
                SetCategory.Pad => "Pad",
                SetCategory.Sound => "Sound",
                _ => item.Category.ToString()
            }),
        new("General", "Bank file", item.BankName),
        new("General", "Slot", $"{item.Slot + 1} (slot numbers start at 1, as on the keyboard)"),
        new("General", "SET", set.Name)
    ];
}
