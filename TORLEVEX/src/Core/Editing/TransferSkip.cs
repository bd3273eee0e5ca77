using System.Security.Cryptography;
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Core.Editing;

// Finds source slots whose content already exists unchanged in the target.
public static class TransferSkip
{
    // Keeps the order of the given slots; empty result when none are identical.
    public static IReadOnlyList<int> IdenticalIn(
        KorfDocument source, KorfDocument target, IEnumerable<int> slots)
    {
        if (target is null) return Array.Empty<int>();
        var present = new HashSet<string>(StringComparer.Ordinal);
        // Grouping by slot compares whole slots, and the signature omits the slot number, so
        // matching content in any target slot counts as present.
        foreach (var g in target.Items.GroupBy(i => i.Slot))
            present.Add(Signature(g));
        var result = new List<int>();
        foreach (int slot in slots)
        {
            var g = source.Items.Where(i => i.Slot == slot).ToList();
            // Empty source slots never match, so they are never reported as identical.
            if (g.Count > 0 && present.Contains(Signature(g)))
                result.Add(slot);
        }
        return result;
    }

    // Slot not included - content + kind + name; a differing sample name
    // counts as a difference.
    static string Signature(IEnumerable<KorfItem> items)
        => string.Join("|", items.OrderBy(i => i.Kind)
            .Select(i => $"{i.Kind}:{i.Name}:{Convert.ToHexString(SHA1.HashData(i.Block))}"));
}
