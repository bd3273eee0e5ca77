/*
 * Gives each ExplorerFilter value its menu text and a predicate over explorer items; FilterAndSort
 * calls the Matches predicate for every item it keeps.
 */
namespace TORLEVEX.Core.Explorer;

/// <summary>
/// Extensions and predicates helping filter selections pick specific items.
/// </summary>
public static class ExplorerFilterExtensions
{
    /// <summary>
    /// Returns the display translation of a given filter.
    /// </summary>
    public static string ToDisplayText(this ExplorerFilter filter)
    {
        // A value with no case here shows its enum name.
        return filter switch
        {
            ExplorerFilter.All => "All Items",
            ExplorerFilter.FoldersOnly => "Folders",
            ExplorerFilter.Sty => "Styles (.STY)",
            ExplorerFilter.Pcg => "Sounds (.PCG)",
            ExplorerFilter.Pcm => "Samples (.PCM)",
            ExplorerFilter.Kmp => "Multisamples (.KMP)",
            ExplorerFilter.Pad => "Pads (.PAD)",
            ExplorerFilter.Prf => "Performances (.PRF)",
            ExplorerFilter.Other => "Other Files",
            _ => filter.ToString()
        };
    }

    /// <summary>
    /// Predicate determining if <paramref name="item"/> matches the filter type.
    /// </summary>
    public static bool Matches(this ExplorerFilter filter, ExplorerItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Each file-type case also requires the item not to be a directory, so a folder whose
        // properties report a KORG type is excluded. Other keeps only files that IsKnownKorgFile
        // does not recognize, and an unlisted filter value matches everything.
        return filter switch
        {
            ExplorerFilter.All => true,
            ExplorerFilter.FoldersOnly => item.IsDirectory,
            ExplorerFilter.Sty => !item.IsDirectory && item.IsStyFile,
            ExplorerFilter.Pcg => !item.IsDirectory && item.IsPcgFile,
            ExplorerFilter.Pcm => !item.IsDirectory && item.IsPcmFile,
            ExplorerFilter.Kmp => !item.IsDirectory && item.IsKmpFile,
            ExplorerFilter.Pad => !item.IsDirectory && item.IsPadFile,
            ExplorerFilter.Prf => !item.IsDirectory && item.IsPrfFile,
            ExplorerFilter.Other => !item.IsDirectory && !item.IsKnownKorgFile,
            _ => true
        };
    }
}
