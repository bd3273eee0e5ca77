using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TORLEVEX.App;
using TORLEVEX.Core.Explorer;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>A place of the SET Explorer: the Desktop, or a folder dropped on it and kept as a tab.</summary>
public sealed record ExplorerPlace(string Title, string Path, bool IsTab);

/// <summary>One SET or SOLMEREX folder found by a scan, with its figures once they are read.</summary>
public sealed class ExplorerRow(ExplorerItem item) : Observable
{
    private SetSummary? _summary;

    /// <summary>The folder as the explorer engine lists it.</summary>
    private ExplorerItem Item { get; } = item;
    /// <summary>The folder name.</summary>
    public string Name => Item.Name;
    /// <summary>The full path.</summary>
    public string Path => Item.FullPath;
    /// <summary>Null until the summary is read.</summary>
    public SetSummary? Summary
    {
        get => _summary;
        set
        {
            if (!Set(ref _summary, value)) return;
            foreach (var n in new[] { nameof(Styles), nameof(Performances), nameof(Pads), nameof(Sounds), nameof(PcmFiles), nameof(Size), nameof(Problem) })
                Raise(n);
        }
    }
    /// <summary>The figures; an unknown one shows "?".</summary>
    public string Styles => Count(_summary?.Styles);
    /// <summary>The keyboard sets (performances).</summary>
    public string Performances => Count(_summary?.Performances);
    /// <summary>The pads.</summary>
    public string Pads => Count(_summary?.Pads);
    /// <summary>The sounds.</summary>
    public string Sounds => Count(_summary?.Sounds);
    /// <summary>The PCM files.</summary>
    public string PcmFiles => Count(_summary?.PcmFiles);
    /// <summary>The SET size.</summary>
    public string Size => _summary?.TotalBytes is { } b ? ExplorerItem.FormatBytes(b) : "";
    /// <summary>Why the folder could not be read, or empty.</summary>
    public string Problem => _summary?.Problem is { } p ? Loc.Auto(p) : "";

    private string Count(int? n) => _summary == null ? "" : n?.ToString() ?? "?";
}

/// <summary>
/// The SET Explorer: finds SET and SOLMEREX folders under a place or a folder and opens the one chosen,
/// or hands it to a page that asked for a pick (<see cref="MainViewModel.PickInExplorer"/>).
/// </summary>
public sealed class ExplorerVm : Observable
{
    private readonly List<ExplorerItem> _found = new();
    private CancellationTokenSource? _scan;
    private string? _folder;
    private string _search = "";
    private bool _showSets = true;
    private bool _showSolmerex = true;
    private string _status = "";
    private bool _busy;
    private CancellationTokenSource? _reading;

    /// <summary>Lists the Desktop as the first place; it is scanned when the explorer is first shown.</summary>
    public ExplorerVm(MainViewModel main)
    {
        Main = main;
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Places.Add(new ExplorerPlace(Loc.X("Desktop"), desktop, false));
        ShowPlaceCommand = new Cmd(p => { if (p is ExplorerPlace place) ShowFolder(place.Path); });
        RemoveTabCommand = new Cmd(p => RemoveTab(p as ExplorerPlace), p => p is ExplorerPlace { IsTab: true });
        UpCommand = new Cmd(_ => ShowFolder(Path.GetDirectoryName(_folder!.TrimEnd('\\', '/'))!),
            _ => _folder != null && Path.GetDirectoryName(_folder.TrimEnd('\\', '/')) != null);
        BrowseCommand = new Cmd(_ => Browse());
        ChooseCommand = new Cmd(p =>
        {
            var path = p switch { ExplorerRow r => r.Path, string s => s, _ => null };
            if (path != null) _ = ChooseAsync(path);
        });
        CancelPickCommand = new Cmd(_ => { Main.CancelPick(); Raise(nameof(IsPicking)); Raise(nameof(ChooseText)); });
    }

    /// <summary>The main window's view model.</summary>
    public MainViewModel Main { get; }

    /// <summary>The Desktop and the folders kept as tabs.</summary>
    public ObservableCollection<ExplorerPlace> Places { get; } = new();

    /// <summary>The folders of the last scan that pass the toggles and the search.</summary>
    public ObservableCollection<ExplorerRow> Rows { get; } = new();

    /// <summary>The folder whose SETs are listed, or null before the first one.</summary>
    public string? Folder { get => _folder; private set => Set(ref _folder, value); }

    /// <summary>Part of a name to filter the list by.</summary>
    public string Search { get => _search; set { if (Set(ref _search, value ?? "")) Filter(); } }

    /// <summary>Shows the .SET folders (and plain STYLE+SOUND/PCM folders).</summary>
    public bool ShowSets { get => _showSets; set { if (Set(ref _showSets, value)) Filter(); } }

    /// <summary>Shows the .SOLMEREX folders.</summary>
    public bool ShowSolmerex { get => _showSolmerex; set { if (Set(ref _showSolmerex, value)) Filter(); } }

    /// <summary>What the scan found, or why it found nothing.</summary>
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>True while a scan runs.</summary>
    public bool Busy { get => _busy; private set => Set(ref _busy, value); }

    /// <summary>True when a page waits for a SET chosen here instead of one being opened.</summary>
    public bool IsPicking => Main.PendingPick != null;

    /// <summary>The action a double-click on a row takes.</summary>
    public string ChooseText => Loc.X(IsPicking ? "Open this SET here" : "Double-click to open this folder.");

