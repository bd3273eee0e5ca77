using System.Text.RegularExpressions;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.KeyboardModel;

namespace TORLEVEX.Engine;

/// <summary>
/// What the recognizer believes about the keyboard a SET belongs to, and on what basis.
/// The consumer shows Text and, when NeedsCheck is true, lets the user choose the model.
/// </summary>
public sealed record SetRecognition(
    KeyboardModelProfile? Profile,
    RecognitionBasis Basis,
    string Text)
{
    /// <summary>True when the user should be able to choose the model (anything but In set data).</summary>
    public bool NeedsCheck => Basis != RecognitionBasis.InSetData;
}

/// <summary>
/// Recognizes the keyboard a SET belongs to with what is already here: the set's own data,
/// the folder name, or the structure on disk. When the basis does not prove the model,
/// that is said in the result, and the caller is expected to offer a choice.
/// </summary>
public static class SetRecognizer
{
    /// <summary>
    /// A model code in the folder's name, not joined to other letters or digits: PA or KORG,
    /// optionally followed by a separator, then a code; or one of the X codes on its own.
    /// </summary>
    private static readonly Regex NameCode = new(
        @"(?<![A-Za-z0-9])(?:(?:pa|korg)[\s_\-]*(?<code>1000|900|800|700|600|588|500|300|5x|4x|3x|2x|1x|80|60|50)|(?<code>5x|4x|3x|2x|1x))(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Recognizes the keyboard of an opened SET, first from its own data, then from the folder
    /// name, then from the structure.
    /// </summary>
    public static SetRecognition Recognize(OpenedSet set)
    {
        KeyboardModelProfile? fromData = set.Model.Profile;
        // The set's own data wins even when the folder name points at another model.
        if (fromData is not null)
        {
            return new SetRecognition(fromData, RecognitionBasis.InSetData,
                $"{fromData.DisplayName}: found in the SET's data");
        }

        // The name is read only when the data names no model.
        KeyboardModelProfile? fromName = FromName(set.Name);
        if (fromName is not null)
        {
            return new SetRecognition(fromName, RecognitionBasis.FromName,
                $"{fromName.DisplayName}: taken from the SET's name, please check");
        }

        return FromStructure(set);
    }

    /// <summary>
    /// The model the folder's name points at, or null when it does not point at one: no code
    /// at all, or two different codes. 588 is read as 500.
    /// </summary>
    public static KeyboardModelProfile? FromName(string folderName)
    {
        // Codes are uppercased before Distinct, so "pa4x" and "PA4X" in one name count as a single
        // code.
        List<string> codes = NameCode.Matches(folderName)
            .Select(m => m.Groups["code"].Value.ToUpperInvariant())
            .Distinct()
            .ToList();

        // The code gets a "PA" prefix: "4X" looks up "PA4X", and "588" looks up "PA500".
        return codes.Count == 1
            ? KeyboardModelRegistry.FindProfile("PA" + (codes[0] == "588" ? "500" : codes[0]))
            : null;
    }

    /// <summary>
    /// The last resort: a guess from the layout on disk (a SOLMEREX folder, a folder bank, or the
    /// style bank's format). Never certain, always offered for checking.
    /// </summary>
    private static SetRecognition FromStructure(OpenedSet set)
    {
        // Only the first style bank that exists on disk decides the guess.
        CatalogBank? style = set.Banks(SetCategory.Style).FirstOrDefault(b => b.Exists);
        // The .SOLMEREX name is used only when no style bank exists. With a bank present, the bank's
        // layout decides.
        if (style is null && SetCatalog.IsSolmerexName(set.Root))
        {
            return new SetRecognition(KeyboardModelRegistry.FindProfile("PA5X"),
                RecognitionBasis.FromStructure, "PA5X: a .SOLMEREX folder, please check");
        }

        if (style is null)
            return new SetRecognition(null, RecognitionBasis.None, "Keyboard not recognized: choose it");

        // A folder bank is taken as the SOLMEREX layout, whatever the folder is named.
        if (style.IsFolderBank)
        {
            return new SetRecognition(KeyboardModelRegistry.FindProfile("PA5X"),
                RecognitionBasis.FromStructure, "PA5X: a SOLMEREX folder layout, please check");
        }

        // Any format other than Fixed24 points at the newer generation, and Fixed24 at the older
        // one.
        if (style.Format != KorfIndexFormat.Fixed24)
        {
            return new SetRecognition(KeyboardModelRegistry.FindProfile("PA4X"),
                RecognitionBasis.FromStructure, "Newer Pa layout (Pa4X / Pa700 / Pa900 / Pa1000): first guess PA4X, choose yours");
        }

        return new SetRecognition(KeyboardModelRegistry.FindProfile("PA800"),
            RecognitionBasis.FromStructure, "Older Pa layout (Pa800 / Pa2X / Pa3X / Pa600): first guess PA800, choose yours");
    }
}
