using System.Text.RegularExpressions;
using TORLEVEX.Core;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Engine;

/// <summary>
/// The copy workflow, for callers that think in sets rather than in banks:
/// takes two opened SETs, tells what would go into what and why, and
/// produces the target SET.
///
/// A pair of SETs nothing can be copied between is reported as such in a
/// <see cref="CopyCompatibility"/>, never thrown.
/// </summary>
public static class CopyService
{
    /// <summary>
    /// The copy the engine would make, before anything is written.
    /// </summary>
    public static CopyPlan Plan(CopyRequest r)
        => EnginePlan(r).With(Compatibility(r.Source, r.Target, r.Category));

    /// <summary>
    /// Judgement about the pair of SETs the operator chose: what is known before
    /// any sound moves, and whether the change should be refused or only put in
    /// front of the operator. Deliberately not part of <see cref="CopyPlan"/> -
    /// the plan still says what could be copied; this says what should be asked
    /// about first.
    /// </summary>
    public static CopyCompatibility Compatibility(OpenedSet source, OpenedSet target, SetCategory category)
    {
        // Naming a keyboard guessed from a file layout without saying so would
        // give a guessed name as much weight as one the SET declared itself.
        string Said(OpenedSet set, SetRecognition r)
        {
            // The label says how the model was found. Only a model declared in the SET data gets
            // no qualifier.
            string model = r.Profile is null
                ? "keyboard not recognized"
                : r.Profile.DisplayName + r.Basis switch
                {
                    RecognitionBasis.InSetData => "",
                    RecognitionBasis.FromName => ", guessed from its name",
                    _ => ", guessed from its file layout",
                };
            return $"'{set.Name}' ({model})";
        }
        // Both roots are made absolute, stripped of trailing separators and compared ignoring
        // case, so "C:\Sets\A\" and "c:\sets\a" count as one SET. A copy within one SET then
        // returns Same with no warning and no refusal, before any recognition runs.
        if (string.Equals(
                Path.GetFullPath(source.Root).TrimEnd('\\', '/'),
                Path.GetFullPath(target.Root).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
            return new CopyCompatibility(CopyModelMatch.Same, null, null);

        var src = SetRecognizer.Recognize(source);
        var dst = SetRecognizer.Recognize(target);
        var match = CopyModelMatch.Same;
        string? modelWarning = null;
        // A model can only be called different when both ends were identified.
        // When one end is not recognized, the copy still goes through - but the
        // operator hears about it: unknown is not treated as different, nor as
        // the same.
        if (src.Profile is not null && dst.Profile is not null
            && !string.Equals(src.Profile.FamilyCode, dst.Profile.FamilyCode, StringComparison.OrdinalIgnoreCase))
        {
            // Family codes are compared ignoring case. Different display names within one family
            // still count as the Same model.
            match = CopyModelMatch.Different;
            modelWarning = $"Different keyboards: {Said(source, src)} into {Said(target, dst)}. "
                + "Factory sounds, bank numbers and settings differ between models: "
                + "what is copied may play with other sounds or may not load.";
        }
        else if (src.Profile is null || dst.Profile is null)
        {
            // This covers one or both ends not being recognized. Two unrecognized SETs are Unsure,
            // not Same.
            match = CopyModelMatch.Unsure;
            modelWarning = $"The keyboard is only a guess: {Said(source, src)} into {Said(target, dst)}. "
                + "Make sure both SETs are for the same keyboard; "
                + "a copy between different models may play with other sounds or may not load.";
        }

        // A Pa4X SET and a Pa5X SOLMEREX are not two looks of one file set: they are
        // different file systems. Every step this workflow knows how to run
        // assumes one of the two, so the combination has to be refused before
        // a plan is shown.
        bool srcSolmerex = IsSolmerex(source), dstSolmerex = IsSolmerex(target);
        string? unsupported = null;
        // Only a mixed pair is refused here. When both are SOLMEREX, the index format check below is
        // skipped altogether.
        if (srcSolmerex != dstSolmerex)
        {
            unsupported = $"'{(srcSolmerex ? source : target).Name}' is a Pa5X SOLMEREX and '{(srcSolmerex ? target : source).Name}' "
                + $"is a Pa .SET: they store their data differently and nothing can be copied between them here. "
                + $"Use the Convert page (Pa4X SET <-> Pa5X SOLMEREX).";
        }
        else if (!srcSolmerex)
        {
            // Same file system, but a Pa4X SET keeps several generations of the
            // same index: a fixed index, a TLV index, a compact TLV index.
            //
            // Refuse only when both sides declare a readable generation and they
            // differ: there is no verified conversion between them.
            if (SingleFormat(source, category) is { } a
                && SingleFormat(target, category) is { } b
                && a != b)
            {
                unsupported = $"The bank files of this kind are in different formats in '{source.Name}' "
                    + $"({FormatName(a)}) and '{target.Name}' ({FormatName(b)}): there is no verified "
                    + $"conversion between them, so nothing of this kind can be copied between these two SETs.";
            }
        }

        // The refusal and the model warning are worked out separately, so one result can carry
        // both.
        return new CopyCompatibility(match, unsupported, modelWarning);
    }

    /// <summary>
    /// Whether the SET the engine recognizes is a Pa5X SOLMEREX, by its catalog or
    /// by its layout.
    /// </summary>
    static bool IsSolmerex(OpenedSet set)
        => set.Catalog.IsSolmerex || Pa5xSoundTransfer.IsPa5x(set.Root);

    /// <summary>
    /// The single index format of the kind's bank file(s) in a SET, or null
    /// when there is none or the SET does not decide on one.
    ///
    /// Folder banks and banks of unknown format are left out, and a SET may
    /// hold several formats side by side; either case leaves no single format
    /// to refuse on.
    /// </summary>
    static KorfIndexFormat? SingleFormat(OpenedSet set, SetCategory category)
    {
        var formats = set.Banks(category)
            .Where(b => b.Exists && !b.IsFolderBank && b.Format != KorfIndexFormat.Unknown)
            .Select(b => b.Format)
            .Distinct()
            .ToList();
        // No formats, or more than one, gives null. That leaves nothing to compare, so no refusal
        // is raised.
        return formats.Count == 1 ? formats[0] : null;
    }

    static string FormatName(KorfIndexFormat format) => format switch
    {
        KorfIndexFormat.Fixed24 => "older Pa layout, fixed index",
        KorfIndexFormat.Tlv => "newer Pa layout, TLV index",
        KorfIndexFormat.TlvCompact => "compact TLV index",
        _ => "unknown index",
    };

    static CopyPlan EnginePlan(CopyRequest r)
    {
        // solmerexBank is true when either side's bank is a folder. A folder on one end is enough to
        // send the copy to the SOLMEREX planner.
        string sourceRoot = r.Source.Root, targetRoot = r.Target.Root;

        // A bank held as a folder (the pads of a Pa5X SOLMEREX, for one) goes
        // through the SOLMEREX planner rather than the bank-file paths.
        bool solmerexBank = Directory.Exists(Path.Combine(sourceRoot, r.SourceBankRel))
            || Directory.Exists(Path.Combine(targetRoot, r.TargetBankRel));

        // A Pa5X sound bank is one flat file per bank, which only a Pa5X SET
        // has: the SOLMEREX planner could not take them. It is keyed off the whole
        // SET rather than the two banks, because a Pa5X drum bank is not a
        // folder, so a layout test on the bank paths misses every drum kit.
        if (r.Category == SetCategory.Sound
            && (Pa5xSoundTransfer.IsPa5x(sourceRoot) || Pa5xSoundTransfer.IsPa5x(targetRoot)))
        {
            // This test comes before the solmerexBank branch. A sound copy that touches a Pa5X SET
            // therefore never reaches the SOLMEREX planner, even when one of the bank paths is a
            // folder.
            var plan = Pa5xSoundTransfer.Plan(sourceRoot, r.SourceBankRel, r.Slots, targetRoot,
                r.TargetBankRel, r.StartSlot, r.Overwrite);

            var lines = plan.Items.Select(i => new CopyLine(
                i.SourceSlot, i.Name, i.TargetSlot, i.Overwrites,
                new[] { $"{i.Multisamples} multisample, {i.DrumSamples} drum sample, {i.NewSamples} new sample" })).ToList();
            return new CopyPlan("pa5x-sound", sourceRoot, targetRoot, lines,
                plan.Warnings, plan.Errors, true, plan.NewSampleBytes,
                o => Pa5xSoundTransfer.Apply(plan, o));
        }

        // Folder banks: a pad that lands in a folder listed by name is shown
        // with the name and slot it will take in that listing.
        if (solmerexBank)
        {
            var plan = SolmerexTransfer.Plan(r.Category, sourceRoot, r.SourceBankRel, r.Slots, targetRoot,
                r.TargetBankRel, r.StartSlot, r.Overwrite, false, r.BringSounds);
            var landing = FolderBankLanding(targetRoot, r.TargetBankRel, r.Category, plan.Items);

            // Lookup is by the file name of TargetRel. Items without an entry in landing keep the
            // planner's name and slot.
            var lines = plan.Items.Select(i => landing.TryGetValue(Path.GetFileName(i.TargetRel), out var slot)
                ? new CopyLine(i.SourceSlot, Path.GetFileNameWithoutExtension(i.TargetRel), slot,
                    i.Overwrites, i.Warnings)
                : new CopyLine(i.SourceSlot, i.Name, i.TargetSlot,
                    i.Overwrites, i.Warnings)).ToList();
            var warnings = plan.Warnings.ToList();
            // The alphabet warning is given only when a folder listing was actually worked out and
            // something is being copied.
            if (landing.Count > 0 && plan.Items.Count > 0)
                warnings.Add("Pads of a Pa5X SOLMEREX have no slot number: the bank is listed by name, so a copied pad "
                    + "takes its place in the alphabet and the pads after it move down (the order on the keyboard "
                    + "was not checked).");
            return new CopyPlan("solmerex", sourceRoot, targetRoot, lines, warnings, plan.Errors,
                plan.BringSounds, null, o => SolmerexTransfer.Apply(plan, o));
        }

        // Style copies carry their sounds along. The plan names each track's
        // sound and the decision taken, so the operator reviews what will come
        // along.
        if (r.Category == SetCategory.Style)
        {
            var plan = StyleTransfer.Plan(sourceRoot, r.SourceBankRel, r.Slots,
                targetRoot, r.TargetBankRel, r.StartSlot,
                new StyleTransferOptions(r.BringSounds, r.Overwrite));

            var lines = plan.Items.Select(i => new CopyLine(i.SourceSlot, i.Name, i.TargetSlot, i.Overwrites,
                i.Sounds.Select(s => $"{s.Track}: {s.SoundName} - {s.Decision}")
                    .Concat(i.Warnings).ToList())).ToList();
            var warnings = plan.Warnings.ToList();
            // Bringing sounds within the same SET needs no sample warning, so it is only added for
            // a copy between two SETs.
            if (r.BringSounds && !plan.SameSet)
                warnings.Add("RAM samples (KMP/PCM) are not copied by this engine: check the sounds play on the target.");
            return new CopyPlan("style", sourceRoot, targetRoot, lines, warnings, plan.Errors, false, null,
                o => StyleTransfer.Apply(plan, o));
        }

        if (r.Category == SetCategory.Sound)
        {
            var plan = SoundTransfer.Plan(sourceRoot, r.SourceBankRel, r.Slots, targetRoot, r.TargetBankRel,
                r.StartSlot, r.Overwrite);
            return new CopyPlan("sound", sourceRoot, targetRoot, ToLines(plan), plan.Warnings, plan.Errors,
                false, null, o => SoundTransfer.Apply(plan, o));
        }

        // Any category not handled above, pads outside folder banks included, goes through the
        // generic entry planner.
        var entryPlan = EntryTransfer.Plan(sourceRoot, r.SourceBankRel, r.Slots, targetRoot,
            r.TargetBankRel, r.StartSlot, r.Overwrite, null);
        return new CopyPlan("entry", sourceRoot, targetRoot, ToLines(entryPlan), entryPlan.Warnings, entryPlan.Errors,
            false, null, o => EntryTransfer.Apply(entryPlan, o));
    }

    /// <summary>Write the target set to a new output folder.</summary>
    public static CopyResult Apply(CopyPlan plan, string outputParent, string? outputName = null)
    {
        // The licence check and the checks after it all run before plan.Run, so a refused apply
        // writes nothing.
        Licensing.LicenceGate.EnsureLicensed();
        // The plan's errors are joined with "; " into the exception message, so the caller sees
        // why the plan was not applied.
        if (!plan.CanApply)
            throw new InvalidOperationException("plan cannot be applied: " + string.Join("; ", plan.Errors));
        // A copy must never write into one of the SETs it is reading from, nor inside any other SET.
        return WriteGuard.Run(plan.Run, outputParent, outputName, [plan.SourceRoot, plan.TargetRoot]);
    }

    /// <summary>
    /// Write the copy into a SET this program created, in place, saving every
    /// changed file first so the SET can be put back as it was. Whether the
    /// target is such a SET is decided by <paramref name="isOwnOutput"/>.
    /// </summary>
    public static CopyResult ApplyInPlace(CopyPlan plan, string undoFolder, Func<string, bool> isOwnOutput)
    {
        Licensing.LicenceGate.EnsureLicensed();
        ArgumentNullException.ThrowIfNull(isOwnOutput);
        // Ownership is checked before CanApply. A SET this program did not write is refused even
        // when the plan itself is valid.
        if (!isOwnOutput(plan.TargetRoot))
            throw new InvalidOperationException(
                "Refused: only a SET this program wrote itself may be changed in place. An original SET is never written.");
        if (!plan.CanApply)
            throw new InvalidOperationException("plan cannot be applied: " + string.Join("; ", plan.Errors));

        // InPlace has no output parent or name. undoFolder is handed to the run along with the
        // in-place mode.
        var result = plan.Run(new OutputOptions(OutputMode.InPlace, null, null, true, undoFolder));
        return new CopyResult(result.Success, result.OutputRoot, result.ReportPath, result.ChangedFiles, result.Issues);
    }

    // Pad files named with a leading number ("01 Loop1.hap").
    static readonly Regex NumberedFile = new(@"^(?<n>\d{1,3})\s+(?<name>.*)$");

    // One folder listing, seen once: a copied pad is landed in a specific
    // free slot, and that slot must be the one the folder listing will show
    // once the copy has been written.
    //
    // The numbers are assigned over the whole folder, not per file, so two
    // pads never share a number.
    static Dictionary<string, int> FolderBankLanding(string targetRoot, string bankRel, SetCategory category,
        IReadOnlyList<SolmerexPlanItem> items)
    {
        var landing = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        string bankDir = Path.Combine(targetRoot, bankRel);
        // An empty map means every line keeps the slot the SOLMEREX planner gave it. This happens for
        // any category but pads, when the category has no SOLMEREX extension, or when the bank folder
        // does not exist yet.
        if (category != SetCategory.Pad
            || !SetCatalog.SolmerexExtensions.TryGetValue(category, out var ext)
            || !Directory.Exists(bankDir))
            return landing;

        var existing = Directory.EnumerateFiles(bankDir, "*" + ext, Fs.Ci)
            .Select(f => Path.GetFileName(f))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Files the writer replaces leave their slot: a pad that supersedes
        // an existing name must not also be counted against the number it
        // already held.
        foreach (var item in items)
        {
            // The replaced name is removed before the new name is added. If both are the same file
            // name, the target is still counted once, and it does not keep an old number as well
            // as a new one.
            if (item.OverwrittenRel is { } freed)
                existing.Remove(Path.GetFileName(freed));
            existing.Add(Path.GetFileName(item.TargetRel));
        }

        var occupied = new HashSet<int>();
        var unnumbered = new List<string>();
        // Name order decides which of two files with the same number keeps it: the first one in
        // that order wins, and the other is given a free slot below.
        foreach (var fileName in existing.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var m = NumberedFile.Match(Path.GetFileNameWithoutExtension(fileName));
            // Names count from 1 and slots from 0, so "01 Loop1" takes slot 0. A leading 0 fails n
            // >= 1, and a number already taken fails occupied.Add. Both files fall back to
            // unnumbered rather than share a slot.
            if (m.Success && int.TryParse(m.Groups["n"].Value, out var n) && n >= 1 && occupied.Add(n - 1))
                landing[fileName] = n - 1;
            else
                unnumbered.Add(fileName);
        }

        // A name with no leading number takes the lowest number left free
        // once every numbered file has its own, in name order, so identical
        // runs give identical slots.
        int next = 0;
        // next is never reset, so each unnumbered file gets the next free slot after the last one
        // given. With files numbered 1 and 3, occupied is {0, 2}, and two unnumbered files land on
        // 1 and 3.
        foreach (var fileName in unnumbered)
        {
            while (!occupied.Add(next)) next++;
            landing[fileName] = next;
        }
        return landing;
    }

    static List<CopyLine> ToLines(SoundTransferPlan p) => p.Items.Select(i =>
        new CopyLine(i.SourceSlot, i.Name, i.TargetSlot, i.Overwrites, i.Warnings)).ToList();
}

/// <summary>
/// A copy as put in front of the operator: a headline, the plan behind it,
/// and the lines that describe it.
/// </summary>
public sealed record EditPlan(string Headline, CopyPlan Plan, IReadOnlyList<string> Lines)
{
    public bool CanApply => Plan.CanApply;
}
