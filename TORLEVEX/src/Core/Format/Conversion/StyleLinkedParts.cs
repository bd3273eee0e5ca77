using System;
using System.Collections.Generic;
using System.Linq;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Core.Format.Conversion
{
    /// <summary>
    /// The catalogue entries of a style that point at further data: the keyboard sets and the
    /// pads. What cannot be read for a settings layout is reported as such, with a reason,
    /// instead of being guessed.
    /// </summary>
    public sealed record StyleLinkedParts(
        // One entry per keyboard set. NotRead carries the reason the set's parts are
        // not shown - nothing is shown for such a set, not a guess.
        IReadOnlyList<LinkedKeyboardSet> KeyboardSets, string? KeyboardSetsNotRead,
        // All pads of the style. UndecodedPads lists the pads whose record type is not
        // decoded, by pad index; PadsNote names them when there are any.
        IReadOnlyList<LinkedPad> Pads, string? PadsNotRead, string? PadsNote,
        IReadOnlyList<int> UndecodedPads)
    {
        /// <summary>The one verified reason to leave a linked part's pan unshown.</summary>
        public const string KeyboardPanNotRead = "Pan of a keyboard part is not decoded yet";

        /// <summary>The one verified reason to leave a linked pad's mute unshown.</summary>
        public const string PadMuteNotRead = "Mute of a linked pad is not decoded yet";

        /// <summary>Where the decoded fields came from and how they were checked.
        /// Empty when there is nothing to say.</summary>
        public string Evidence { get; init; } = "";

        /// <summary>Whether the values were compared against Korg's output for this layout.</summary>
        public bool EvidenceChecked { get; init; }
    }

    /// <summary>A keyboard set's parts, in track order; <see cref="NotRead"/> gives the reason
    /// when the parts are not shown.</summary>
    public sealed record LinkedKeyboardSet(int Index, string Name,
        IReadOnlyList<LinkedPart> Parts, string? NotRead);

    /// <summary>A keyboard part's decoded fields; the mute is null where its value has not been verified.</summary>
    public sealed record LinkedPart(string Track, int Msb, int Lsb, int Program, int Volume, bool? Muted);

    /// <summary>A pad link's decoded fields; <see cref="Volume"/>/<see cref="Pan"/> are null when
    /// the stored value is above 127; IsUserBank/UserBankNumber are derived from the bank.</summary>
    public sealed record LinkedPad(int Index, int Bank, int Slot, int? Volume, int? Pan)
    {
        /// <summary>Banks 20..29 are the user banks.</summary>
        public bool IsUserBank => Bank is >= StyleLinks.FirstUserPadBank and <= 29;

        /// <summary>The user bank number (bank 20 = 1) when <see cref="IsUserBank"/>, else 0.</summary>
        public int UserBankNumber => IsUserBank ? Bank - StyleLinks.FirstUserPadBank + 1 : 0;
    }

    /// <summary>
    /// Reads the linked catalogue entries of a style's settings: the keyboard sets for the known
    /// settings layouts and the pad links from the flat or chunked pad records. A value that is
    /// not there is shown as nothing.
    /// </summary>
    public static class StyleLinkedPartsReader
    {
        private static bool IsKnownLayout(uint layout) =>
            layout is 0x0900_02 or 0x0900_03 or 0x0901_00 or 0x0902_00 or 0x0902_01;

        // Verified so far only in layout 0902 01.
        private static bool MuteVerified(uint layout) => layout == 0x0902_01;

        public static StyleLinkedParts Read(uint blockType, byte[] settings)
        {
            // The low byte of the block type is dropped, so 0x09020100 gives layout 0x090201,
            // which EvidenceOf prints as "0902 01".
            var layout = blockType >> 8;
            if (!IsKnownLayout(layout))
            {
                // The same reason is given for both keyboards and pads, and Evidence stays empty
                // with EvidenceChecked false.
                string notRead = $"not available for this SET layout (settings block {blockType:X8})";
                return new StyleLinkedParts(Array.Empty<LinkedKeyboardSet>(), notRead,
                    Array.Empty<LinkedPad>(), notRead, null, Array.Empty<int>());
            }

            var keyboards = new List<LinkedKeyboardSet>();
            string? keyboardsNotRead = null;
            // The Count check must come before rows.Max, which would throw on an empty list;
            // either failure leaves the keyboard list empty with a reason.
            if (!SettingsSoundRows.TryReadKeyboardRows(settings, out var rows) || rows.Count == 0)
                keyboardsNotRead = $"not available for this SET layout (the keyboard rows of settings block {blockType:X8} cannot be read)";
            else
                for (int g = 0; g <= rows.Max(r => r.Group); g++)
                    keyboards.Add(ReadSet(settings, g, MuteVerified(layout)));

            var (pads, padsNotRead, undecoded) = ReadPads(settings);
            // Pad indexes are zero-based, so index 0 is shown as "Pad 1".
            string? padsNote = undecoded.Count == 0 ? null :
                string.Join(", ", undecoded.Select(i => $"Pad {i + 1}")) + ": record type not decoded, not shown";
            return new StyleLinkedParts(keyboards, keyboardsNotRead, pads, padsNotRead, padsNote, undecoded)
            {
                Evidence = EvidenceOf(layout),
                EvidenceChecked = layout == 0x0902_01  // the Pa4X layout was compared on one Pa4X SET
            };
        }
        // The basis for the checked field headings: so "checked" always names the layout it
        // refers to, instead of a bare assurance.
        internal static string EvidenceOf(uint layout) => layout == 0x0902_01
            ? "Layout 0902 01 (Pa4X): checked against Korg's converter output on one Pa4X SET."
            : $"Layout {layout >> 8:X4} {(layout & 0xFF):X2}: read the same way, not checked against Korg's output for this layout.";

        private static LinkedKeyboardSet ReadSet(byte[] settings, int group, bool muteVerified)
        {
            string name = KeyboardSetParams.GroupName(settings, group).Trim();
            // A structural read that fails and one that succeeds with a fault get different
            // reasons; in both cases no parts are shown.
            if (!PerformanceSounds.TryReadStructural(settings, group, out var parts, out var fault))
                return new(group, name, Array.Empty<LinkedPart>(),
                    "the keyboard rows of this keyboard set are not in a known layout");
            if (fault != null)
                return new(group, name, Array.Empty<LinkedPart>(),
                    $"a value of this keyboard set was never compared with Korg's output ({fault})");
            // Muted is kept only in verified layouts and is null elsewhere, even if a value was
            // read.
            var linkedParts = parts.Select(t => new LinkedPart(t.Track, t.Msb, t.Lsb, t.Program, t.Volume,
                // The mute is shown only where it was verified; elsewhere it is left unshown.
                muteVerified ? t.Muted : null)).ToList();
            return new(group, name, linkedParts, null);
        }

        private static (IReadOnlyList<LinkedPad> Pads, string? NotRead, IReadOnlyList<int> Undecoded) ReadPads(byte[] settings)
        {
            bool flat = FlatSettings.IsFlat(settings);
            // The chunked check runs first; a flat block that yields no pads gets its own reason,
            // since that means an unverified size rather than an unsupported layout.
            if (!flat && StyleLinks.StyleRows(settings).Item2 == null)
                return (Array.Empty<LinkedPad>(), "not available for this SET layout (the settings hold no pad chunks)", Array.Empty<int>());
            if (flat && !FlatSettings.Pads(settings).Any())
                return (Array.Empty<LinkedPad>(), "pad links of this style cannot be read: this flat settings block is not the size the program was verified against, so its pad records are not shown rather than guessed",
                    Array.Empty<int>());
            // Bytes 8 and 9 of each pad record are read as volume and pan, and pads are ordered by
            // their index regardless of chunk order.
            var pads = StyleLinks.PadChunks(settings).OrderBy(p => p.Item1)
                .Select(p => new LinkedPad(p.Item1, p.Item2, p.Item3, Cc(p.Item4[8]), Cc(p.Item4[9]))).ToList();
            // Only flat settings can report undecoded pads; for chunked settings this list is
            // always empty.
            var undecoded = flat
                ? FlatSettings.Pads(settings).Where(p => !FlatSettings.IsPadLink(p.Item2, p.Item3)).Select(p => p.Item1).ToList()
                : new List<int>();
            return (pads, null, undecoded);
        }

        /// <summary>
        /// Values 0..127 pass through, so 127 stays 127 and 128 becomes null.
        /// </summary>
        private static int? Cc(byte value) => value <= 127 ? value : null;
    }
}
