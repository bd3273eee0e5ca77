/*
 * Backs one column of the copy screen, showing a single loaded set: its banks for the current
 * category, the slot tiles of the chosen bank, paging, selection, search and sample-memory bars.
 * Assigning SetVm (or calling Refresh, ChangeCategory or SetPlaces) runs LoadBanks, which picks a
 * bank and calls Rebuild. Rebuild makes one tile per slot, splits the tiles into pages, and fills
 * Visible through RefreshVisible; it then calls UpdateMemory. RefreshVisible starts
 * LoadUsageAsync, and UpdateMemory starts LoadSamplesAsync. Both background loads compare the set,
 * model or run number they captured against the current one before writing results. Selection
 * changes, focus requests and loads are passed to the owning CopyVm through Host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TORLEVEX.Core.Catalog;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.KeyboardModel;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop
{
    /// <summary>Показ одного .SET: список банков, плитки слотов, выбор, поиск.</summary>
    public sealed class SlotPanel : Observable
    {
        /// <summary>
        /// Tiles per page in ordinary and SOLMEREX layouts, bank rows per bank page, and how many
        /// page buttons the page strip shows at once.
        /// </summary>
        public const int SetPageSize = 8, SolmerexPageSize = 10, BankPageSize = 8, PageWindowSize = 6;
        /// <summary>
        /// Bytes in a mebibyte; converts the catalog's PCM byte count into the MB units that
        /// keyboard capacities use.
        /// </summary>
        const long MiB = 1048576;
        /// <summary>Размер страницы зависит от раскладки (8 обычных, 10 в SOLMEREX).</summary>
        public int PageSize => IsSolmerexLayout ? SolmerexPageSize : SetPageSize;
        /// <summary>
        /// Tiles are laid out in two columns, so a page of 10 gives 5 rows and a page of 8 gives 4.
        /// </summary>
        public int GridRows => PageSize / 2;   // плиты идут в две колонки
        public string Label { get; }                 // подпись колонки
        public string Role { get; }                  // ИСТОЧНИК или ЦЕЛЬ
        public bool IsTarget { get; }                // в эту колонку можно класть и отсюда удалять
        public bool IsSource => !IsTarget;
        public ObservableCollection<SetVm> Sets { get; }

        /// <summary>
        /// Label comes from the given label and Role from its lower-case form. Several command
        /// predicates read _page, Pages and _bankPage. They are re-evaluated through the
        /// CommandManager.InvalidateRequerySuggested calls in RefreshVisible, SetBankPage and
        /// RaiseSelection.
        /// </summary>
        public SlotPanel(string label, bool isTarget, ObservableCollection<SetVm> sets)
        {
            Label = Loc.X(label);
            Role = Loc.X(label.ToLowerInvariant());
            IsTarget = isTarget;
            Sets = sets;
            // Accepts either a raw page index or a PageItem from the page strip; any other
            // parameter is ignored.
            PageCommand = new Cmd(p => { if (p is int n) GoToPage(n); else if (p is PageItem item) GoToPage(item.Index); });
            PrevPageCommand = new Cmd(_ => GoToPage(_page - 1), _ => _page > 0);
            // With no pages, Pages.Count - 1 is -1, so Next stays disabled; otherwise it is
            // disabled on the last page.
            NextPageCommand = new Cmd(_ => GoToPage(_page + 1), _ => _page < Pages.Count - 1);
            BankUpCommand = new Cmd(_ => SetBankPage(_bankPage - 1), _ => _bankPage > 0);
            // BankPages is at least 1, so with zero or up to eight banks both bank arrows are
            // disabled.
            BankDownCommand = new Cmd(_ => SetBankPage(_bankPage + 1), _ => _bankPage < BankPages - 1);
            // The returned task is discarded, and without a Host the command does nothing.
            LoadCommand = new Cmd(_ => _ = Host?.LoadIntoAsync(this));
            // Both commands ask the Host to focus this column first, and they are enabled only
            // while the bank has at least one non-empty tile.
            SelectAllCommand = new Cmd(_ => { Host?.Focus(this); SelectAll(); }, _ => Tiles.Any(t => !t.IsEmpty));
            ClearSelectionCommand = new Cmd(_ => ClearSelection(), _ => HasSelection);
            InvertSelectionCommand = new Cmd(_ => { Host?.Focus(this); InvertSelection(); }, _ => Tiles.Any(t => !t.IsEmpty));
        }

        public ICommand SelectAllCommand { get; }
        public ICommand ClearSelectionCommand { get; }
        public ICommand InvertSelectionCommand { get; }

        // --- что выбрали -----------------------------------------------------
        SetVm? _set;
        public CopyVm? Host { get; set; }
        /// <summary>
        /// The layout is decided from the set's root by Pa5xSoundTransfer.IsPa5x. With no set, both
        /// layout flags are false.
        /// </summary>
        public bool IsSolmerexLayout => _set is not null && Pa5xSoundTransfer.IsPa5x(_set.Set.Root);
        public bool IsSetLayout => _set is not null && !IsSolmerexLayout;
        public bool HasSet => _set is not null;
        /// <summary>
        /// On a change, the cursor raises BankLine because BankLine shows the cursor's slot number,
        /// and it tells the Host about the new cursor.
        /// </summary>
        public SlotTile? Cursor { get => _cursor; private set { if (Set(ref _cursor, value)) { Raise(nameof(BankLine)); Host?.SelectionChanged(this); } } }
        public SetVm? SetVm
        {
            get => _set;
            set
            {
                // пока наборы меняются местами, сброс не очищает колонку
                if (value == null && Host?.SwappingSets == true) return;
                if (Set(ref _set, value))
                {
                    // Clearing the model lets UpdateMemory, reached through LoadBanks and Rebuild,
                    // pick it again from the new set's recognition or the saved setting.
                    _ramModel = null;
                    _chosen = false;
                    _places = Array.Empty<string>();   // новому набору нужно новое место для полок
                    // Layout notifications go out before the banks and tiles are rebuilt for the
                    // new set.
                    RaiseLayout();
                    LoadBanks();
                }
            }
        }
        void RaiseLayout()
        {
            // Every property derived from the set's presence, its layout or its root path is
            // raised here.
            Raise(nameof(IsSolmerexLayout)); Raise(nameof(IsSetLayout)); Raise(nameof(PageSize)); Raise(nameof(GridRows));
            Raise(nameof(HasSet));
            Raise(nameof(PathText));
        }
        /// <summary>
        /// Changes only through ChangeCategory; until then it holds the enum's default value.
        /// </summary>
        public SetCategory Category => _category;
        SetCategory _category;
        BankRow? _bank;
        public BankRow? Bank
        {
            get => _bank;
            set
            {
                // Only a real change marks the row and rebuilds the tiles, which also drops the
                // selection, cursor and anchor.
                if (Set(ref _bank, value))
                {
                    MarkBank();
                    Rebuild();
                }
            }
        }

        // --- банки: левый двухстрочник и правый список -----------------------
        public ObservableCollection<BankRow> Banks { get; } = new();
        /// <summary>
        /// The slice of Banks for the current bank page, refilled by SetBankPage.
        /// </summary>
        public ObservableCollection<BankRow> VisibleBanks { get; } = new();

        /// <summary>
        /// Both lists are computed on each read from Banks, so LoadBanks raises them after
        /// refilling.
        /// </summary>
        public IEnumerable<BankRow> LeftBanks => Banks.Where(b => !b.IsUser);
        public IEnumerable<BankRow> RightBanks => Banks.Where(b => b.IsUser);
        /// <summary>
        /// _samplesText is the backing field of FreeText.
        /// </summary>
        string _summary = "", _search = "", _samplesText = "";
        public string SearchNote { get; private set; } = "";
        public ObservableCollection<SlotTile> Tiles { get; } = new();     // ВСЕ плитки банка; видимые — ниже
        public ObservableCollection<SlotTile> Visible { get; } = new();   // плитки текущей страницы
        public ObservableCollection<PageItem> Pages { get; } = new();     // все страницы банка
        public ObservableCollection<PageItem> PageWindow { get; } = new(); // ОКНО страниц вокруг текущей — полоска не растёт и не сжимается
        ICommand? _bankCommand;
        public ICommand BankCommand => _bankCommand ??= new Cmd(p => { if (p is BankRow b) Bank = b; });
        public ICommand PageCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand BankUpCommand { get; }
        public ICommand BankDownCommand { get; }
        public ICommand LoadCommand { get; }
        public static IReadOnlyList<CategoryChoice> Categories => AllCategories;

        public int Page => _page;
        /// <summary>
        /// Example with PageSize 8 and 20 tiles: page 1 shows "9–16", and the last page 2 shows
        /// "17–20" because the upper bound is capped by Tiles.Count.
        /// </summary>
        public string PageText => Tiles.Count > 0 ? $"{Bank?.Short} · {_page * PageSize + 1}–{Math.Min(Tiles.Count, (_page + 1) * PageSize)} · {Summary}" : "";
        public string Summary { get => _summary; private set { if (Set(ref _summary, value)) { Raise(nameof(PageText)); Raise(nameof(BankLine)); } } }
        /// <summary>
        /// The position is the cursor's Number, or the first free slot plus one when there is no
        /// cursor. Without a bank, EmptyNote is shown if a set is loaded, and an empty string if
        /// not.
        /// </summary>
        public string BankLine => _bank is not null ? Loc.F("Bank: {0}  ·  Pos: {1}  ·  {2}", _bank.Title, _cursor?.Number ?? (FirstFreeSlot() + 1), Summary) : (_set is not null ? EmptyNote : "");
        /// <summary>Почему колонка пуста.</summary>
        public string EmptyNote => _set is null ? Loc.X(IsTarget ? "No set here yet: Load SET… or New set…" : "Load a second set to take things from it (Load SET…).") : Banks.Count == 0
            ? (IsSolmerexLayout && NewSetService.HasFolderBanks(_category)
                ? Loc.F("This set has no {0} bank yet. {1}", KindWord(_category), IsTarget ? Loc.X("+ New bank makes one (in a set this program made).") : "")
                : (IsSolmerexLayout && _category == SetCategory.Sound
                    ? Loc.X("This set has no sound bank yet: drag a sound from the source onto one of its banks (load a Pa5X set as source).")
                    : Loc.F("This set has no {0} bank file: there is no box to show (the program does not create bank files in a .SET).", KindWord(_category))))
            : "";
        /// <summary>
        /// True only for a loaded set whose current category produced no bank rows.
        /// </summary>
        public bool HasNoBanks => _set is not null && Banks.Count == 0;

        /// <summary>
        /// Any category not listed, including Sound, maps to the word for sound.
        /// </summary>
        public static string KindWord(SetCategory category) => Loc.X(category switch
        {
            SetCategory.Style => "style",
            SetCategory.Performance => "keyboard set",
            SetCategory.Pad => "pad",
            _ => "sound"
        });

        // --- выбор -----------------------------------------------------------
        public IEnumerable<SlotTile> Selected => Tiles.Where(t => t.IsSelected && !t.IsEmpty).OrderBy(t => t.Slot);

        /// <summary>
        /// A null value is stored as an empty string, and each change re-runs the search and jumps
        /// to the first match.
        /// </summary>
        public string Search
        {
            get => _search;
            set { if (Set(ref _search, value ?? "")) ApplySearch(true); }
        }

        /// <summary>
        /// A trimmed empty query matches every tile, including empty ones, so nothing is dimmed. A
        /// non-empty query matches only non-empty tiles whose name contains it, ignoring case;
        /// every other tile is dimmed.
        /// </summary>
        void ApplySearch(bool jump)
        {
            string q = _search.Trim();
            int found = 0;
            foreach (SlotTile t in Tiles)
            {
                // The && binds tighter than ||, so this reads: the query is empty, or the tile is
                // non-empty and its name matches.
                bool match = q.Length == 0 || !t.IsEmpty && t.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
                t.IsDimmed = !match;
                if (q.Length > 0 && match) found++;
            }
            // The note stays empty with no query, says "not in this bank" for zero hits, and
            // otherwise gives the count.
            SearchNote = q.Length == 0 ? "" : found == 0 ? Loc.X("not in this bank") : Loc.F("{0} found", found);
            Raise(nameof(SearchNote));
            // The jump goes to the page of the first undimmed tile; Rebuild passes false so that
            // re-dimming new tiles does not move the page.
            if (jump && q.Length > 0 && Tiles.FirstOrDefault(t => !t.IsDimmed) is { } m) GoToPage(m.Page);
        }

        /// <summary>
        /// _cursor is the tile the bank line reports; _anchor is where a Shift range starts.
        /// Rebuild resets both.
        /// </summary>
        SlotTile? _cursor, _anchor;

        // --- память сэмплов --------------------------------------------------
        public IReadOnlyList<KeyboardModelProfile> RamModels { get; } = KeyboardModelRegistry.AllProfiles
            .Where(p => p.RamMbFor(null) is > 0).ToList();

        /// <summary>
        /// Null until UpdateMemory picks a model or the RamModel setter assigns one.
        /// </summary>
        KeyboardModelProfile? _ramModel;
        bool _ramKnown;
        /// <summary>Модель выбрал человек (и она сохранена в UserSettings).</summary>
        bool _chosen;

        /// <summary>Модель клавиш, по которой считается память.</summary>
        public KeyboardModelProfile? RamModel
        {
            get => _ramModel;
            set
            {
                // Null or an unchanged model is ignored. A real choice is saved by DisplayName, so
                // UpdateMemory can find it again when recognition gives no profile. It is also
                // marked as chosen, which changes ModelNote and ModelLabel.
                if (value == null || !Set(ref _ramModel, value)) return;
                UserSettings.RamModel = value.DisplayName;
                _chosen = true;
                RaiseRamChoices();
                RaiseModelNote();
                UpdateMemory();
            }
        }

        /// <summary>Варианты объёма памяти сэмплов у выбранной модели.</summary>
        public IReadOnlyList<SampleRamOption> RamChoices => _ramModel?.RamChoices ?? Array.Empty<SampleRamOption>();
        /// <summary>Только когда есть из чего выбирать.</summary>
        public bool HasRamChoices => RamChoices.Count > 1;

        /// <summary>Выбранный вариант объёма; запоминается для семейства модели.</summary>
        public SampleRamOption? RamChoice
        {
            get
            {
                if (_ramModel is not { } profile) return null;
                // The saved MB for the model's family is passed through RamMbFor, and the option
                // with that Mb is returned; if no option matches, the result is null.
                int? mb = profile.RamMbFor(UserSettings.RamChoiceMb(profile.FamilyCode));
                return RamChoices.FirstOrDefault(c => c.Mb == mb);
            }
            set
            {
                if (value is null || _ramModel is not { } profile) return;
                // The default option is stored as null, so the family falls back to whatever
                // RamMbFor gives without a saved value.
                UserSettings.SetRamChoiceMb(profile.FamilyCode, value.IsDefault ? null : value.Mb);
                Raise(nameof(RamChoice));
                UpdateMemory();           
            }
        }

        void RaiseRamChoices() { Raise(nameof(RamChoices)); Raise(nameof(HasRamChoices)); Raise(nameof(RamChoice)); }

        /// <summary>Откуда взята модель: выбрана человеком или распознана по набору.</summary>
        public string ModelNote => _chosen ? Loc.X("Chosen by you") : Loc.Auto(_set?.Recognition.Text ?? "");
        /// <summary>
        /// "(check)" is shown only when the model was not chosen by hand and recognition reports
        /// NeedsCheck.
        /// </summary>
        public string ModelLabel => Loc.X(_chosen || _set?.Recognition.NeedsCheck != true ? "Keyboard" : "Keyboard (check)");

        void RaiseModelNote() { Raise(nameof(ModelNote)); Raise(nameof(ModelLabel)); Raise(nameof(PathText)); }   // PathText зашивает ModelNote

        public bool RamKnown { get => _ramKnown; private set => Set(ref _ramKnown, value); }
        public double RamPercent { get => _ramPercent; private set => Set(ref _ramPercent, value); }
        double _ramPercent;
        public bool LimitVisible { get => _limitVisible; private set => Set(ref _limitVisible, value); }
        bool _limitVisible;

        /// <summary>Доли полосы до и после предела памяти.</summary>
        public GridLength LimitLeft  { get => _limitLeft;  private set => Set(ref _limitLeft, value); }
        public GridLength LimitRight { get => _limitRight; private set => Set(ref _limitRight, value); }
        /// <summary>
        /// Star widths 1:0 put the whole bar before the limit until UpdateMemory computes real
        /// proportions.
        /// </summary>
        GridLength _limitLeft = new(1, GridUnitType.Star);
        GridLength _limitRight = new(0, GridUnitType.Star);

        public string RamText { get => _ramText; private set => Set(ref _ramText, value); }
        public string MemText { get => _memText; private set => Set(ref _memText, value); }
        public Brush RamBrush { get => _ramBrush; private set => Set(ref _ramBrush, value); }

        string _ramText = "", _memText = "";
        Brush _ramBrush = Heat(0);

        /// <summary>Полоса числа сэмплов.</summary>
        public double SamplePercent { get => _samplePercent; private set => Set(ref _samplePercent, value); }
        public Brush SampleBrush { get => _sampleBrush; private set => Set(ref _sampleBrush, value); }
        public string SampleBarText { get => _sampleBarText; private set => Set(ref _sampleBarText, value); }
        double _samplePercent;
        Brush _sampleBrush = Heat(0);
        string _sampleBarText = "";

        public string FreeText { get => _samplesText; private set => Set(ref _samplesText, value); }
        public string PathText => _set is null ? "" : _set.Set.Root + "  ·  " + ModelNote;

        /// <summary>Цвет заполнения: 0% — зелёный, 100% — красный.</summary>
        public static Brush Heat(double percent)
        {
            // Example: 50% gives t = 0.5 and hue 60 (yellow); anything at or above 100% clamps to
            // hue 0 (red). Freezing makes the brush unmodifiable, so it can be shared by bindings.
            double t = Math.Clamp(percent / 100.0, 0, 1);
            var brush = new SolidColorBrush(FromHsv(120 * (1 - t), 0.78, 0.78));  // hue 120 (green) → 0 (red)
            brush.Freeze();
            return brush;
        }

        static Color FromHsv(double hue, double s, double v)
        {
            // This covers only hues from 0 to 120, which is the range Heat produces. At hue 120, c
            // = 0.6084, x = 0 and m = 0.1716, which gives RGB (44, 199, 44). At hue 60, x equals
            // c, which gives yellow.
            double c = v * s, x = c * (1 - Math.Abs((hue / 60) % 2 - 1)), m = v - c;
            (double r, double g, double b) = hue < 60 ? (c, x, 0.0) : hue < 120 ? (x, c, 0.0) : (0.0, c, x);
            return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
        }

        /// <summary>
        /// Examples: 1536 gives "1.5 GB", 512 gives "512 MB", and 700.5 gives "700.5 MB".
        /// </summary>
        public static string Size(double mb) => mb >= 1024 ? $"{mb / 1024:0.0} GB" : $"{mb:0.#} MB";

        void UpdateMemory()
        {
            // Without a set, every bar and text is reset, and RamModel is raised so the model
            // picker refreshes.
            if (_set is null)
            {
                RamKnown = false; RamPercent = 0; LimitVisible = false; RamText = ""; MemText = "";
                FreeText = ""; RamBrush = Heat(0); SamplePercent = 0; SampleBrush = Heat(0); SampleBarText = "";
                Raise(nameof(RamModel)); return;
            }
            long pcm = _set.Set.Catalog.PcmBytes;
            // A model already in use is kept. Otherwise the recognised profile is used, and then
            // the saved display name among models that report a capacity.
            _ramModel ??= _set.Recognition.Profile ?? RamModels.FirstOrDefault(p => p.DisplayName == UserSettings.RamModel);
            Raise(nameof(RamModel));
            RaiseRamChoices();
            RaiseModelNote();
            double usedMb = pcm / (double)MiB;
            string free = "";
            // Bars are drawn only when the model yields a positive capacity for the saved choice;
            // otherwise the else branch asks for a keyboard.
            if (_ramModel is { } model && model.RamMbFor(UserSettings.RamChoiceMb(model.FamilyCode)) is { } capacity and > 0)
            {
                var fit = new ModelFit(model, capacity, pcm, 0, 0, 0);
                RamKnown = true;
                // The bar spans the larger of used and capacity. Example: 1200 MB used of 1000
                // gives RamPercent 100 and a limit marker at 1000/1200 ≈ 0.83 of the width. With
                // 500 used of 1000, it gives 50% with LimitLeft 1 and LimitRight 0.
                double max = Math.Max(usedMb, capacity);
                RamPercent = max > 0 ? Math.Min(100, usedMb / max * 100) : 0;
                LimitLeft  = new GridLength(max > 0 ? capacity / max : 1, GridUnitType.Star);
                LimitRight = new GridLength(Math.Max(0, 1 - (max > 0 ? capacity / max : 1)), GridUnitType.Star);
                // The colour follows ModelFit's UsedPercent, not RamPercent, which is capped at
                // 100.
                LimitVisible = true; RamBrush = Heat(fit.UsedPercent);
                MemText = Size(usedMb) + " / " + Size(capacity);
                // When fit.Fits is false, FreeMb is negative and is negated to show the excess.
                RamText = Loc.F("Sample memory {0} of {1} MB used ({2}) ·", usedMb.ToString("0.#"), capacity, model.DisplayName)
                          + " " + (fit.Fits ? Loc.F("{0} MB free", fit.FreeMb.ToString("0.#")) : Loc.F("{0} MB too much", (-fit.FreeMb).ToString("0.#")));
                free = Loc.F("Sample memory limit: {0} ({1})", Size(capacity), model.DisplayName) + "  ·  "
                       + (fit.Fits ? Loc.F("Free: {0}", Size(fit.FreeMb)) : Loc.F("Over by {0}", Size(-fit.FreeMb)));
            }
            else
            {
                RamKnown = false; RamPercent = 0; LimitVisible = false; RamBrush = Heat(0);
                MemText = Size(usedMb) + " / ?";
                RamText = Loc.F("Sample memory {0} MB used · choose the keyboard to see how much room is left", usedMb.ToString("0.#"));
                free = Loc.X("Free: choose the keyboard");
            }
            FreeText = free;
            // The sample count is not awaited, and the memory text is passed along so the sample
            // result can be appended to it.
            _ = LoadSamplesAsync(_set, free);
        }

        /// <summary>Число сэмплов набора считается в фоне.</summary>
        async Task LoadSamplesAsync(SetVm vm, string free)
        {
            // The model is captured before the await so the result can be checked against the
            // model current afterwards.
            KeyboardModelProfile? model = _ramModel;
            SampleSummary summary;
            try
            {
                // The count runs on a pool thread; the continuation resumes on the UI context,
                // where the bars are set.
                summary = await Task.Run(() => UsageService.Samples(vm.Set, model));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return; }
            // The set or the keyboard model may have changed during the background count, and then
            // its result must not overwrite the bars of the newer choice.
            if (vm != _set || model != _ramModel) return;
            if (!summary.Known)
            {
                SamplePercent = 0; SampleBrush = Heat(0); SampleBarText = Loc.X(summary.Note ?? "samples not read");
            }
            else
            {
                // Example: 300 samples with a limit of 1200 gives 25%. A missing or zero limit
                // gives 0%, and the text shows only the count.
                SamplePercent = summary.Limit is > 0 and var n ? Math.Min(100, summary.Samples * 100.0 / n) : 0;
                SampleBrush = Heat(SamplePercent);
                SampleBarText = Loc.X("Samples") + ": " + (summary.Limit is { } n2 ? $"{summary.Samples} / {n2}" : $"{summary.Samples}");
            }
            // Missing samples are appended only when the count is known and above zero.
            FreeText = free + (summary.Known && summary.MissingSamples > 0 ? "  " + Loc.F("·  Missing samples: {0}", summary.MissingSamples) : "");
        }

        // --- страницы --------------------------------------------------------
        int _page, _bankPage, _usageRun;

        public void GoToPage(int page)
        {
            // Example with 5 pages: a request for 9 becomes 4, and a request for -1 becomes 0.
            page = Math.Clamp(page, 0, Math.Max(0, Pages.Count - 1));
            // The early return is skipped while Visible is empty, so an empty page list is still
            // refreshed.
            if (page == _page && Visible.Count > 0) return;
            _page = page;
            RefreshVisible();
        }

        /// <summary>
        /// Tiles fill column by column. With PageSize 8 (4 rows), Visible gets page indices
        /// 0,4,1,5,2,6,3,7, so a two-wide grid shows 0–3 down the left column and 4–7 down the
        /// right.
        /// </summary>
        void RefreshVisible()
        {
            Visible.Clear();
            var page = Tiles.Where(tile => tile.Page == _page).ToList();
            int rows = PageSize / 2;
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < 2; column++)
                {
                    int index = column * rows + row;
                    if (index < page.Count) Visible.Add(page[index]);
                }
            }
            // Exactly one PageItem, the one for _page, is marked current.
            foreach (PageItem item in Pages) item.IsCurrent = item.Index == _page;
            PageWindow.Clear();
            // The window is centred on the current page and held inside the list. With 20 pages:
            // current page 10 shows pages 7–12, page 1 shows 0–5, and page 19 shows 14–19. With
            // fewer than 6 pages, all of them are shown.
            int start = Math.Clamp(_page - PageWindowSize / 2, 0, Math.Max(0, Pages.Count - PageWindowSize));
            foreach (PageItem item in Pages.Skip(start).Take(PageWindowSize)) PageWindow.Add(item);
            Raise(nameof(Page)); Raise(nameof(PageText)); Raise(nameof(CurrentPage));
            RaiseSelection();   // «на других» зависит от страницы
            CommandManager.InvalidateRequerySuggested();
            // Not awaited; each refresh starts a new usage run, which supersedes the previous one.
            _ = LoadUsageAsync();
        }

        /// <summary>Текущая страница для привязки списка страниц.</summary>
        public PageItem? CurrentPage
        {
            get => Pages.FirstOrDefault(p => p.Index == _page);
            set { if (value != null) GoToPage(value.Index); }
        }

        /// <summary>
        /// Walks every tile in the bank, not just the visible page, one at a time. Tiles that
        /// already have Usage are skipped, so a later run continues where an earlier one stopped.
        /// </summary>
        async Task LoadUsageAsync()
        {
            int run = ++_usageRun;   // новый запуск отменяет прежний
            SetVm? vm = _set;
            foreach (SlotTile tile in Tiles.Where(t => t.Item != null && t.Usage == null).ToList())
            {
                ItemUsage usage;
                try
                {
                    // vm was captured before the loop; the check after the await stops the loop if
                    // the set changes.
                    usage = await Task.Run(() => UsageService.For(vm!.Set, tile.Item!));
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    // A failing tile keeps a null Usage, so the next run tries it again.
                    continue;
                }
                // After each await, the loop stops if a newer run started or the column shows
                // another set.
                if (run != _usageRun || vm != _set) return;
                tile.Usage = usage;
            }
        }

        /// <summary>
        /// Ceiling division with a minimum of 1: 17 banks give 3 pages, and 0 banks give 1.
        /// </summary>
        int BankPages => Math.Max(1, (Banks.Count + BankPageSize - 1) / BankPageSize);
        public string BankPageText => Banks.Count > 0 ? Loc.F("Bank: {0}  ·  {1}/{2}", Banks.Count, _bankPage + 1, BankPages) : "";
        void SetBankPage(int page)
        {
            // The page is clamped, and VisibleBanks is refilled with up to BankPageSize rows from
            // that page.
            _bankPage = Math.Clamp(page, 0, BankPages - 1);
            VisibleBanks.Clear();
            foreach (BankRow b in Banks.Skip(_bankPage * BankPageSize).Take(BankPageSize)) VisibleBanks.Add(b);
            Raise(nameof(BankPageText));
            CommandManager.InvalidateRequerySuggested();
        }

        // --- выбор: левый клик / Ctrl / Shift ---------------------------------
        public void Click(SlotTile tile, bool ctrl, bool shift = false)
        {
            // Focus goes to this column first. Shift extends from the anchor, Ctrl toggles, and a
            // plain click selects only the clicked tile.
            Host?.Focus(this);
            // The range uses slot numbers inclusively. For example, an anchor at 3 and a click on
            // 7 select non-empty slots 3–7. With Ctrl held, selections outside the range are kept,
            // and the anchor does not move.
            if (shift && _anchor != null && Tiles.Contains(_anchor))
            {
                int a = Math.Min(_anchor.Slot, tile.Slot), b = Math.Max(_anchor.Slot, tile.Slot);
                foreach (SlotTile t in Tiles)
                {
                    bool inRange = t.Slot >= a && t.Slot <= b && !t.IsEmpty;
                    t.IsSelected = inRange || (ctrl && t.IsSelected);
                }
            }
            else
            {
                // Ctrl toggles only non-empty tiles. A plain click marks the clicked tile even if
                // it is empty, but Selected and SelectedCount leave empty tiles out.
                if (ctrl)
                {
                    if (!tile.IsEmpty) tile.IsSelected = !tile.IsSelected;
                }
                else
                {
                    foreach (SlotTile t in Tiles) t.IsSelected = t == tile;
                }
                // Every non-Shift click, and a Shift click without a usable anchor, makes the
                // clicked tile the new anchor.
                _anchor = tile;
            }
            // The Cursor setter tells the Host only when the cursor changes, so the explicit
            // SelectionChanged below also covers clicks on the current tile.
            Cursor = tile;
            RaiseSelection();
            Host?.SelectionChanged(this);
        }

        /// <summary>Начать перетаскивание с этой плитки: если она не выбрана — выбираем её одну.</summary>
        public IReadOnlyList<SlotTile> PickForDrag(SlotTile tile)
        {
            Host?.Focus(this);
            // Dragging an unselected tile replaces the selection with that tile alone. Dragging a
            // selected tile carries the whole selection, including tiles on other pages, ordered
            // by slot.
            if (!tile.IsSelected) Click(tile, ctrl: false);
            return Selected.ToList();
        }

        /// <summary>Сбросить весь выбор.</summary>
        public void ClearSelection()
        {
            // The cursor and anchor are left in place, and the Host is not told.
            foreach (SlotTile t in Tiles) t.IsSelected = false;
            RaiseSelection();
        }

        public void SelectAll()
        {
            // Only non-empty tiles get selected. An existing cursor is kept; otherwise the first
            // non-empty tile becomes the cursor.
            if (Tiles.Count == 0) return;
            foreach (SlotTile tile in Tiles) tile.IsSelected = !tile.IsEmpty;
            Cursor ??= Tiles.FirstOrDefault(t => !t.IsEmpty);
            RaiseSelection();
            Host?.SelectionChanged(this);
        }

        public void InvertSelection()
        {
            // Empty tiles end up unselected whatever their previous state.
            foreach (SlotTile tile in Tiles) tile.IsSelected = !tile.IsEmpty && !tile.IsSelected;
            RaiseSelection();
            Host?.SelectionChanged(this);
        }

        /// <summary>
        /// Selected is re-enumerated on each read, and HasSelection and SelectionText read it
        /// again.
        /// </summary>
        public int SelectedCount => Selected.Count();
        public bool HasSelection => SelectedCount > 0;

        /// <summary>«выбрано N [· K на других страницах]».</summary>
        public string SelectionText
        {
            get
            {
                // Example: 5 picked, with 2 of them on pages other than the current one, gives "5
                // picked · 2 on other pages".
                int picked = SelectedCount;
                if (picked == 0) return "";
                int other = Selected.Count(t => t.Page != _page);
                return picked == 1 ? Loc.X("1 picked") : other > 0 ? Loc.F("{0} picked  ·  {1} on other pages", picked, other) : Loc.F("{0} picked", picked);
            }
        }

        /// <summary>
        /// Raised after every selection change, and on page changes because the "on other pages"
        /// count depends on _page.
        /// </summary>
        void RaiseSelection() { Raise(nameof(SelectedCount)); Raise(nameof(HasSelection)); Raise(nameof(SelectionText)); CommandManager.InvalidateRequerySuggested(); }

        /// <summary>Показать банк и выделить в нём указанные слоты.</summary>
        public void Show(string rel, IReadOnlyCollection<int> slots)
        {
            // SelectBank may switch bank and rebuild the tiles; the slots are then matched by slot
            // number.
            SelectBank(rel);
            foreach (SlotTile t in Tiles) t.IsSelected = slots.Contains(t.Slot);
            RaiseSelection();
            if (slots.Count > 0)
            {
                // The page and cursor come from the smallest slot. For example, slots {21, 5} with
                // PageSize 8 give page 0 and the cursor on slot 5.
                GoToPage(slots.Min() / PageSize);
                Cursor = Tiles.FirstOrDefault(t => t.Slot == slots.Min());
            }
        }

        public void ChangeCategory(SetCategory category)
        {
            // Choosing the same category does nothing. A new category drops the place list and
            // reloads its banks.
            if (_category == category) return;
            _category = category;
            _places = Array.Empty<string>();   // новая папка — свои полки
            LoadBanks();
        }

        /// <summary>Показать изменения ТОГО ЖЕ набора после записи (вставка/удаление слотов меняет раскладку).</summary>
        public void Refresh(SetVm vm)
        {
            // The bank's relative path and the page are kept so the same view can be restored
            // after the reload.
            string? keep = _bank?.Rel; int page = _page;
            // _set is assigned directly, bypassing the SetVm setter, so the chosen model, the
            // _chosen flag and the places survive the refresh.
            _set = vm;
            Raise(nameof(SetVm));
            RaiseLayout();
            LoadBanks();
            if (keep != null) SelectBank(keep);
            // Rebuild may have jumped to the first free page; this puts the old page back, clamped
            // to the new page count.
            GoToPage(page);
        }

        /// <summary>Места для банков звуков, которых в наборе ещё нет.</summary>
        IReadOnlyList<string> _places = Array.Empty<string>();

        public void SetPlaces(IReadOnlyList<string> places)
        {
            // The new list is compared in order, ignoring case; an equal list skips the bank
            // reload.
            if (places.SequenceEqual(_places, StringComparer.OrdinalIgnoreCase)) return;
            string? keep = _bank?.Rel;
            _places = places;
            LoadBanks();
            if (keep != null) SelectBank(keep);
        }

        public void SelectBank(string rel)
        {
            // Relative paths are matched ignoring case, and an unknown path does nothing.
            BankRow? target = Banks.FirstOrDefault(b => string.Equals(b.Rel, rel, StringComparison.OrdinalIgnoreCase));
            if (target is null) return;
            int index = Banks.IndexOf(target);
            // The bank page is switched first so that the chosen row is among VisibleBanks; the
            // Bank setter then rebuilds only if the bank differs.
            if (index / BankPageSize != _bankPage) SetBankPage(index / BankPageSize);
            Bank = target;
        }

        static readonly IReadOnlyList<CategoryChoice> AllCategories = new CategoryChoice[]
        {
            new(SetCategory.Style, "Styles"), new(SetCategory.Performance, "Keyboard sets"),
            new(SetCategory.Pad, "Pads"), new(SetCategory.Sound, "Sounds")
        };

        void LoadBanks()
        {
            Banks.Clear();
            if (_set is not null)
            {
                // Each row takes the file name, the path relative to the set, the capacity, the
                // number of entries used and a short name chosen by layout.
                bool solmerex = IsSolmerexLayout;
                foreach (CatalogBank b in _set.Set.Banks(_category))
                {
                    int cap = _set.Set.Capacity(b);
                    Banks.Add(new BankRow(b.FileName, _set.Set.RelPath(b), cap, b.Entries.Count, solmerex ? SolmerexShortName(b.FileName, _category) : ShortName(b.FileName)));
                }
                // For SOLMEREX sound banks, each place whose path is not already a bank becomes a
                // placeholder row with 128 slots and none used.
                if (solmerex && _category == SetCategory.Sound)
                    foreach (string place in _places.Where(p => Banks.All(b => !string.Equals(b.Rel, p, StringComparison.OrdinalIgnoreCase))))
                        Banks.Add(new BankRow(Path.GetFileName(place), place, 128, 0, SolmerexShortName(Path.GetFileName(place), _category), isPlace: true));
                if (solmerex && _category == SetCategory.Sound)
                {
                    // Sorting by title puts placeholder rows among the real banks in SOLMEREX
                    // sound view.
                    List<BankRow> sorted = Banks.OrderBy(b => b.Title, StringComparer.OrdinalIgnoreCase).ToList();
                    Banks.Clear();
                    foreach (BankRow b in sorted) Banks.Add(b);
                }
            }
            // в колонке-цели сразу открывается первый неполный банк
            _bank = IsTarget
                ? Banks.FirstOrDefault(b => !b.IsPlace && b.Used < b.Capacity) ?? Banks.FirstOrDefault()
                : Banks.FirstOrDefault();
            // _bank is set directly rather than through the Bank setter, so the bank page, the row
            // marking and Rebuild are done explicitly here. For example, a bank at index 10 opens
            // bank page 1.
            _bankPage = _bank is null ? 0 : Banks.IndexOf(_bank) / BankPageSize;
            SetBankPage(_bankPage);
            MarkBank();
            // Everything that reads Banks or _bank is raised, since the Bank setter was not used.
            Raise(nameof(LeftBanks)); Raise(nameof(RightBanks)); Raise(nameof(Bank)); Raise(nameof(EmptyNote)); Raise(nameof(HasNoBanks));
            Rebuild();
        }

        /// <summary>Короткое имя банка: «Fav n» / «User n».</summary>
        static string ShortName(string file)
        {
            // Examples of stems: "FAVORITE 03" gives "Fav 3", "USER12" gives "User 12", and any
            // other stem is returned unchanged.
            string stem = Path.GetFileNameWithoutExtension(file);
            Match m = Regex.Match(stem, @"^(FAVORITE|FAV|USER)\s*0*(\d+)$", RegexOptions.IgnoreCase);
            return m.Success ? (m.Groups[1].Value.StartsWith("U", StringComparison.OrdinalIgnoreCase) ? "User " : "Fav ") + m.Groups[2].Value : stem;
        }

        static string SolmerexShortName(string file, SetCategory category)
        {
            // Non-sound categories keep the full file name, including its extension. For sound
            // banks, "USERDK05" gives "DK 5", "USER007" gives "USER 7", and other stems stay as
            // they are.
            if (category != SetCategory.Sound) return file;
            string stem = Path.GetFileNameWithoutExtension(file);
            Match m = Regex.Match(stem, @"^USER(DK)?0*(\d+)$", RegexOptions.IgnoreCase);
            return m.Success ? (m.Groups[1].Success ? "DK " : "USER ") + m.Groups[2].Value : stem;
        }

        void MarkBank()
        {
            // Exactly one row, the current bank, is marked; with no bank, none is.
            foreach (BankRow b in Banks) b.IsCurrent = b == _bank;
        }

        void Rebuild()
        {
            // The cursor and anchor fields are cleared directly, bypassing the Cursor setter;
            // Cursor and BankLine are raised at the end instead.
            Tiles.Clear();
            _cursor = null;
            _anchor = null;
            int pageSize = PageSize;
            if (_set is not null && _bank is not null)
            {
                // A placeholder bank has no items, so all its tiles are empty. Real items are
                // keyed by Slot, and two items with the same slot would make ToDictionary throw.
                Dictionary<int, SetItem> items = _bank.IsPlace ? new() : _set.Set.Items(_category, _bank.Rel).ToDictionary(i => i.Slot);
                // There is one tile per slot up to the capacity; slots without an item get a null
                // item and show as empty.
                for (int slot = 0; slot < _bank.Capacity; slot++)
                    Tiles.Add(new SlotTile(this, slot, items.GetValueOrDefault(slot), pageSize));
            }
            Pages.Clear();
            // Ceiling division: 20 tiles at 8 per page give 3 pages, and 0 tiles give none.
            for (int page = 0; page < (Tiles.Count + pageSize - 1) / pageSize; page++) Pages.Add(new PageItem(page));
            // The target column opens on the page of the first free slot; for example, free slot
            // 17 at 8 per page gives page 2. A full bank has FirstFreeSlot 0, so it opens on page
            // 0. The source column opens on page 0.
            _page = Math.Min(IsTarget ? FirstFreeSlot() / pageSize : 0, Math.Max(0, Pages.Count - 1));
            Visible.Clear();
            RefreshVisible();
            // There are three summaries: empty with no set or bank, a note for placeholder banks,
            // and a used-of-capacity count otherwise.
            Summary = _set is null || _bank is null ? ""
                : _bank.IsPlace ? Loc.X("not in this set yet")
                : Loc.F("{0} of {1} used", Tiles.Count(t => !t.IsEmpty), Tiles.Count);
            // The current search is re-applied to the new tiles without moving the page.
            ApplySearch(jump: false);
            Raise(nameof(Cursor)); Raise(nameof(BankLine));
            Host?.SelectionChanged(this);
            // Each rebuild recomputes the memory bars and restarts the background sample count.
            UpdateMemory();
        }

        /// <summary>Первый пустой слот банка (или 0).</summary>
        public int FirstFreeSlot() => Tiles.FirstOrDefault(t => t.IsEmpty)?.Slot ?? 0;
    }
}
