using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;
using TORLEVEX.Engine.Licensing;
using Microsoft.Win32;

namespace TORLEVEX.Desktop;

/// <summary>
/// The Copy page: two slot grids and every copy operation between them. Nothing happens without a
/// preview ahead; changes go into a working copy (press Save SET to keep them).
/// </summary>
public sealed class CopyVm : PageVm
{
    /// <summary>One undo step: the set it left, the journal of an in-place write, the set before
    /// it, and a bank it added.</summary>
    private sealed record UndoStep(string Root, string Title, string? Journal, string? PreviousRoot,
        string? AddedBank = null);

    /// <summary>A planned change, with the panel and bank where its entries land.</summary>
    private sealed record Change(string Title, CopyPlan Plan, IReadOnlyList<string> Lines, SlotPanel Where,
        string BankRel, IReadOnlyList<int> Landing);

    /// <summary>
    /// One folder per process, since each start takes a new GUID, so two running copies of the
    /// program never mix their undo journals. ClearUndo removes it on close.
    /// </summary>
    private static readonly string UndoRoot = Path.Combine(Path.GetTempPath(), "KorgSetManager",
        "Undo", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Static, so every unattended write of this process lands in the same temporary folder and
    /// ClearUndo can find it.
    /// </summary>
    private static string? _unattendedOut;

    private readonly List<UndoStep> _undo = [];
    private readonly List<UndoStep> _redo = [];

    private ResultCard? _result;
    private SlotPanel? _focus;
    private CopyClip? _clip;
    private SetVm? _seenActive;
    private int _undoSerial;
    private CopyCompatibility? _pair;
    private string? _noBank;
    private string? _savedNote;

    private CategoryChoice _category = SlotPanel.Categories[0];
    private bool _bringSounds = true;
    private string _headline = "";

    public CopyVm(MainViewModel main) : base(main)
    {
        TargetPanel = new SlotPanel("TARGET", isTarget: true, main.Sets) { Host = this };
        SourcePanel = new SlotPanel("SOURCE", isTarget: false, main.Sets) { Host = this };
        Main.SetReplaced += OnSetReplaced;
        // Either panel showing another set means the pair verdict has to be worked out again.
        TargetPanel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SlotPanel.SetVm)) RefreshPair(); };
        SourcePanel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SlotPanel.SetVm)) RefreshPair(); };

        TileClickCommand = new Cmd(p =>
        {
            if (p is SlotTile t) t.Owner.Click(t, Keyboard.Modifiers.HasFlag(ModifierKeys.Control),
                Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        });
        UndoCommand = new Cmd(_ => StepAsync(undo: true), _ => Here && !Busy && _undo.Count > 0);
        RedoCommand = new Cmd(_ => StepAsync(undo: false), _ => Here && !Busy && _redo.Count > 0);
        CopyToTargetCommand = new Cmd(_ => CopyToTargetAsync(),
            _ => Here && !Busy && !CopyBlocked && SourcePanel.Selected.Any());
        CopyBankCommand = new Cmd(_ => CopyBankAsync(), _ => Here && !Busy && CopyBankRefusal == null);
        NewBankCommand = new Cmd(_ => NewBankAsync(), _ => Here && !Busy && NewBankRefusal == null);
        NewSetCommand = new Cmd(_ => NewSetAsync(), _ => Here && !Busy);
        // Without a tile parameter the command acts on the box the sound sheet shows.
        SoundsCommand = new Cmd(p => ShowSounds(p as SlotTile ?? _info),
            p => (p as SlotTile ?? _info)?.Item is { } item && SoundsAvailable(item));
        PlayCommand = new Cmd(p => PlayAsync(PickOne(p)), p => Here && PickOne(p)?.Item?.Category ==
                                                               SetCategory.Style);
        CopyItemsCommand = new Cmd(p => CopyItems(p as SlotTile),
            _ => Here && _focus is { } f && f.Selected.Any());
        PasteCommand = new Cmd(p => PasteAsync(p as SlotTile), _ => Here && !Busy && _clip != null);
        RenameCommand = new Cmd(p => RenameAsync(PickOne(p)), p => Here && !Busy && PickOne(p) is { IsEmpty: false });
        DeleteCommand = new Cmd(p => DeleteAsync(p as SlotTile, false), p => Here && !Busy && Targets(p as SlotTile).Count > 0);
        DeleteWithSoundsCommand = new Cmd(p => DeleteAsync(p as SlotTile, true),
            p => Here && !Busy && Targets(p as SlotTile).Count > 0 && Category.Category != SetCategory.Sound);
        PropertiesCommand = new Cmd(p => ShowPropertiesAsync(PickOne(p)), p => Here && PickOne(p)?.Item != null);
        SaveSetCommand = new Cmd(_ => SaveSetAsync(), _ => CanSave);
        FixSoundsCommand = new Cmd(_ => RemapWindow.Open(Main), _ => Main.Active != null);
        SelectAllCommand = new Cmd(_ => (_focus ?? TargetPanel).SelectAll(), _ => Here && !Busy);
        DeselectCommand = new Cmd(_ =>
        {
            TargetPanel.ClearSelection();
            SourcePanel.ClearSelection();
        }, _ => Here && (TargetPanel.HasSelection || SourcePanel.HasSelection));
    }

    // -- Page surface -------------------------------------------------------

    public ICommand SelectAllCommand { get; }

    public ICommand DeselectCommand { get; }

    public ICommand FixSoundsCommand { get; }

    public ICommand SaveSetCommand { get; }

    public override string Title => "Copy";

    /// <summary>
    /// The page grows taller while a report or a result card is shown.
    /// </summary>
    public override double MinPageHeight => HasReport || _result != null ? 750 : 650;

    public SlotPanel TargetPanel { get; }

    public SlotPanel SourcePanel { get; }

    public IReadOnlyList<CategoryChoice> Categories => SlotPanel.Categories;

    public ICommand TileClickCommand { get; }

    public ICommand UndoCommand { get; }

    public ICommand RedoCommand { get; }

    public ICommand CopyToTargetCommand { get; }

    public ICommand CopyBankCommand { get; }

    public ICommand NewBankCommand { get; }

    public ICommand NewSetCommand { get; }

    public ICommand SoundsCommand { get; }

    public ICommand PlayCommand { get; }

    public ICommand CopyItemsCommand { get; }

    public ICommand PasteCommand { get; }

    public ICommand PropertiesCommand { get; }

    public ICommand RenameCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand DeleteWithSoundsCommand { get; }

    /// <summary>The kind of item both panels show — changing it moves both panels along.</summary>
    public CategoryChoice Category
    {
        get => _category;
        set
        {
            // Null is ignored, and an unchanged choice does nothing, so the panels are not
            // reloaded needlessly.
            if (value == null || !Set(ref _category, value)) return;
            TargetPanel.ChangeCategory(value.Category);
            SourcePanel.ChangeCategory(value.Category);
            Raise(nameof(PropertiesHeader));
            RefreshPair();
        }
    }

    public string PropertiesHeader => Loc.X(_category.Category == SetCategory.Style ? "Style properties…" : "Properties…");

    public bool BringSounds { get => _bringSounds; set => Set(ref _bringSounds, value); }

    /// <summary>The pair verdict, once both ends show a SET of the same kind.</summary>
    public string? PairNotice => (Blocked ?? _pair?.Warning) is { } n ? Loc.Auto(n) : null;

    public bool HasPairNotice => PairNotice != null;

    public bool CopyBlocked => Blocked != null;

    public string CopyTip => Blocked is { } b ? Loc.F("Not possible with these two sets: {0}", Loc.Auto(b))
        : Loc.X("Copies the picked boxes of the SOURCE into the TARGET (from the box picked there, or the first free slot). Pick boxes on the right first.");

    /// <summary>What stands in the way of a copy between the two shown sets: the kind's
    /// compatibility, or a bank folder there is nowhere to copy into.</summary>
    private string? Blocked => _pair?.Refusal ?? _noBank;

    private string Kind => SlotPanel.KindWord(_category.Category);

    public string? NewBankRefusal => TargetPanel.SetVm is { } t
        ? TORLEVEX.Engine.NewSetService.AddBankRefusal(t.Set, _category.Category, OutputRegistry.Contains) is { } r ? Loc.Auto(r) : null
        : Loc.X("Load or create the target set first.");

    public string NewBankTip => NewBankRefusal ?? Loc.F("Adds an empty {0} bank (BANK01, BANK02, …) to the target. Ctrl+Z takes it back.", Kind);

    public string? CopyBankRefusal {
        get {
            // A bank that is only a place (IsPlace) has nothing on disk to copy from.
            if (SourcePanel.SetVm is null || SourcePanel.Bank is not { IsPlace: false }) return Loc.X("Load a source set and pick one of its banks.");
            if (TargetPanel.SetVm is null || TargetPanel.Bank is null) return Loc.X("Load or create the target set and pick the bank it goes into.");
            if (Blocked is { } why) return why;
            // For example, a source bank with 5 entries and a target bank with 3 free slots is
            // refused; 5 free slots are enough.
            int needed = SourcePanel.Tiles.Count(t => !t.IsEmpty);
            if (needed == 0) return Loc.X("The source bank is empty.");
            int room = TargetPanel.Tiles.Count(t => t.IsEmpty);
            return room < needed ? Loc.F("The target bank {0} has {1} free slots; the source bank has {2} entries. Pick (or make) a bank with room.", TargetPanel.Bank.Title, room, needed) : null;
        }
    }

    public string CopyBankTip => CopyBankRefusal is { } r ? r : Loc.F("Copies every entry of {0} into the target bank {1}, into its free slots in order (one step: Ctrl+Z takes it all back).", SourcePanel.Bank?.Title, TargetPanel.Bank?.Title);

    private void RefreshPair()
    {
        var category = _category.Category;
        var pair = TargetPanel.SetVm is { } t && SourcePanel.SetVm is { } s
            ? CopyService.Compatibility(s.Set, t.Set, category) : null;

        // for sounds, tell the target the sound places of the two sets
        TargetPanel.SetPlaces(category == SetCategory.Sound && TargetPanel.SetVm != null && SourcePanel.SetVm != null
            ? NewSetService.SoundPlaces(TargetPanel.SetVm.Set, SourcePanel.SetVm.Set) : Array.Empty<string>());

        // when the target has no bank of this kind, say up front whether + New bank can make one
        string? noBank = null;
        // Reported only when both panels show a set and the target has no bank of this kind at
        // all.
        if (TargetPanel.SetVm is { } tg && SourcePanel.SetVm != null && TargetPanel.Banks.Count == 0)
            noBank = Pa5xSoundTransfer.IsPa5x(tg.Set.Root) && NewSetService.HasFolderBanks(category)
                ? Loc.F("'{0}' has no {1} bank yet: + New bank makes one (in a set this program made).", tg.Name, Kind)
                : Loc.F("'{0}' has no {1} bank: there is no box to copy into (the program does not create bank files here).", tg.Name, Kind);

        // The notice and the copy tip are raised only when the verdict changed. The bank buttons
        // depend on more than the verdict, so they are refreshed every time.
        if (pair != _pair || noBank != _noBank)
        {
            _pair = pair;
            _noBank = noBank;
            Raise(nameof(PairNotice));
            Raise(nameof(HasPairNotice));
            Raise(nameof(CopyBlocked));
            Raise(nameof(CopyTip));
        }
        RaiseButtons();
    }

    /// <summary>The bank buttons' tips depend on the sets, the banks and the category.</summary>
    private void RaiseButtons()
    {
        Raise(nameof(NewBankTip));
        Raise(nameof(CopyBankTip));
        // Makes WPF ask every command's CanExecute again, since their conditions are not
        // observable properties.
        CommandManager.InvalidateRequerySuggested();
    }

    public ObservableCollection<string> Lines { get; } = [];

    public ObservableCollection<string> Warnings { get; } = [];

    public ObservableCollection<string> Errors { get; } = [];

    public bool HasReport => Lines.Count > 0 || Warnings.Count > 0 || Errors.Count > 0;

    public string Headline { get => _headline; private set => Set(ref _headline, value); }

    public ResultCard? Result { get => _result; private set { if (Set(ref _result, value)) Raise(nameof(MinPageHeight)); } }

    public string UndoTip => _undo.Count > 0 ? Loc.F("Undo: {0}", Loc.Auto(_undo[^1].Title)) : Loc.X("Nothing to undo");

    public string RedoTip => _redo.Count > 0 ? Loc.F("Redo: {0}", Loc.Auto(_redo[^1].Title)) : Loc.X("Nothing to redo");

    /// <summary>Where the changes are kept, stated plainly: the original SET is never modified.</summary>
    public string OutputText => _savedNote ?? (UnsavedRoots.Count > 0
        ? Loc.X("Your changes are in a working copy. Press Save SET to keep them.")
        : Loc.X("Your original SET is never changed. Changes are kept in a working copy until you press Save SET."));

    /// <summary>True while a set is being replaced.</summary>
    public bool SwappingSets => Main.Replacing;

    private bool Here => Main.Current == this || Main.Current == Main.Browse;

    public override Task OnShownAsync()
    {
        // A newly active set is put into the target once. After that the user may load another set
        // there without it being pushed back on each visit.
        if (Main.Active != null && !ReferenceEquals(Main.Active, _seenActive))
        {
            _seenActive = Main.Active;
            TargetPanel.SetVm = Main.Active;
        }
        if (TargetPanel.SetVm == null || !Main.Sets.Contains(TargetPanel.SetVm)) TargetPanel.SetVm = Main.Active;
        // The source gets the first open set other than the target. With only one set open it
        // stays empty.
        if (SourcePanel.SetVm == null || !Main.Sets.Contains(SourcePanel.SetVm))
            SourcePanel.SetVm = Main.Sets.FirstOrDefault(s => !ReferenceEquals(s, TargetPanel.SetVm));
        return Task.CompletedTask;
    }

    private void OnSetReplaced(SetVm old, SetVm now)
    {
        // After a commit or an undo the set is reopened as a new SetVm; a panel showing the old
        // one follows to the new one.
        if (ReferenceEquals(TargetPanel.SetVm, old)) TargetPanel.Refresh(now);
        if (ReferenceEquals(SourcePanel.SetVm, old)) SourcePanel.Refresh(now);
        if (ReferenceEquals(_seenActive, old)) _seenActive = now;
        RefreshPair();
    }

    public void Focus(SlotPanel panel) => _focus = panel;

    // -- The sound sheet: the picked box, named, with its sizes ------------

    private SlotTile? _info;

    /// <summary>The box whose sounds the sheet lists: the cursor's box, unless that is empty.</summary>
    public SlotTile? InfoTile => _info;

    public bool HasInfo => _info?.Item != null;

    public string InfoName => _info?.Item?.Name ?? Loc.X("Click a box to see what it is.");

    public string InfoLine => _info?.Item is { } item && _info.Owner.SetVm is { } set
        ? Describe(set.Set, item, _info) : "";

    /// <summary>The button that opens the sound sheet; for styles and pads it lists the sound
    /// names, whose reading depends on the set's kind.</summary>
    public string SoundsLabel => Loc.X(_info?.Item?.Category == SetCategory.Sound ? "Where it is used" : "Sounds it uses");

    public string SoundsTip => _info?.Item is null || SoundsAvailable(_info.Item)
        ? Loc.X(_info?.Item?.Category == SetCategory.Sound ? "The styles and pads of this set that play this sound." : "The user sounds this entry plays, and which of them the set does not have.")
        : Loc.X("Not read for this kind of entry (the sounds of keyboard sets, and Pa5X sound users of other sets, are not read by this program).");

    /// <summary>Called by a panel whenever its cursor moves. The sheet speaks about one panel at a
    /// time, so letting it go blank when the OTHER panel was clicked would erase what the user asked
    /// for — only an empty box in the SAME panel may let go of it.</summary>
    public void SelectionChanged(SlotPanel panel)
    {
        // Only a box with an entry can be shown on the sheet.
        var tile = panel.Cursor is { IsEmpty: false } c ? c : null;
        // An empty box clicked in the other panel leaves the sheet on what it shows. An empty box
        // in the sheet's own panel clears it.
        if (tile == null && _info != null && !ReferenceEquals(_info.Owner, panel)) return;
        _info = tile;
        Raise(nameof(InfoTile));
        Raise(nameof(HasInfo));
        Raise(nameof(InfoName));
        Raise(nameof(InfoLine));
        Raise(nameof(SoundsLabel));
        Raise(nameof(SoundsTip));
        RaiseButtons();
    }

    private static string Describe(OpenedSet set, SetItem item, SlotTile tile)
    {
        // Styles are named by their kind ("Style"), not by the reader's internal "Programs".
        var kind = Loc.X(item.Category switch
        {
            SetCategory.Style => "Style",
            SetCategory.Performance => "Keyboard set",
            SetCategory.Pad => "Pad",
            _ => "Sound",
        });
        var parts = new List<string?>
        {
            kind,
            Loc.F("{0} · {1}, slot {2}", tile.Owner.Role, item.BankName, item.Slot + 1),
        };
        // 1 << 20 is 1,048,576 bytes. So 1,572,864 bytes reads "1.5 MB" and 1,536 bytes reads "1.5
        // KB". 2,048 bytes reads "2 KB", since "#" drops a zero decimal.
        if (ItemSize(set, item) is { } size)
            parts.Add(size >= 1 << 20 ? $"{size / 1048576.0:0.0} MB" : $"{size / 1024.0:0.#} KB");
        if (tile.Usage is { Known: true } u)
            parts.Add(u.Count == 0 ? Loc.X("plays no user sound")
                : (u.Count == 1 ? Loc.X("1 user sound") : Loc.F("{0} user sounds", u.Count))
                  + (u.Missing > 0 ? Loc.F(", {0} missing", u.Missing) : Loc.X(", none missing")));
        return string.Join("  ·  ", parts);
    }

    private static long? ItemSize(OpenedSet set, SetItem item)
    {
        var bank = set.Banks(item.Category).FirstOrDefault(b => set.RelPath(b)
            .Equals(item.BankRel, StringComparison.OrdinalIgnoreCase));
        // Only folder banks keep one file per entry, so only they give a size. Any other bank, or
        // an empty slot, leaves the size out.
        if (bank is not { IsFolderBank: true } || bank.Get(item.Slot) is not { } entry) return null;
        // A file that cannot be read leaves the size out instead of failing the info line.
        try { return new FileInfo(entry.FilePath).Length; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static bool SoundsAvailable(SetItem item) => item.Category switch
    {
        SetCategory.Style or SetCategory.Pad or SetCategory.Sound => true,
        _ => false,
    };

    /// <summary>
    /// Opens the sound sheet as a dialog owned by the main window. The argument overrides which
    /// tile is shown; the button's own face passes none, so it shows the picked box.
    /// </summary>
    private void ShowSounds(SlotTile? tile)
    {
        if (SoundsWindow(tile) is { } sheet)
        {
            sheet.Owner = Application.Current.MainWindow;
            sheet.ShowDialog();
        }
    }

    /// <summary>The styles/pads-use-sounds sheet, or null when the tile is gone. Public so the
    /// journey can create the window and close it again.</summary>
    public PropertiesWindow? SoundsWindow(SlotTile? tile)
    {
        // Null when the tile has no entry or its panel no set, so the caller opens nothing.
        if (tile?.Item is not { } item || tile.Owner.SetVm is not { } set) return null;
        var rows = new List<PropertyRow>();
        if (item.Category == SetCategory.Sound)
        {
            // The direction the user picked: which STYLES and PADS this sound plays in. When the
            // set was not read for that, the sheet says so plainly instead of listing nothing.
            var users = UsageService.UsedBy(set.Set, item);
            var section = users == null ? Loc.X("Not read") : Loc.F("Used by {0} style(s) / pad(s)", users.Count);
            if (users == null)
                rows.Add(new(section, "", Loc.X("This program does not read that for this kind of set.")));
            else if (users.Count == 0)
                rows.Add(new(section, "", Loc.X("No style or pad of this set plays this sound.")));
            else rows.AddRange(users.Select((u, i) => new PropertyRow(section, (i + 1).ToString(), u)));
            return new(item.Name, rows, Loc.F("Where it is used - {0}", item.Name));
        }
        // Usage already read for the tile is reused; otherwise it is read now.
        var info = tile.Usage ?? UsageService.For(set.Set, item);
        if (!info.Known)
            rows.Add(new(Loc.X("Not read"), "", Loc.X(info.Note ?? "")));
        else if (info.Count == 0)
            rows.Add(new(Loc.X("Sounds it uses"), "", Loc.X("It plays only factory sounds (they are always on the keyboard).")));
        else
        {
            var section = Loc.F("Sounds it uses: {0}", info.Count)
                        + (info.Missing > 0 ? Loc.F(", {0} missing in this set", info.Missing) : Loc.X(", all in this set"));
            foreach (var use in info.Sounds)
                rows.Add(new(section, $"{use.Bank} · {use.Slot}",
                    (use.Missing ? Loc.X("MISSING") + "  " : use.Unsure ? Loc.X("(check)") + "  " : "")
                    + use.Name + (use.UsedIn.Length > 0 ? "   ·  " + use.UsedIn : "")));
            if (info.Note != null) rows.Add(new(section, Loc.X("Note"), Loc.Auto(info.Note)));
        }
        return new(item.Name, rows, Loc.F("Sounds it uses - {0}", item.Name));
    }

    // -- Loading a SET into a panel ----------------------------------------

    /// <summary>Shared by the quick button and Explorer: load a SET into that panel, and when it is
    /// the target made active so the other pages follow.</summary>
    public async Task LoadIntoAsync(SlotPanel panel)
    {
        Main.PickInExplorer(path => LoadPathAsync(panel, path));
        await Task.CompletedTask;
    }

    public async Task LoadPathAsync(SlotPanel panel, string path)
    {
        var vm = await Main.OpenAsync(path, false);
        if (vm == null)
        {
            Fail(Main.Status);
            return;
        }
        // Loading into the target also makes the set active. _seenActive is updated so
        // OnShownAsync does not put it in again.
        if (ReferenceEquals(panel, TargetPanel))
        {
            Main.Activate(vm);
            TargetPanel.SetVm = vm;
            _seenActive = vm;
        }
        else panel.SetVm = vm;
        Info(Loc.F("{0} is loaded as the {1}. Keyboard: {2}.", vm.Name, panel.Role, Loc.Auto(vm.Recognition.Text)));
    }

    // -- Selection for the buttons -----------------------------------------

    /// <summary>The tile a button acts on: the one it was clicked on, else the panel's cursor.</summary>
    private SlotTile? PickOne(object? parameter) => parameter is SlotTile t ? t : _focus?.Cursor;

    /// <summary>All the tiles an action applies to: a right-click on a selected tile acts on the
    /// whole selection of its panel, a click on an unselected entry on that entry alone.</summary>
    private List<SlotTile> Targets(SlotTile? tile) => tile is { IsSelected: true } s
        ? [.. s.Owner.Selected]
        : tile is { IsEmpty: false } t ? [t] : tile != null ? [] : [.. _focus?.Selected ?? []];

    // -- Reporting centre --------------------------------------------------

    private void ClearReport()
    {
        Lines.Clear();
        Warnings.Clear();
        Errors.Clear();
        Headline = "";
        Raise(nameof(HasReport));
        Raise(nameof(MinPageHeight));
    }

    private void ShowProblem(string headline, IEnumerable<string> reasons)
    {
        ClearReport();
        foreach (var reason in reasons) Errors.Add(Loc.Auto(reason));
        Headline = Loc.Auto(headline);
        Raise(nameof(HasReport));
        Raise(nameof(MinPageHeight));
        Fail(headline);
    }

    /// <summary>
    /// The licence is checked before the work starts — a user who tried and saw the result should
    /// not learn afterwards that saving is not included. Returns false, with a notice, when there
    /// is no licence.
    /// </summary>
    private bool LicenceFirst()
    {
        if (LicenceGate.IsLicensed) return true;
        try { LicenceGate.EnsureLicensed(); }
        catch (LicenceRequiredException e)
        {
            ShowProblem("Nothing was changed: saving needs a licence.", [e.Message]);
        }
        return false;
    }

    private void CopyItems(SlotTile? tile)
    {
        var picked = Targets(tile);
        if (picked.Count == 0) return;
        var owner = picked[0].Owner;
        if (owner.SetVm is not { } source || owner.Bank is not { } bank) return;
        // The clip keeps the set's root path, not its SetVm, because every commit reopens the set
        // as a new SetVm; paste looks the set up again by path.
        _clip = new(source.Set.Root, owner.Category, bank.Rel, picked.Select(t => t.Slot).ToList(),
            picked.Select(t => t.Name).ToList());
        Info(picked.Count == 1
            ? $"Copied '{_clip.Names[0]}'. Click the box where it should go and press Ctrl+V."
            : $"Copied {picked.Count} boxes. Click the box where they should start and press Ctrl+V.");
        CommandManager.InvalidateRequerySuggested();
    }

    public Task PasteAsync(SlotTile? tile)
    {
        if (_clip is not { } clip)
        {
            Info("Nothing is copied yet: pick boxes and press Ctrl+C.");
            return Task.CompletedTask;
        }
        // Paste goes to the clicked tile's panel, else the panel last focused, else the target.
        var dest = tile?.Owner ?? _focus ?? TargetPanel;
        if (dest.Bank is not { } bank || dest.SetVm is not { } target)
        {
            Fail("Choose a SET and a bank first, then paste.");
            return Task.CompletedTask;
        }
        if (clip.Category != dest.Category)
        {
            Fail("What was copied is another kind of item than this page shows.");
            return Task.CompletedTask;
        }
        // the copy lives only in memory: the source set must still be open and unchanged
        if (Main.Sets.FirstOrDefault(s => SamePath(s.Set.Root, clip.Root)) is not { } source)
        {
            Fail("The SET the boxes were copied from is no longer open.");
            return Task.CompletedTask;
        }
        if (!StillThere(source, clip))
        {
            Fail("The copied boxes have changed since: copy them again.");
            return Task.CompletedTask;
        }
        // With no tile the panel's cursor is the start; a null cursor lets TransferAsync take the
        // first free slot.
        return TransferAsync(source, clip.Category, clip.BankRel, clip.Slots, clip.Names, dest, bank, tile ?? dest.Cursor, forceCopy: true);
    }

    /// <summary>The copy button: always copies, never moves; the picked source boxes go into the
    /// target.</summary>
    public Task CopyToTargetAsync()
    {
        var picked = SourcePanel.Selected.ToList();
        if (picked.Count == 0 || SourcePanel.SetVm == null || SourcePanel.Bank == null)
        {
            Info("Pick boxes in the source (right) first.");
            return Task.CompletedTask;
        }
        if (Blocked is { } why)
        {
            ShowProblem("This cannot be copied into the target.", [why]);
            return Task.CompletedTask;
        }
        if (TargetPanel.SetVm == null || TargetPanel.Bank == null)
        {
            Fail("Choose a set and a bank in the target first.");
            return Task.CompletedTask;
        }
        return TransferAsync(SourcePanel.SetVm, SourcePanel.Category, SourcePanel.Bank.Rel, picked.Select(t => t.Slot).ToList(),
            picked.Select(t => t.Name).ToList(), TargetPanel, TargetPanel.Bank, TargetPanel.Cursor, forceCopy: true);
    }

    /// <summary>
    /// Copies every entry of the source bank into the target bank, into its free slots in order,
    /// starting at its first free slot. One undo step.
    /// </summary>
    public Task CopyBankAsync()
    {
        if (CopyBankRefusal is { } why)
        {
            ShowProblem("The bank cannot be copied.", [why]);
            return Task.CompletedTask;
        }
        var entries = SourcePanel.Tiles.Where(t => !t.IsEmpty).ToList();
        // First cannot fail here. The refusal check above proved the target has at least as many
        // free slots as the source has entries, and that there is at least one entry.
        var at = TargetPanel.Tiles.First(t => t.IsEmpty);
        // The null-forgiving operators rest on the same check, which refuses when either panel has
        // no set or bank.
        return TransferAsync(SourcePanel.SetVm!, SourcePanel.Category, SourcePanel.Bank!.Rel, entries.Select(t => t.Slot).ToList(),
            entries.Select(t => t.Name).ToList(), TargetPanel, TargetPanel.Bank!, at, forceCopy: true);
    }

    /// <summary>True when the copied slots of the set still hold the names that were copied.</summary>
    private static bool StillThere(SetVm set, CopyClip clip)
    {
        // Slots[n] pairs with Names[n]. A slot that is now empty, or holds another name, means the
        // clip no longer matches.
        var names = set.Set.Items(clip.Category, clip.BankRel, withHealth: false).ToDictionary(i => i.Slot, i => i.Name);
        for (int n = 0; n < clip.Slots.Count; n++)
            if (!names.TryGetValue(clip.Slots[n], out var name) || name != clip.Names[n]) return false;
        return true;
    }

    public void Drop(DragPayload payload, SlotPanel panel, SlotTile? tile, BankRow bank, bool ctrl)
    {
        _ = DropAsync(payload, panel, tile, bank, ctrl);
    }

    /// <summary>Dragged boxes: copied between sets, moved inside one set unless Ctrl is held.</summary>
    public Task DropAsync(DragPayload payload, SlotPanel panel, SlotTile? tile, BankRow bank, bool ctrl)
    {
        var from = payload.Source;
        if (from.SetVm == null || from.Bank == null || panel.SetVm == null || payload.Tiles.Count == 0)
            return Task.CompletedTask;
        return TransferAsync(from.SetVm, from.Category, from.Bank.Rel, payload.Tiles.Select(t => t.Slot).ToList(),
            payload.Tiles.Select(t => t.Name).ToList(), panel, bank, tile, ctrl);
    }

    /// <summary>
    /// A copy or move between two SETs (or inside one SET into an empty area). Asking before
    /// replacing an entry with the same name is the one ask that is always allowed: it prevents a
    /// silent difference between the lists in the two SETs.
    /// </summary>
    private Task TransferAsync(SetVm source, SetCategory category, string sourceBank,
        IReadOnlyList<int> slots, IReadOnlyList<string> names, SlotPanel panel, BankRow bank, SlotTile? tile, bool forceCopy)
    {
        if (panel.SetVm is not { } target) return Task.CompletedTask;
        var inside = SamePath(source.Set.Root, target.Set.Root);
        // Without a box picked, the first free run of slots is taken.
        int at;
        bool overwrite;
        if (tile == null)
        {
            // With no box picked, a move inside one set needs a free run as long as the selection.
            // A copy asks only for the first free slot and hands that start to the copy plan.
            at = FreeRun(target.Set, category, bank, inside && !forceCopy ? slots.Count : 1);
            overwrite = false;
            if (at < 0) { Fail(bank.Short + " has no free room for that."); return Task.CompletedTask; }
        }
        else
        {
            at = tile.Slot;
            // Dropping on a full box replaces from there. Dropping on an empty box never sets
            // overwrite.
            overwrite = !tile.IsEmpty;
        }

        // Only a drag inside one set without Ctrl is a move. Paste, the copy button and Copy bank
        // pass forceCopy, so they always copy, even into the set they came from.
        if (inside && !forceCopy)
        {
            if (bank.IsPlace)
            {
                Fail(bank.Title + " is not in this set yet: it is made by a copy from another set.");
                return Task.CompletedTask;
            }
            // onto itself: nothing to do
            if (string.Equals(bank.Rel, sourceBank, StringComparison.OrdinalIgnoreCase)
                && slots.Select((s, i) => s == at + i).All(x => x))
                return Task.CompletedTask;
            return CommitAsync(target, () =>
            {
                var plan = EditService.Move(target.Set, category, sourceBank, slots, bank.Rel, at);
                // Landing is the run from at: three entries moved to slot 7 land in 7, 8 and 9.
                return new(plan.Headline, plan.Plan, plan.Lines,
                    panel, bank.Rel, Enumerable.Range(at, slots.Count).ToList());
            });
        }

        // Only copies are checked for duplicate names; a move inside one set returned above, since
        // its names are already in the set.
        if (!ConfirmDuplicates(target.Set, category, names))
        {
            Info("Not copied: it is already there.");
            return Task.CompletedTask;
        }
        // BringSounds and the bank name are read here, on the UI thread. The build lambda runs
        // later on a worker thread inside CommitAsync.
        var bring = BringSounds;
        var bankName = bank.Short;
        return CommitAsync(target, () =>
        {
            var plan = CopyService.Plan(new(source.Set, category,
                sourceBank, slots, target.Set, bank.Rel, at, bring, Overwrite: overwrite));
            var copied = plan.Lines.Select(l => Loc.F("{0}  →  {1}, slot {2}", l.Name, bankName, l.TargetSlot + 1)
                + (l.Overwrites != null ? "   " + Loc.F("(replaces {0})", l.Overwrites) : "")
                + (l.Notes.Count > 0 ? "   · " + string.Join(" · ", l.Notes.Select(Loc.Auto)) : "")).ToList();
            var what = names.Count == 1 ? $"'{names[0]}'" : $"{names.Count} items";
            return new("Copy " + what + " into " + bankName, plan, copied, panel, bank.Rel,
                plan.Lines.Select(l => l.TargetSlot).ToList());
        });
    }

    /// <summary>The first slot where <paramref name="count"/> free slots follow one another.</summary>
    private static int FreeRun(OpenedSet set, SetCategory category, BankRow bank, int count)
    {
        var used = set.Items(category, bank.Rel, withHealth: false).Select(i => i.Slot).ToHashSet();
        // Tries every start from 0 to Capacity - count. With capacity 10, count 3 and used
        // {0,1,4}, starts 0 to 4 each hit a used slot, and start 5 (slots 5, 6, 7) is returned.
        // Returns -1 when no run fits, which includes a count larger than the capacity.
        for (int at = 0; at + count <= bank.Capacity; at++)
            if (Enumerable.Range(at, count).All(i => !used.Contains(i))) return at;
        return -1;
    }

    /// <summary>The target already has something called this: asking (and saying so) is not optional.</summary>
    private bool ConfirmDuplicates(OpenedSet target, SetCategory category, IReadOnlyList<string> names)
    {
        // An unattended run never asks and always puts the copy there.
        if (Main.Unattended) return true;
        // Grouping first keeps ToDictionary from throwing when the target already holds one name
        // twice; the first of them is the one shown. Names are matched exactly, case included.
        var have = target.Items(category, null, withHealth: false).GroupBy(i => i.Name).ToDictionary(g => g.Key, g => g.First());
        var dup = names.Distinct().Where(have.ContainsKey).ToList();
        if (dup.Count == 0) return true;
        // At most six names are listed, then an ellipsis; slots are shown counted from 1.
        var list = string.Join("\n", dup.Take(6).Select(n => "   " + Loc.F("{0}  ({1}, slot {2})", n, Path.GetFileNameWithoutExtension(have[n].BankRel), have[n].Slot + 1))) + (dup.Count > 6 ? "\n   …" : "");
        return MessageBox.Show(Application.Current.MainWindow,
            Loc.F("Already in the target SET:\n\n{0}\n\nPut it there again?", list),
            Loc.X("Same name again"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    // -- Making an empty SET and banks -------------------------------------

    public async Task NewSetAsync()
    {
        // Checked before the folder dialog: there is no sense asking where to put a set the licence
        // will not let the program write.
        if (!LicenceFirst()) return;
        var dialog = new NewSetWindow(DefaultNewSetFolder()) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;
        await CreateSetAsync(dialog.Folder, dialog.SetName);
    }

    /// <summary>
    /// The folder the New-SET dialog starts in: the user's last output folder when it still
    /// exists and is not inside a SET — otherwise Documents.
    /// </summary>
    private static string DefaultNewSetFolder()
    {
        var remembered = UserSettings.OutputFolder;
        return remembered != null && Directory.Exists(remembered)
               && WriteGuard.InsideSetRefusal(remembered) == null
            ? remembered
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    /// <summary>
    /// Creates an empty Pa5X set in the folder and loads it as the target.
    /// </summary>
    public Task CreateSetAsync(string folder, string name) => RunAsync(async () =>
    {
        if (!LicenceFirst()) return;
        string root;
        // The set is created off the UI thread. A licence refusal raised there is reported like
        // the check above.
        try { root = await Task.Run(() => NewSetService.CreatePa5x(folder, name)); }
        catch (LicenceRequiredException e) { ShowProblem("The new set was not created: saving needs a licence.", [e.Message]); return; }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
        { ShowProblem("The new set was not created.", [e.Message]); return; }
        OutputRegistry.Add(root); // a SET the user chose to create is saved in place like any SET this
                                  // program wrote: no output folder asked, the report kept next to it
        await LoadPathAsync(TargetPanel, root);
        ClearReport();
        Info("The empty set " + Path.GetFileName(root)
             + " is ready as the target. Drag styles, sounds or whole banks into it from the source on the right.");
        RefreshPair(); // the target has no banks yet, so the verdict line can already say so
    });

    /// <summary>+ NEW BANK: adds one empty bank of the page's kind to the TARGET and selects it.
    /// One undo step.</summary>
    public Task NewBankAsync() => RunAsync(async () =>
    {
        if (NewBankRefusal is { } refusal)
        {
            ShowProblem("No new bank.", [refusal]);
            return;
        }
        if (!LicenceFirst()) return;
        if (TargetPanel.SetVm is not { } target) return;
        var category = _category.Category;
        string rel;
        try { rel = await Task.Run(() => NewSetService.AddBank(target.Set, category,
            OutputRegistry.Contains)); }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
        { ShowProblem("No new bank.", [e.Message]); return; }

        var root = target.Set.Root;
        // The undo step records the added bank instead of a journal; undo removes the bank only
        // while it is still empty.
        Push(new(root, "New bank " + Path.GetFileName(rel), null, null, AddedBank: rel));
        // Reopening makes the panel list the new bank, so it can be selected next.
        await Main.ReplaceSetAsync(target, root);
        TargetPanel.SelectBank(rel);
        ClearReport();
        Info("New bank " + Path.GetFileName(rel) + " added to the target. Ctrl+Z takes it back.");
    });

    // -- Rename, delete, properties -----------------------------------------

    private Task RenameAsync(SlotTile? tile)
    {
        if (tile?.Item is not { } item || tile.Owner.SetVm is not { } target) return Task.CompletedTask;
        // An unattended run never asks, so the name stays null and nothing is renamed.
        var name = Main.Unattended ? null : InputDialog.Ask(Loc.X("Rename"), Loc.F("New name for '{0}'", item.Name),
            item.Name, Loc.X("Letters, digits and simple signs only. Styles and sounds: up to 16 characters (Pa5X: 24)."));
        // Cancelling or keeping the same name writes nothing.
        if (name == null || name == item.Name) return Task.CompletedTask;
        var panel = tile.Owner;
        return CommitAsync(target, () =>
        {
            var plan = EditService.Rename(target.Set, item, name);
            return new(plan.Headline, plan.Plan, plan.Lines, panel, item.BankRel, [item.Slot]);
        });
    }

    public Task DeleteAsync(SlotTile? tile, bool withSounds)
    {
        var picked = Targets(tile);
        if (picked.Count == 0 || picked[0].Owner.SetVm is not { } target || picked[0].Owner.Bank is not { } bank)
            return Task.CompletedTask;
        var category = picked[0].Owner.Category;
        var panel = picked[0].Owner;
        var slots = picked.Select(t => t.Slot).ToList();
        if (!Main.Unattended)
        {
            // At most eight names are listed, then an ellipsis.
            var list = string.Join("\n", picked.Take(8).Select(t => "   " + t.Name)) + (picked.Count > 8 ? "\n   …" : "");
            if (MessageBox.Show(Application.Current.MainWindow,
                    Loc.F("Delete from {0}{1}?\n\n{2}\n\nCtrl+Z brings it back.", target.Name, withSounds ? " " + Loc.X("(and the sounds only they use)") : "", list),
                    Loc.X("Delete"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return Task.CompletedTask;
        }
        return CommitAsync(target, () =>
        {
            var plan = EditService.Delete(target.Set, category, bank.Rel, slots, withSounds);
            // A delete leaves nothing to point at afterwards.
            return new(plan.Headline, plan.Plan, plan.Lines, panel, bank.Rel, []);
        });
    }

    private async Task PlayAsync(SlotTile? tile)
    {
        if (tile?.Item is not { Category: SetCategory.Style } item) return;
        if (tile.Owner.SetVm is not { } owner) return;
        await MiniPlayerWindow.PlayAsync(Main, owner.Set, item);
    }

    /// <summary>
    /// Reads a style's properties off a worker thread and hands the result to a STYLE dialog that
    /// can be corrected and SAVED as a work copy. Other entries keep the read-only dialog. Opens
    /// only after the whole read and parse succeeded.
    /// </summary>
    private async Task ShowPropertiesAsync(SlotTile? tile)
    {
        if (tile?.Item is not { } item || tile.Owner.SetVm is not { } owner) return;
        await RunAsync(async () =>
        {
            if (item.Category != SetCategory.Style)
            {
                new PropertiesWindow(item.Name, ItemProperties.Read(owner.Set, item)) { Owner = Application.Current.MainWindow }.ShowDialog();
                return;
            }
            try
            {
                var loaded = await Task.Run(() => StyleProperties.Load(owner.Set, item));
                StylePropertiesWindow? window = null;
                // The variable is declared first so the close callback handed to the view model
                // can refer to the window.
                window = new StylePropertiesWindow(new(Main, owner, item, loaded, () => window?.Close())) { Owner = Application.Current.MainWindow };
                window.ShowDialog();
            }
            catch (StylePlayException e)
            {
                Fail(e.Message);
            }
        });
    }

    // -- The single commit: plan → checklist → check → write ---------------

    /// <summary>
    /// Everything that writes goes through here: show the checklist, ask when there are warnings,
    /// write end-to-end into a SEPARATE output folder, and check what came out. The original is
    /// never touched. An undo step is kept per operation.
    /// </summary>
    private Task CommitAsync(SetVm target, Func<Change> build)
    {
        return RunAsync(async () =>
        {
            Change change;
            // The plan is built on a worker thread. An InvalidOperationException there means the
            // request cannot be carried out as asked, and nothing is written.
            try { change = await Task.Run(build); }
            catch (InvalidOperationException e)
            {
                ShowProblem("This cannot be done as asked.", [e.Message]);
                return;
            }
            // The checklist comes up BEFORE anything is written; the warnings are also put to the
            // user as a question.
            ClearReport();
            Result = null;
            foreach (var l in change.Lines) Lines.Add(Loc.Auto(l));
            // the plan's own warnings — compatibility notes — show in the report with the rest
            foreach (var w in change.Plan.Warnings) Warnings.Add(Loc.Auto(w));
            Headline = Loc.Auto(change.Title);
            Raise(nameof(HasReport));
            Raise(nameof(MinPageHeight));
            if (!change.Plan.CanApply)
            {
                ShowProblem("This cannot be done as asked.", change.Plan.Errors);
                return;
            }
            if (!ConfirmWarnings(change.Plan.Warnings))
            {
                Info("Nothing was changed.");
                return;
            }
            var root = target.Set.Root;
            // A root in OutputRegistry (a working copy, or a set this program created) is
            // rewritten in place with an undo journal. Any other set is written whole into a new
            // folder and is not changed itself.
            var inPlace = OutputRegistry.Contains(root);
            // The licence is checked before the job starts, not only at the end, so a job cannot
            // run through only to hit the wall after all the work was done.
            if (!LicenceFirst()) return;
            // A SET this program made already lives in its own output folder: its further changes
            // are rewritten into it, so no new folder is asked for and none is left behind per
            // change. The old version goes into the step's undo folder.
            string? parent = null;
            if (!inPlace)
            {
                parent = EnsureOutputFolder();
                if (parent == null) { Info("Nothing was changed."); return; }
            }
            // Only an in-place write uses this folder.
            var undo = NewUndoFolder();

            Info("Writing and checking…");
            CopyResult result;
            try
            {
                result = await Task.Run(() => inPlace
                    ? CopyService.ApplyInPlace(change.Plan, undo, OutputRegistry.Contains)
                    : CopyService.Apply(change.Plan, parent!));
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException or InvalidDataException)
            {
                ShowProblem("Nothing was changed.", [e.Message]);
                return;
            }
            if (!result.Success)
            {
                ShowProblem("Nothing was changed: the check after writing failed.", result.Issues);
                return;
            }

            // reopen the new result so what is on screen is what is on disk
            var newRoot = inPlace ? root : result.OutputRoot!;
            // Registering the new folder makes the next change to that set an in-place one.
            if (!inPlace) OutputRegistry.Add(newRoot);
            // A step into a new folder goes back to the set it came from; an in-place step keeps
            // its undo folder when one was written.
            if (!inPlace)
                Push(new(newRoot, change.Title, null, root));
            else if (TORLEVEX.Core.Editing.EditJournal.Exists(undo))
                Push(new(root, change.Title, undo, null));

            var reopened = await Main.ReplaceSetAsync(target, newRoot);
            // point at the entries where they landed
            if (change.Where is { } dest && ReferenceEquals(dest.SetVm, reopened))
                dest.Show(change.BankRel, change.Landing.ToHashSet());
            // Only a working copy waits for Save SET; a SET this program made is rewritten where
            // the user asked for it, so it is already saved.
            if (IsWorkingCopy(newRoot)) MarkUnsaved(newRoot);
            Info(Loc.Auto(change.Title) + Loc.X(": done and checked. Ctrl+Z takes it back. Press Save SET to keep the result."));
        });
    }

    /// <summary>The SETs this session changed and did not save yet.</summary>
    public HashSet<string> UnsavedRoots { get; } = new(StringComparer.OrdinalIgnoreCase);

    // -- Save SET: keep the work in the chosen output folder ----------------

    /// <summary>The one program-made folder every working copy lives in, so "what did the program
    /// change" has an answer that does not need any marking inside the set.</summary>
    public static string WorkFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Korg Set Manager", "Work");

    /// <summary>Save SET is offered only when the target set is one of the program's own working
    /// copies — i.e. there is unsaved work in it.</summary>
    public bool CanSave => !Busy && TargetPanel.SetVm is { } s && IsWorkingCopy(s.Set.Root);

    /// <summary>True when <paramref name="root"/> is one of this program's working copies.</summary>
    private static bool IsWorkingCopy(string root) => OutputRegistry.Contains(root)
        && SetEditSession.IsInside(root, WorkFolder);

    /// <summary>Working copies made this session; removed when the program closes.</summary>
    private readonly HashSet<string> _sessionWork = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Called when the program closes: every working copy this session made is removed,
    /// so the folder stays small.</summary>
    public void RemoveSessionWork()
    {
        foreach (var root in _sessionWork) RemoveWorkCopy(root);
    }

    /// <summary>At start-up: working copies older than a week are removed.</summary>
    public static void RemoveOldWork()
    {
        try
        {
            if (!Directory.Exists(WorkFolder)) return;
            foreach (var root in Directory.EnumerateDirectories(WorkFolder))
                if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(root) > TimeSpan.FromDays(7))
                    RemoveWorkCopy(root);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Removes a working copy — only when it really is one, so a mistaken path can never
    /// lead to anything else being deleted.</summary>
    private static void RemoveWorkCopy(string root)
    {
        try
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            // Only a folder whose parent is exactly WorkFolder is removed. Anything else,
            // including a folder deeper inside it, is left alone.
            if (!string.Equals(Path.GetDirectoryName(full), Path.TrimEndingDirectorySeparator(Path.GetFullPath(WorkFolder)),
                    StringComparison.OrdinalIgnoreCase))
                return;
            if (Directory.Exists(full)) Directory.Delete(full, true);
            // The report that goes with a working copy is named after its folder, e.g.
            // Work\Abc_report.txt, and is removed with it.
            var beside = full + "_report.txt";
            if (File.Exists(beside)) File.Delete(beside);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void MarkUnsaved(string root)
    {
        UnsavedRoots.Add(root);
        _sessionWork.Add(root);
        _savedNote = null;
        Raise(nameof(OutputText));
        CommandManager.InvalidateRequerySuggested();
    }

    public Task SaveSetAsync() => RunAsync(async () =>
    {
        if (TargetPanel.SetVm is not { } target || !IsWorkingCopy(target.Set.Root))
        {
            Info("There is nothing to save yet: change the SET first.");
            return;
        }
        // Saving is gated like writing: nothing further is done without a licence.
        if (!LicenceFirst()) return;

        // This is the same choice as DefaultNewSetFolder: the remembered folder when it exists and
        // is not inside a SET, else Documents.
        var documents = UserSettings.OutputFolder is { } remembered && Directory.Exists(remembered)
                        && WriteGuard.InsideSetRefusal(remembered) == null
            ? remembered
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var dialog = new SaveSetWindow(target.Set.Root, documents,
            () => Main.Sets.Select(s => s.Set.Root).Append(WorkFolder)) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        var folder = dialog.Folder;
        var name = dialog.SetName;
        var report = dialog.WithReport;
        Info("Saving and checking every file…");
        SaveSetResult result;
        try
        {
            // every open SET and the work folder are handed to the save, so it keeps clear of them
            var openRoots = Main.Sets.Select(s => s.Set.Root).Append(WorkFolder).ToList();
            result = await Task.Run(() => SetSaveService.Save(target.Set, folder, name, report, openRoots));
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowProblem("The SET was not saved.", [e.Message]);
            return;
        }
        // The folder is remembered only after a save that succeeded.
        UserSettings.OutputFolder = folder;
        // Only this set counts as saved; other changed sets stay in UnsavedRoots.
        UnsavedRoots.Remove(target.Set.Root); // the working copy is saved
        _savedNote = Loc.X("Saved:") + " " + result.SavedRoot;
        Raise(nameof(OutputText));
        Result = new(Main, "The SET is saved", success: true, result.SavedRoot,
            result.ReportPath ?? "", [], result.Files);
        Info(Loc.F("Saved to {0}: {1} files copied and checked", result.SavedRoot, result.Files)
             + (result.ReportPath != null ? Loc.X(", report written next to it.") : "."));
    });

    /// <summary>
    /// Called when closing the program: true when nothing unsaved is at risk or the user agrees to
    /// close anyway.
    /// </summary>
    public bool ConfirmClose()
    {
        // An unattended run closes without asking.
        if (UnsavedRoots.Count == 0 || Main.Unattended) return true;
        // The default button is Yes, which means go back. Only No closes, so pressing Enter keeps
        // the work.
        return MessageBox.Show(Application.Current.MainWindow,
            Loc.X("There are changes that were not saved. If you close now they are lost (your original SET is not affected).\n\nYes = go back and press Save SET\nNo = close without saving"),
            Loc.X("Unsaved changes"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) == MessageBoxResult.No;
    }

    // -- Output folder and confirmations -----------------------------------

    private bool ConfirmWarnings(IReadOnlyList<string> warnings)
    {
        if (warnings.Count == 0 || Main.Unattended) return true;
        var list = string.Join("\n", warnings.Take(6).Select(w => "• " + Loc.Auto(w)));
        // For example, nine warnings show six lines and then "…and 3 more".
        if (warnings.Count > 6) list += "\n" + Loc.F("• …and {0} more (see the report).", warnings.Count - 6);
        return MessageBox.Show(Application.Current.MainWindow,
            Loc.X("Please read before this is written:") + "\n\n" + list + "\n\n" + Loc.X("The original SET is not touched. Write the new SET anyway?"),
            Loc.X("Check first"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// The program's own folder for its working copies; an unattended run writes into a temporary
    /// folder instead.
    /// </summary>
    private string? EnsureOutputFolder()
    {
        if (Main.Unattended)
        {
            // Created once per process and reused by every later unattended write.
            _unattendedOut ??= Path.Combine(Path.GetTempPath(), "TORLEVEX_shot_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_unattendedOut);
            return _unattendedOut;
        }
        try
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(WorkFolder);
            return WorkFolder;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Fail(Loc.F("The program's working folder cannot be used: {0}", e.Message));
            return null;
        }
    }

    /// <summary>
    /// The serial is pre-incremented, so the first folder is UndoRoot\0001, then 0002. No two steps
    /// of a session share an undo folder.
    /// </summary>
    private string NewUndoFolder() => Path.Combine(UndoRoot, (++_undoSerial).ToString("D4"));

    private void Push(UndoStep step)
    {
        // A new step empties redo, because the undone steps no longer follow from the current
        // state.
        _undo.Add(step);
        _redo.Clear();
        RaiseUndo();
    }

    private void RaiseUndo()
    {
        Raise(nameof(UndoTip));
        Raise(nameof(RedoTip));
        CommandManager.InvalidateRequerySuggested();
    }

    // -- Undo and redo ------------------------------------------------------

    public Task UndoAsync() => StepAsync(undo: true);

    public Task RedoAsync() => StepAsync(undo: false);

    private Task StepAsync(bool undo) => RunAsync(async () =>
    {
        if (undo)
        {
            if (_undo.Count == 0) return;
        }
        else if (_redo.Count == 0) return;
        // The top step for the asked direction is read here but stays on its stack. It comes off
        // only after the disk work below succeeded, so a failure leaves both stacks as they were.
        var step = undo ? _undo[^1] : _redo[^1];

        // the open SET the step leaves, and the one it goes back (or on) to
        var expected = undo ? step.Root : step.PreviousRoot ?? step.Root;
        var next = undo ? step.PreviousRoot ?? step.Root : step.Root;
        // Null when the set the step leaves is no longer open. The step still moves between the
        // stacks, but no panel is reopened.
        var current = Main.Sets.FirstOrDefault(s => SamePath(s.Set.Root, expected));
        var inverse = step.Journal;
        try
        {
            // Undoing a NEW BANK removes the empty bank on disk; redoing it re-creates the empty bank.
            if (step.AddedBank is { } rel)
            {
                if (undo)
                {
                    // False when something was put into the bank since it was made. The step then
                    // stays on the undo stack and nothing is removed.
                    if (!await Task.Run(() => NewSetService.RemoveEmptyBank(step.Root, rel)))
                    {
                        Fail("The bank is not empty any more, so it cannot be taken back with Ctrl+Z. Nothing is changed.");
                        return;
                    }
                }
                else await Task.Run(() => NewSetService.RestoreBank(step.Root, rel));
            }
            else if (step.Journal is { } journal)
            {
                // Each reversal writes its own journal into a fresh undo folder, so the journal
                // being played back is never written over. The fresh journal becomes the step's
                // journal for the opposite direction, which is what lets an undone step be redone
                // and undone again.
                var into = NewUndoFolder();
                inverse = into;
                await Task.Run(() =>
                {
                    if (undo) UndoService.Undo(step.Root, journal, into);
                    else UndoService.Redo(step.Root, journal, into);
                });
            }
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException or InvalidDataException)
        {
            Fail(Loc.F("Nothing is changed: taking back the changes failed ({0})", e.Message));
            return;
        }

        (undo ? _undo : _redo).RemoveAt((undo ? _undo : _redo).Count - 1);
        (undo ? _redo : _undo).Add(step with { Journal = inverse });
        // Reopening after the disk change keeps the panels showing what is on disk. OnSetReplaced
        // moves both panels over to the new SetVm.
        if (current is { } target) await Main.ReplaceSetAsync(target, next);
        RaiseUndo();
        if (IsWorkingCopy(next)) MarkUnsaved(next);
        Info(undo ? Loc.F("Taken back: {0}.", Loc.Auto(step.Title)) : Loc.F("Put back: {0}.", Loc.Auto(step.Title)));
    });

    /// <summary>The undo folders and the unattended output are only this session's; they go when
    /// the program closes.</summary>
    public static void ClearUndo()
    {
        // _unattendedOut is null when no unattended write happened; the null check skips it.
        foreach (var folder in new[] { UndoRoot, _unattendedOut })
            try
            {
                if (folder != null && Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* the folder is used – leave it */ }
    }

    /// <summary>
    /// Paths are compared as full paths with trailing separators dropped and case ignored, so
    /// "C:\Sets\A\" and "c:\sets\a" are the same set.
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(
        Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
        StringComparison.OrdinalIgnoreCase);
}
