/*
 * Plans and applies copy, move and delete batches for entries in the bank files of one SET
 * category. Plan validates the request, loads each bank it touches into a cached BankState,
 * snapshots the raw bytes of every file it reads, and records an ordered list of (source, target)
 * operations plus notes and warnings. Problems with the input are collected as plan errors instead
 * of being thrown. Apply calls Stage, which rejects the plan if any snapshot or sibling listing
 * has changed since planning. Stage then lifts every source entry before removing any slot, and
 * writes the entries into their targets in a SetEditSession that Apply commits.
 */
using System.Security.Cryptography;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Core.Editing;

/// <summary>Transactional batch planning for copying, moving and deleting one SET category.</summary>
public static class EntryBatch
{
    /// <summary>Copies, moves, or deletes a group of selected entries within one SET.</summary>
    public static EntryBatchPlan Plan(string root, SetCategory category, IReadOnlyList<EntryAddress> sources,
        EntryBatchMode mode, string? targetBank = null, int startSlot = 0)
    {
        // A plan built from the unresolved root exists before Path.GetFullPath runs, so the catch
        // below still has a plan to record the error on if that call throws.
        EntryBatchPlan plan = new(root, category, mode);
        try
        {
            plan = new(Path.GetFullPath(root), category, mode);
            if (!Directory.Exists(plan.Root)) throw new InvalidDataException("SET root does not exist.");
            if (Path.GetExtension(plan.Root.TrimEnd(Path.DirectorySeparatorChar)).Equals(".SOLMEREX", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Only KORF SET bank files are supported, not Pa5X SOLMEREX folders.");
            if (category is not (SetCategory.Sound or SetCategory.Style or SetCategory.Performance or SetCategory.Pad))
                throw new InvalidDataException("Only Sound (.PCG), Style (.STY), Performance (.PRF) and Pad (.PAD) are supported.");
            if (!Enum.IsDefined(mode)) throw new InvalidDataException("Invalid batch mode.");
            if (sources is not { Count: > 0 }) throw new InvalidDataException("No source entries selected.");

            // Duplicates are detected case-insensitively on the normalized address. The list keeps
            // the caller's order, which decides the order of destination slots.
            HashSet<EntryAddress> selected = new(AddressComparer.Instance);
            List<EntryAddress> ordered = [];
            foreach (EntryAddress raw in sources)
            {
                if (raw is null) throw new InvalidDataException("Invalid source address.");
                EntryAddress source = new(NormalizeBank(plan, raw.BankFile), raw.Slot);
                if (!selected.Add(source)) throw new InvalidDataException($"Duplicate source: {Display(source)}.");
                // LoadBank caches each bank in plan.Banks, so several sources from the same bank
                // parse it only once.
                BankState bank = LoadBank(plan, source.BankFile, false);
                CheckSlot(source, bank.Capacity);
                if (!bank.Document.IsSlotUsed(source.Slot)) throw new InvalidDataException($"Source is empty: {Display(source)}.");
                ordered.Add(source);
            }
            // At this point plan.Banks holds only the source banks. Every one of them must share
            // the first source's index format.
            KorfIndexFormat format = plan.Banks[ordered[0].BankFile].Document.Format;
            if (plan.Banks.Values.Any(b => b.Document.Format != format))
                throw new InvalidDataException("Source bank index formats differ; no format conversion is performed.");

            if (mode == EntryBatchMode.Delete)
            {
                foreach (EntryAddress source in ordered)
                {
                    // A delete has no destination and displaces nothing, so the target and
                    // displaced-name fields stay null.
                    plan.ChangeList.Add(new(source, null, NameAt(plan, source), null));
                    plan.Operations.Add((source, null));
                    plan.Notes.Add($"Delete '{NameAt(plan, source)}': {Display(source)}.");
                }
            }
            else
            {
                if (targetBank is null) throw new InvalidDataException("A target bank is required.");
                string target = NormalizeBank(plan, targetBank);
                // The target may be missing, in which case LoadBank plans a new empty bank for it.
                BankState targetState = LoadBank(plan, target, true);
                if (targetState.Document.Format != format)
                    throw new InvalidDataException("Source and target bank index formats differ; no format conversion is performed.");
                if (category == SetCategory.Sound && ordered.Any(a => SetLayoutRules.IsDrumBankFile(a.BankFile) != SetLayoutRules.IsDrumBankFile(target)))
                    throw new InvalidDataException("Cannot copy or move between melodic sound and drum-kit banks.");
                // Only the first destination is checked here; later ones are checked against
                // capacity inside the loop.
                CheckSlot(new(target, startSlot), targetState.Capacity);

                // Holds the target slots in use, and grows as destinations are assigned so a copy
                // never reuses a slot it has already handed out.
                HashSet<int> occupied = targetState.Document.Items.Select(i => (int)i.Slot).ToHashSet();
                // Maps each destination to the source that fills it. The Move chain walk below
                // follows these links backwards.
                Dictionary<EntryAddress, EntryAddress> desired = new(AddressComparer.Instance);
                int next = startSlot;
                foreach (EntryAddress source in ordered)
                {
                    // A copy skips occupied slots, while a move takes consecutive slots from
                    // startSlot and may displace entries. For example, copying two entries into a
                    // bank using slots 0, 1 and 3, with startSlot 0, gives destinations 2 and 4.
                    if (mode == EntryBatchMode.Copy)
                        while (next < targetState.Capacity && occupied.Contains(next)) next++;
                    if (next >= targetState.Capacity) throw new InvalidDataException($"Not enough target slots (capacity {targetState.Capacity}); the entire batch is refused.");
                    EntryAddress destination = new(target, next++);
                    occupied.Add(destination.Slot);
                    desired.Add(destination, source);
                    // A destination that holds an entry which is itself selected is not reported
                    // as displaced, because that entry is leaving for its own destination.
                    string? displaced = targetState.Document.IsSlotUsed(destination.Slot) && !selected.Contains(destination)
                        ? NameAt(plan, destination) : null;
                    plan.ChangeList.Add(new(source, destination, NameAt(plan, source),
                        mode == EntryBatchMode.Move ? displaced : null));
                    // A source that already sits at its destination needs no operation.
                    if (!AddressComparer.Instance.Equals(source, destination)) plan.Operations.Add((source, destination));
                    plan.Notes.Add($"{mode} '{NameAt(plan, source)}': {Display(source)} -> {Display(destination)}" +
                        (displaced is not null && mode == EntryBatchMode.Move ? $" (swap with '{displaced}')." : "."));
                }

                if (mode == EntryBatchMode.Move)
                {
                    // Warns when a destination is a selected source that is moving somewhere else,
                    // so several moves overlap.
                    if (desired.Any(p => selected.Contains(p.Key) && !AddressComparer.Instance.Equals(p.Key, p.Value)))
                        plan.WarningList.Add("Overlapping addresses are moved simultaneously: selected target entries move to their own destinations; an unselected displaced entry returns to the freed source at the head of its move chain.");
                    // Each unselected entry sitting at a destination must go somewhere. Following
                    // desired backwards from its slot finds the source slot at the head of the
                    // chain, which nothing refills.
                    foreach (EntryAddress overwritten in desired.Keys)
                    {
                        if (selected.Contains(overwritten) || !targetState.Document.IsSlotUsed(overwritten.Slot)) continue;
                        EntryAddress freed = desired[overwritten];
                        HashSet<EntryAddress> chain = new(AddressComparer.Instance) { overwritten };
                        // Example: sources #1 and #2 move to #2 and #3, and #3 holds an unselected
                        // entry X. The walk goes #3 to #2 to #1, and #1 has no incoming move, so X
                        // moves to #1.
                        while (desired.TryGetValue(freed, out EntryAddress? upstream))
                        {
                            // Revisiting an address means the links form a loop, so no free slot
                            // can be found.
                            if (!chain.Add(freed)) throw new InvalidDataException("Ambiguous overlapping move; the entire batch is refused.");
                            freed = upstream;
                        }
                        // This operation reads the displaced entry, which Stage lifts before the
                        // move into its slot removes it.
                        plan.Operations.Add((overwritten, freed));
                        plan.WarningList.Add($"Swap: Displaced '{NameAt(plan, overwritten)}' at {Display(overwritten)} returns to freed {Display(freed)}; no entry is overwritten.");
                    }
                    // Every move already in place and no displacement means nothing would change.
                    if (plan.Operations.Count == 0) throw new InvalidDataException("No changes: all entries already occupy their target slots.");
                }
            }

            // The is-pattern groups Move or Delete, so the warning applies only to Sound moves and
            // deletes.
            if (category == SetCategory.Sound && mode is EntryBatchMode.Move or EntryBatchMode.Delete)
                plan.WarningList.Add($"Sound {mode}: references in styles, keyboard sets/performances and pads remain at their original bank/slot addresses and may play different or missing sounds. No reference remapping is performed. Choose APPLY only if you intend to change these assignments.");
            if (category == SetCategory.Sound && mode == EntryBatchMode.Copy)
                plan.Notes.Add("Copy stays within the same SET: PCM/MULTISMP samples and sound references are unchanged.");
        }
        catch (Exception ex) when (IsInputError(ex)) { plan.ErrorList.Add(ex.Message); }
        // Only the errors accepted by IsInputError are captured in the plan; other exceptions
        // propagate to the caller.
        return plan;
    }

    /// <summary>
    /// Turns every expected failure, from the plan, the output options, staging or committing, into
    /// a failed SetEditResult rather than an exception.
    /// </summary>
    public static SetEditResult Apply(EntryBatchPlan plan, OutputOptions output)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(output);
        // A plan that cannot be applied but has no errors is reported as "No changes."
        if (!plan.CanApply) return Fail(plan.Errors.Count > 0 ? plan.Errors : ["No changes."]);
        if (output.Mode == OutputMode.NewFolder && string.IsNullOrWhiteSpace(output.OutputParent))
            return Fail(["OutputParent is required for NewFolder output."]);
        try
        {
            return Stage(plan).Commit(output);
        }
        catch (Exception ex) when (IsInputError(ex) || ex is InvalidOperationException)
        {
            return Fail([ex.Message]);
        }
    }

    // The session Apply commits, with the batch staged; what it throws Apply reports as a failure.
    internal static SetEditSession Stage(EntryBatchPlan plan)
    {
        // The listings and bytes gathered during planning are compared with the disk first, so
        // nothing is staged over a SET that has changed. The lists compare equal because FilesIn
        // sorts the same way both times.
        foreach ((string directory, string[] files) in plan.SiblingFiles)
            if (!FilesIn(plan.Root, directory, plan.Category).SequenceEqual(files, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException($"Bank siblings changed since planning: {directory}. Re-plan before applying.");
        foreach ((string file, byte[]? before) in plan.Snapshots)
        {
            string path = Path.Combine(plan.Root, file);
            // A file missing at planning counts as changed if it now exists. A file that existed
            // counts as changed if it is now gone or its bytes differ. A directory at the path
            // always counts as changed.
            bool changed = Directory.Exists(path) || (before is null ? File.Exists(path) : !File.Exists(path) || !SameBytes(before, SetEditSession.ReadShared(path)));
            if (changed) throw new InvalidDataException($"Bank changed since planning: {file}. Re-plan before applying.");
        }

        SetEditSession session = new(plan.Root);
        Dictionary<string, KorfDocument> documents = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string file, BankState state) in plan.Banks)
        {
            // A bank planned as new is created empty with the format chosen during planning.
            KorfDocument document = session.OpenOrCreate(file, () => KorfDocument.CreateEmpty(state.Document.Format));
            byte[]? before = plan.Snapshots[file];
            // The reopened document is saved again and compared with the snapshot, so a save that
            // does not reproduce those bytes also refuses the batch.
            if (before is not null && !SameBytes(before, document.Save())) throw new InvalidDataException($"Bank changed while opening: {file}. Re-plan before applying.");
            // A bank planned as new must still be empty when the session opens it.
            if (plan.Snapshots[file] is null && document.Items.Count != 0) throw new InvalidDataException($"Target appeared while opening: {file}. Re-plan before applying.");
            documents.Add(file, document);
        }
        // Items are captured before any slot is removed. A displaced entry, or a selected entry
        // standing at another entry's destination, is still readable at its original slot.
        var transfer = plan.Operations.Select(o => (
            From: o.Source,
            To: o.Target,
            Items: documents[o.Source.BankFile].At(o.Source.Slot).ToArray())).ToArray();
        // An empty capture means a planned source slot no longer holds an entry.
        if (transfer.Any(o => o.Items.Length == 0)) throw new InvalidDataException("Source entry changed since planning.");

        // Deletes and moves clear all their source slots before anything is placed. This frees the
        // slots that moved and displaced entries go into.
        if (plan.Mode != EntryBatchMode.Copy)
            foreach (var source in transfer)
            {
                SetLayoutRules.RemoveSlot(documents[source.From.BankFile], source.From.Slot);
                foreach (KorfItem item in source.Items) session.Touch(source.From.BankFile, item.Kind, item.Slot);
            }
        foreach (var operation in transfer)
        {
            if (operation.To is null) continue;
            KorfDocument targetDocument = documents[operation.To.BankFile];
            // After the removals every target should be empty. An occupied target means two
            // operations resolved to the same slot.
            if (targetDocument.IsSlotUsed(operation.To.Slot)) throw new InvalidDataException($"Ambiguous target collision: {Display(operation.To)}. Nothing was written.");
            BankState target = plan.Banks[operation.To.BankFile];
            // Each item is restamped with the target bank's byte and slot before insertion.
            KorfItem[] items = operation.Items.Select(i => i.WithBankSlot(target.Bank, (byte)operation.To.Slot)).ToArray();
            if (plan.Category == SetCategory.Style)
            {
                // ValidateDocument guarantees that each style slot holds exactly one style item
                // and one settings item, so Single cannot fail on planned data.
                KorfItem style = items.Single(i => i.Kind == KorfKind.Style);
                KorfItem settings = items.Single(i => i.Kind == KorfKind.StyleHeader);
                // In a grouped bank the style goes after the last style and its settings go at
                // the end, which keeps the grouped order.
                if (target.Grouped)
                {
                    // If no style item remains, FindLastIndex returns -1 and the style goes in at
                    // index 0.
                    int lastStyle = targetDocument.Items.FindLastIndex(i => i.Kind == KorfKind.Style);
                    targetDocument.Items.Insert(lastStyle + 1, style);
                    targetDocument.Items.Add(settings);
                }
                else SetLayoutRules.PutStyle(targetDocument, style, settings);
            }
            else foreach (KorfItem item in items) SetLayoutRules.PutSingle(targetDocument, item);
            foreach (KorfItem item in items) session.Touch(operation.To.BankFile, item.Kind, item.Slot);
        }
        // A changed bank left with no items is removed rather than written as an empty file.
        foreach ((string file, KorfDocument document) in documents)
            if (document.Items.Count == 0 && session.ChangedFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                session.RemoveFile(file);
        // Warnings are recorded ahead of notes, each prefixed with "WARNING: ".
        foreach (string warning in plan.Warnings) session.Note("WARNING: " + warning);
        foreach (string note in plan.Notes) session.Note(note);
        return session;
    }

    /// <summary>
    /// Resolves a bank name to a root-relative path in the form used as the key for plan.Banks and
    /// plan.Snapshots.
    /// </summary>
    private static string NormalizeBank(EntryBatchPlan plan, string bank)
    {
        if (string.IsNullOrWhiteSpace(bank)) throw new InvalidDataException("A bank file is required.");
        // Both separator styles are accepted, so a name written with either one maps to the same
        // key.
        bank = bank.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(plan.Root, bank));
        // A path that leaves the root is rejected before the relative path is taken.
        if (!SetEditSession.IsInside(full, plan.Root)) throw new InvalidDataException("Bank must be inside the same SET root.");
        string relative = Path.GetRelativePath(plan.Root, full);
        var layout = SetCatalog.Layout[plan.Category];
        // The file must sit directly in one of the category's folders; a subfolder or the root
        // itself gives a directory name that does not match.
        if (!Path.GetExtension(relative).Equals(layout.Ext, StringComparison.OrdinalIgnoreCase) ||
            !layout.Folders.Contains(Path.GetDirectoryName(relative), StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException($"{bank}: category requires {layout.Ext} bank files in {string.Join("/", layout.Folders)}.");
        if (Directory.Exists(full)) throw new InvalidDataException($"{relative}: folder banks are not supported; KORF files only.");
        return relative;
    }

    /// <summary>
    /// Returns the cached BankState or builds one. Along the way it records the raw bytes, the bank
    /// byte, a format for a new bank, the slot capacity and whether the bank is grouped.
    /// </summary>
    private static BankState LoadBank(EntryBatchPlan plan, string file, bool allowMissing)
    {
        if (plan.Banks.TryGetValue(file, out BankState? cached)) return cached;
        string path = Path.Combine(plan.Root, file);
        // A null snapshot records that the file was absent. Stage later requires it to still be
        // absent.
        byte[]? bytes = File.Exists(path) ? SetEditSession.ReadShared(path) : null;
        plan.Snapshots[file] = bytes;
        if (bytes is null && !allowMissing) throw new InvalidDataException($"Source bank does not exist: {file}.");
        KorfDocument? document = bytes is null ? null : KorfDocument.Parse(bytes);
        if (document is not null) ValidateDocument(plan.Category, file, bytes!, document);
        // Null when the file is missing or has no items; ValidateDocument has already rejected
        // items without a single bank byte.
        byte? bank = document?.Bank;
        List<KorfDocument> existing = [];
        List<KorfDocument> siblings = [];
        if (!bank.HasValue)
        {
            // A Sound bank number comes from its file name. Other categories scan the folder
            // first.
            if (plan.Category == SetCategory.Sound) bank = SetLayoutRules.KnownSoundBank(Path.GetFileName(file));
            else
            {
                // The folder listing is stored so Stage can detect files added or removed since
                // planning.
                string directory = Path.GetDirectoryName(file)!;
                string[] files = FilesIn(plan.Root, directory, plan.Category);
                plan.SiblingFiles[directory] = files;
                foreach (string sibling in files)
                {
                    byte[] sibBytes = SetEditSession.ReadShared(Path.Combine(plan.Root, sibling));
                    // A sibling read twice during one planning run must have the same bytes both
                    // times.
                    if (plan.Snapshots.TryGetValue(sibling, out byte[]? previous) && previous is not null && !SameBytes(previous, sibBytes))
                        throw new InvalidDataException($"Bank changed during planning: {sibling}.");
                    plan.Snapshots[sibling] = sibBytes;
                    KorfDocument sibDoc = KorfDocument.Parse(sibBytes);
                    existing.Add(sibDoc);
                    // Banks in the same family are those whose file names match once trailing
                    // digits are removed. Only these decide a Pad format when the folder's formats
                    // are mixed.
                    if (SameFamily(sibling, file)) siblings.Add(sibDoc);
                }
                bank = SetLayoutRules.BankNumberForNewFile(plan.Root, file);
            }
        }
        if (!bank.HasValue) throw new InvalidDataException($"{file}: bank number is unknown; cannot create or populate this bank safely.");
        // An existing Sound bank whose byte disagrees with the one its file name gives is refused.
        if (plan.Category == SetCategory.Sound && SetLayoutRules.KnownSoundBank(Path.GetFileName(file)) is byte known && known != bank)
            throw new InvalidDataException($"{file}: bank byte 0x{bank:X2} does not match the known User bank 0x{known:X2}.");
        // The first loaded bank's format, or null when this is the first bank loaded.
        KorfIndexFormat? expected = plan.Banks.Values.FirstOrDefault()?.Document.Format;
        // A missing bank takes the folder's single format. If there is none, it takes the format
        // of the banks already loaded. Mixed formats are refused, except that Pad banks can use
        // their family's single format or the already-loaded format.
        if (document is null)
        {
            KorfIndexFormat[] formats = existing.Select(d => d.Format).Distinct().ToArray();
            KorfIndexFormat format = formats.Length <= 1 ? formats.FirstOrDefault(expected ?? KorfIndexFormat.Unknown)
                : plan.Category == SetCategory.Pad && siblings.Select(d => d.Format).Distinct().ToArray() is { Length: 1 } siblingFormats ? siblingFormats[0]
                : plan.Category == SetCategory.Pad && expected is { } expectedFormat && formats.Contains(expectedFormat) ? expectedFormat
                : throw new InvalidDataException("Sibling bank index formats differ; cannot create target bank.");
            // Reached when no sibling and no loaded bank supplies a format.
            if (format == KorfIndexFormat.Unknown) throw new InvalidDataException("Cannot determine target KORF index format.");
            document = KorfDocument.CreateEmpty(format);
            plan.WarningList.Add($"New bank will be created: {file} (bank byte 0x{bank:X2}, {format}); original SET is unchanged.");
        }

        // The capacity of a new bank is judged from the loaded banks and the siblings. An existing
        // bank is judged only from itself.
        IEnumerable<KorfDocument> formatCheck = bytes is null
            ? plan.Banks.Values.Select(b => b.Document).Concat(existing)
            : [document];
        // Pad and Performance capacity grows to cover the highest used slot. For example, a
        // Performance bank whose highest slot is 39 gets capacity max(32, 40) = 40.
        int capacity = plan.Category switch
        {
            SetCategory.Sound => SetLayoutRules.SoundCapacity,
            SetCategory.Style => formatCheck.Select(d => SetLayoutRules.StyleCapacity(d, document.Format)).DefaultIfEmpty(SetLayoutRules.StyleCapacity(document, document.Format)).Max(),
            SetCategory.Pad => Math.Max(Directory.Exists(Path.Combine(plan.Root, "KEYBOARDSET")) ? 48 : 32,
                formatCheck.SelectMany(d => d.Items).Select(i => i.Slot + 1).DefaultIfEmpty(0).Max()),
            _ => Math.Max(32, formatCheck.SelectMany(d => d.Items).Select(i => i.Slot + 1).DefaultIfEmpty(0).Max())
        };
        // Grouped means every style item comes before every settings item. Needing more than two
        // items keeps a single style/settings pair from counting, and with no settings item
        // FindIndex returns -1, so the bank is not grouped.
        bool grouped = document.Items.Count > 2 && document.Items.FindLastIndex(i => i.Kind == KorfKind.Style)
            < document.Items.FindIndex(i => i.Kind == KorfKind.StyleHeader);
        // The state is cached even for a bank planned as new, so later lookups and Stage see the
        // same document and format.
        BankState state = new(document, bank.Value, capacity, grouped);
        plan.Banks.Add(file, state);
        return state;
    }

    /// <summary>
    /// Rejects a parsed bank whose item grouping, slots or index subtypes do not fit the category.
    /// </summary>
    private static void ValidateDocument(SetCategory category, string file, byte[] bytes, KorfDocument document)
    {
        if (document.Items.Count > 0 && !document.Bank.HasValue) throw new InvalidDataException($"{file}: mixed bank bytes.");
        int capacity = category switch
        {
            SetCategory.Style => SetLayoutRules.StyleCapacity(document, document.Format),
            SetCategory.Sound => SetLayoutRules.SoundCapacity,
            _ => 256
        };
        // Items are grouped by slot. A style slot needs exactly one style item and one settings
        // item; other categories need exactly one item of the category's kind.
        foreach (IGrouping<byte, KorfItem> slot in document.Items.GroupBy(i => i.Slot))
        {
            bool validSlot = category == SetCategory.Style
                ? slot.Count() == 2 && slot.Count(i => i.Kind == KorfKind.Style) == 1 && slot.Count(i => i.Kind == KorfKind.StyleHeader) == 1
                : slot.Count() == 1 && slot.Single().Kind == category switch { SetCategory.Pad => 9, SetCategory.Sound => KorfKind.Sound, _ => 1 };
            if (!validSlot) throw new InvalidDataException($"{file} #{slot.Key + 1}: invalid entry kinds/group.");
            CheckSlot(new(file, slot.Key), capacity);
        }
        // The raw index is parsed separately, and its records are matched with document items by
        // position.
        KorfIndex index = KorfIndex.Parse(bytes, KorfContainer.Parse(bytes));
        for (int i = 0; i < document.Items.Count; i++)
        {
            KorfItem item = document.Items[i];
            if (item.IsCompressed) item.Decode();
            // Performance banks skip the subtype check.
            if (category != SetCategory.Performance)
            {
                byte[] subtype = index.Records[i].SubType;
                // The two subtype bytes must equal bits 16 to 23 and 8 to 15 of BlockType. For
                // example, BlockType 0x123456 requires subtype {0x12, 0x34}.
                if (subtype.Length != 2 || subtype[0] != (byte)(item.BlockType >> 16) || subtype[1] != (byte)(item.BlockType >> 8))
                    throw new InvalidDataException($"{file} #{item.Slot + 1}: index subtype does not match content block.");
            }
        }
    }

    /// <summary>
    /// Compares file names case-insensitively after removing the extension and trailing digits, so
    /// PAD01 and PAD12 are in the same family.
    /// </summary>
    private static bool SameFamily(string a, string b)
    {
        static string Prefix(string file) => Path.GetFileNameWithoutExtension(file).TrimEnd('0','1','2','3','4','5','6','7','8','9');
        return Prefix(a).Equals(Prefix(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the category's bank files in one folder as root-relative paths, or an empty array
    /// when the folder is missing.
    /// </summary>
    private static string[] FilesIn(string root, string directory, SetCategory category)
    {
        string path = Path.Combine(root, directory);
        if (!Directory.Exists(path)) return [];
        // Sorting case-insensitively makes two listings of the same folder compare equal in Stage.
        return Directory.GetFiles(path, "*" + SetCatalog.Layout[category].Ext, Fs.Ci)
            .Select(f => Path.GetRelativePath(root, f))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Slots are zero-based, so the valid range is 0 to capacity - 1.
    /// </summary>
    private static void CheckSlot(EntryAddress address, int capacity)
    {
        if (address.Slot < 0 || address.Slot >= capacity) throw new InvalidDataException($"{Display(address)}: slot out of range (zero-based 0..{capacity - 1}).");
    }

    /// <summary>
    /// Names the entry by the first item at the slot. The slot must be in use, or First throws.
    /// </summary>
    private static string NameAt(EntryBatchPlan plan, EntryAddress address) =>
        plan.Banks[address.BankFile].Document.At(address.Slot).First().Name;

    /// <summary>
    /// Shows slots one-based, so slot 0 appears as "#1".
    /// </summary>
    private static string Display(EntryAddress address) => $"{address.BankFile} #{address.Slot + 1}";

    /// <summary>
    /// Compares the SHA-256 hashes of the two arrays instead of the bytes directly.
    /// </summary>
    private static bool SameBytes(byte[] a, byte[] b) => SHA256.HashData(a).AsSpan().SequenceEqual(SHA256.HashData(b));

    /// <summary>
    /// These exception types count as planning or input errors. Plan records them in the plan, and
    /// Apply reports them as failures.
    /// </summary>
    private static bool IsInputError(Exception ex) => ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OverflowException;

    /// <summary>
    /// Builds a failed result from the given issue messages.
    /// </summary>
    private static SetEditResult Fail(IEnumerable<string> issues) => new() { Success = false, Issues = issues.ToArray() };

    /// <summary>
    /// Grouped decides whether Stage inserts styles by position or through PutStyle.
    /// </summary>
    internal sealed record BankState(KorfDocument Document, byte Bank, int Capacity, bool Grouped);

    /// <summary>
    /// Treats addresses as equal when the slots match and the bank paths match ignoring case, so
    /// differently cased names key the same entry.
    /// </summary>
    private sealed class AddressComparer : IEqualityComparer<EntryAddress>
    {
        internal static readonly AddressComparer Instance = new();
        /// <summary>
        /// Two null addresses compare equal, because both slots and both names are null.
        /// </summary>
        public bool Equals(EntryAddress? x, EntryAddress? y) =>
            x?.Slot == y?.Slot && StringComparer.OrdinalIgnoreCase.Equals(x?.BankFile, y?.BankFile);

        /// <summary>
        /// The hash uses the same case-insensitive string hash, so it agrees with Equals.
        /// </summary>
        public int GetHashCode(EntryAddress obj) => HashCode.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(obj.BankFile), obj.Slot);
    }
}