    /// <summary>Scans the place given as the parameter.</summary>
    public ICommand ShowPlaceCommand { get; }
    /// <summary>Removes the dropped folder given as the parameter from the places.</summary>
    public ICommand RemoveTabCommand { get; }
    /// <summary>Scans the folder above the one shown.</summary>
    public ICommand UpCommand { get; }
    /// <summary>Asks for a folder: a SET folder is chosen, any other is scanned.</summary>
    public ICommand BrowseCommand { get; }
    /// <summary>Hands the row or recent path given as the parameter to the page waiting for a pick, else opens it.</summary>
    public ICommand ChooseCommand { get; }
    /// <summary>Drops the pick a page asked for; a choice opens the SET again.</summary>
    public ICommand CancelPickCommand { get; }

    /// <summary>Each time the explorer is shown: the pick banner, and the Desktop the first time.</summary>
    public void OnShown()
    {
        Raise(nameof(IsPicking));
        Raise(nameof(ChooseText));
        if (Folder == null) ShowFolder(Places[0].Path);
    }

    /// <summary>
    /// A folder dropped on the explorer: a SET folder is chosen as one SET, any other folder is kept
    /// as a tab and scanned.
    /// </summary>
    public async Task DropAsync(string folder)
    {
        var check = DragDropValidator.ValidatePath(folder);
        if (!check.IsSuccess || check.ActionType != DropActionType.OpenFolder)
        {
            Status = Loc.Auto(check.Description);
            return;
        }
        if (SetFolderScanner.IsLibraryFolder(check.Path))
        {
            await ChooseAsync(check.Path);
            return;
        }
        var full = Path.GetFullPath(check.Path);
        if (!Places.Any(p => string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase)))
            Places.Add(new ExplorerPlace(Path.GetFileName(full.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : full, full, true));
        ShowFolder(full);
    }

    /// <summary>A folder was chosen: it goes to the page waiting for a pick, else it is opened.</summary>
    private async Task ChooseAsync(string path)
    {
        if (!await Main.CompletePickAsync(path)) await Main.OpenAsync(path);
        Raise(nameof(IsPicking));
        Raise(nameof(ChooseText));
    }

    private void RemoveTab(ExplorerPlace? place)
    {
        if (place is not { IsTab: true }) return;
        Places.Remove(place);
    }

    private void Browse()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Loc.X("Select the SET folder to load.") };
        if (dialog.ShowDialog() != true) return;
        if (SetFolderScanner.IsLibraryFolder(dialog.FolderName)) _ = ChooseAsync(dialog.FolderName);
        else ShowFolder(dialog.FolderName);
    }

    /// <summary>
    /// Lists the SETs under <paramref name="folder"/>: the scan runs off the UI thread and a new one
    /// cancels the one before. The figures of each row are read afterwards, one folder at a time.
    /// </summary>
    private async void ShowFolder(string folder)
    {
        _scan?.Cancel();
        var cts = _scan = new CancellationTokenSource();
        var ct = cts.Token;
        Folder = folder;
        _found.Clear();
        Rows.Clear();
        Busy = true;
        Status = Loc.X("Looking for SET and SOLMEREX folders…");
        try
        {
            var desktop = string.Equals(folder, Places[0].Path, StringComparison.OrdinalIgnoreCase);
            var items = await Task.Run(() =>
            {
                // On the Desktop the SET folders lying on it are taken first; the scan adds the others
                // it finds (the list is sorted by name when it is shown).
                var list = desktop ? DesktopSetDiscoveryService.DiscoverDirectDesktopSets(folder).ToList() : new List<ExplorerItem>();
                var seen = new HashSet<string>(list.Select(i => i.FullPath), StringComparer.OrdinalIgnoreCase);
                SetFinder.Find(folder, p =>
                {
                    if (seen.Add(p))
                        list.Add(ExplorerItem.FromFileSystemInfo(new DirectoryInfo(p)));
                }, ct);
                return list;
            }, ct);
            if (ct.IsCancellationRequested) return;
            _found.AddRange(items);
            Busy = false;
            Filter();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            if (ct.IsCancellationRequested) return;
            Busy = false;
            Status = Loc.F("Could not read folder: {0}", Loc.Auto(ex.Message));
            AppLog.Warn("explorer", ex.Message);
        }
    }

    /// <summary>Shows the found folders that pass the toggles and the search.</summary>
    private void Filter()
    {
        if (Busy) return;
        var shown = SetExplorerFilter.Apply(_found, _search, _showSets, _showSolmerex);
        var known = Rows.ToDictionary(r => r.Path, StringComparer.OrdinalIgnoreCase);
        Rows.Clear();
        foreach (var item in shown)
            Rows.Add(known.TryGetValue(item.FullPath, out var row) ? row : new ExplorerRow(item));
        Status = _found.Count == 0
            ? Loc.X("No SET or SOLMEREX folder found here (looked 4 folders deep).")
            : Loc.F("{0} SETs", _found.Count) + (Rows.Count < _found.Count ? " · " + Loc.F("{0} found", Rows.Count) : "");
        ReadFigures();
    }

    /// <summary>
    /// Reads the figures of the shown rows that have none yet, one folder at a time off the UI thread.
    /// One reader runs per scan; a new scan cancels it.
    /// </summary>
    private async void ReadFigures()
    {
        if (_scan is not { } scan || ReferenceEquals(_reading, scan)) return;
        _reading = scan;
        try
        {
            while (Rows.FirstOrDefault(r => r.Summary == null) is { } row)
            {
                var path = row.Path;
                try { row.Summary = await Task.Run(() => SetSummary.Read(path, scan.Token), scan.Token); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    AppLog.Warn("explorer", ex.Message);
                    row.Summary = SetSummary.Unreadable(path, ex.Message);
                }
            }
        }
        finally
        {
            if (ReferenceEquals(_reading, scan)) _reading = null;
        }
    }
}
