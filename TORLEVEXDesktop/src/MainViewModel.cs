using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TORLEVEX.App;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>
/// Holds the open sets, which one is active, the page shown and the recent list. Current is either
/// Explorer or the page of the current nav item, and a page is shown only while a set is active.
/// </summary>
public sealed class MainViewModel : Observable
{
    /// <summary>
    /// Read directly from this path, but written through AppFiles by file name only. For the list
    /// to come back on the next start, AppFiles must resolve that name to this same path.
    /// </summary>
    private static readonly string RecentFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "KorgSetManager", "recent.json");

    public ObservableCollection<SetVm> Sets { get; } = new();
    public ObservableCollection<string> Recent { get; } = new();
    private const int MaxRecent = 8;

    private SetVm? _active;
    private object? _current;
    private NavItem? _currentNav;
    private bool _opening;
    private string _status = "";

    public MainViewModel()
    {
        Explorer = new ExplorerVm(this);
        Browse = new BrowseVm(this);
        Copy = new CopyVm(this);
        Play = new PlayVm(this);
        Memory = new MemoryVm(this);
        Remap = new RemapVm(this);
        Convert = new ConvertVm(this);
        Report = new ReportVm(this);
        Nav = new[]
        {
            new NavItem("Browse", Browse, null),
            new NavItem("Copy", Copy, null),
            new NavItem("Convert Pa4X → Pa5X", Convert, null),
            new NavItem("Report", Report, null),
            new NavItem("Memory", Memory),
            new NavItem("Fix sounds", Remap),
        };
        // The first page is remembered from the start, but it only becomes Current once a set is
        // activated.
        _currentNav = Nav[0];
        _currentNav.IsCurrent = true;
        LoadRecent();

        // Open always goes to the explorer — even if a SET is already open,
        // because opening another one is exactly what the person is doing.
        OpenCommand = new Cmd(_ => ShowExplorer(), _ => !_opening);
        CloseSetCommand = new Cmd(p => CloseSet(p as SetVm));
        SelectSetCommand = new Cmd(p => Activate(p as SetVm));
        // The returned tasks are not awaited. OpenAsync catches its own errors and reports them
        // through Status.
        NavigateCommand = new Cmd(p => { if (p is NavItem n) _ = Navigate(n); });
        OpenRecentCommand = new Cmd(p => { if (p is string r) _ = OpenAsync(r); });

        Explorer.OnShown();
        Current = Explorer;
    }

    public string AppName => "Korg Set Manager";
    public ExplorerVm Explorer { get; }
    public BrowseVm Browse { get; }
    public CopyVm Copy { get; }
    public PlayVm Play { get; }
    public MemoryVm Memory { get; }
    public RemapVm Remap { get; }
    public ConvertVm Convert { get; }
    public ReportVm Report { get; }
    public IReadOnlyList<NavItem> Nav { get; }

    public SetVm? Active
    {
        get => _active;
        private set
        {
            Set(ref _active, value);
        }
    }

    public object? Current { get => _current; private set => Set(ref _current, value); }

    public string Status
    {
        get => _status;
        set
        {
            // An empty status clears the display without being logged.
            if (Set(ref _status, value) && value.Length > 0) AppLog.Info("status", value);
        }
    }

    /// <summary>Logs the message and shows it translated as the status.</summary>
    private void Say(string template, params object[] args)
    {
        AppLog.Info("status", string.Format(System.Globalization.CultureInfo.CurrentCulture, template, args));
        // The log gets the untranslated template in the current culture, and the display gets the
        // Loc.F text. The field is set directly so the Status setter does not log the message a
        // second time.
        Set(ref _status, Loc.F(template, args), nameof(Status));
    }
    public bool HasSets => Sets.Count > 0;

    public Cmd OpenCommand { get; }
    public Cmd CloseSetCommand { get; }
    public Cmd SelectSetCommand { get; }
    public Cmd NavigateCommand { get; }
    public Cmd OpenRecentCommand { get; }

    /// <summary>Back to the explorer, which is where a SET is opened.</summary>
    public void ShowExplorer()
    {
        Explorer.OnShown();
        Current = Explorer;
    }

    /// <summary>
    /// Where the next Explorer selection should go instead of opening a SET
    /// (a file chosen for a target, or a folder chosen for a file to open).
    /// </summary>
    public Func<string, Task>? PendingPick { get; private set; }

    /// <summary>Shows the explorer and sends its selection to the callback.</summary>
    public void PickInExplorer(Func<string, Task> onPicked)
    {
        PendingPick = onPicked;
        ShowExplorer();
    }

    /// <summary>
    /// Called when the explorer selects something. Returns false when there is
    /// no pending pick, in which case the normal open behaviour applies.
    /// </summary>
    public async Task<bool> CompletePickAsync(string path)
    {
        // Cleared before anything is awaited, so a second selection while the callback runs takes
        // the normal open path instead of calling it again.
        var callback = PendingPick;
        if (callback == null) return false;
        PendingPick = null;

        // Back to the page that was waiting, which was never left and still
        // holds the choices already made on it.
        if (_currentNav != null && Active != null)
        {
            Current = _currentNav.Page;
            await _currentNav.Page.OnShownAsync();
        }
        await callback(path);
        return true;
    }

    /// <summary>Drops a pending pick.</summary>
    public void CancelPick()
    {
        PendingPick = null;
    }

    public void PickAndOpen()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Loc.X("Open a Korg SET folder") };
        if (dialog.ShowDialog() == true) _ = OpenAsync(dialog.FolderName);
    }

    public bool Unattended { get; set; }

    /// <summary>True while a set is being swapped into the list.</summary>
    public bool Replacing { get; private set; }

    /// <summary>Raised with the set that was replaced and the one that took its place.</summary>
    public event Action<SetVm, SetVm?>? SetReplaced;

    /// <summary>
    /// Re-reads the set from disk into the same slot, keeping which one was open
    /// and where it sits. For a change made to the set itself, such as converting it.
    /// </summary>
    public async Task<SetVm?> ReplaceSetAsync(SetVm? old, string root)
    {
        // Opening and inspecting run off the UI thread, and Sets is touched only after the await.
        // A failed Inspect just marks the set as not Pa4X, while a failed Open reaches the caller.
        var vm = await Task.Run(() =>
        {
            var fresh = OpenedSet.Open(root);
            bool isPa4x;
            try { isPa4x = ConvertService.Inspect(fresh.Root).IsPa4xSet; }
            catch { isPa4x = false; }
            return new SetVm(fresh, isPa4x);
        });

        // When old is null or no longer in the list, the fresh set is appended instead of filling
        // a slot.
        var index = old == null ? -1 : Sets.IndexOf(old);
        // Lets collection-change handlers tell this swap apart from a set being closed.
        Replacing = true;
        try
        {
            if (old != null && index >= 0) Sets[index] = vm; else Sets.Add(vm);
        }
        finally { Replacing = false; }

        // Activate is not called here, so the other sets' IsActive flags and the page shown stay
        // as they were.
        var wasActive = ReferenceEquals(Active, old);
        vm.IsActive = wasActive;
        if (wasActive) Active = vm;
        AddRecent(vm.Set.Root);

        // Handlers receive null as the first argument when old was null.
        SetReplaced?.Invoke(old!, vm);
        return vm;
    }

    /// <returns>The opened set view model, or null if the folder was not a set.</returns>
    public async Task<SetVm?> OpenAsync(string path, bool activate = true)
    {
        // A second open while one is running returns null, the same as a failed open.
        // OpenCommand's can-execute reads the same flag.
        if (_opening) return null;
        _opening = true;
        // Trailing separators are trimmed so "C:\Sets\MySet\" shows as "MySet" rather than an
        // empty name.
        Say("Opening {0}…", Path.GetFileName(path.TrimEnd('\\', '/')));
        try
        {
            var existing = FindOpen(path);
            if (existing != null)
            {
                if (activate) Activate(existing);
                Say("{0} is already open.", existing.Name);
                return existing;
            }

            var vm = await Task.Run(() =>
            {
                var set = OpenedSet.Open(path);
                bool isPa4x;
                try { isPa4x = ConvertService.Inspect(set.Root).IsPa4xSet; }
                catch { isPa4x = false; }
                return new SetVm(set, isPa4x);
            });

            // Checked again against the root the opened set reports, which may not match the path
            // that was given. The new view model is then dropped in favour of the one already
            // open.
            var again = FindOpen(vm.Set.Root);
            if (again != null)
            {
                if (activate) Activate(again);
                Say("{0} is already open.", again.Name);
                return again;
            }

            Sets.Add(vm);
            Raise(nameof(HasSets));
            AddRecent(vm.Set.Root);
            if (activate) Activate(vm);
            Say("Opened {0}. Your original SET is never changed.", vm.Name);
            return vm;
        }
        catch (Exception ex) { Say("Could not open this folder: {0}", Loc.Auto(ex.Message)); return null; }
        finally { _opening = false; }
    }

    private SetVm? FindOpen(string path)
    {
        // Paths are compared as full paths, without trailing separators and ignoring case, so
        // "c:\sets\a\" and "C:\Sets\A" are the same set.
        var full = Path.GetFullPath(path).TrimEnd('\\', '/');
        return Sets.FirstOrDefault(s =>
            string.Equals(Path.GetFullPath(s.Set.Root).TrimEnd('\\', '/'), full,
                StringComparison.OrdinalIgnoreCase));
    }

    private void CloseSet(SetVm? vm)
    {
        if (vm == null) return;

        // The index is taken before removal so the neighbour that slides into the slot becomes
        // active. Closing the last of three sets (index 2) clamps to index 1.
        var index = Sets.IndexOf(vm);
        Sets.Remove(vm);
        Raise(nameof(HasSets));

        if (ReferenceEquals(Active, vm))
            Activate(Sets.Count == 0 ? null : Sets[Math.Clamp(index, 0, Sets.Count - 1)]);
        else
            Browse.OnSetsChangedAsync();
    }

    public void Activate(SetVm? vm)
    {
        // Passing null clears every IsActive flag and goes back to the explorer.
        foreach (var s in Sets) s.IsActive = ReferenceEquals(s, vm);
        Active = vm;

        // Pages that cannot work without an open set are hidden, and put back
        // once one is selected again.
        foreach (var n in Nav) n.Refresh(vm);
        // If the remembered page was hidden while no set was open, the first page is used instead.
        if (vm != null && _currentNav is { IsVisible: false }) _currentNav = Nav[0];
        foreach (var n in Nav) n.IsCurrent = ReferenceEquals(n, _currentNav);

        if (vm == null) Explorer.OnShown();
        Current = vm != null ? _currentNav!.Page : Explorer;
        Raise(nameof(HasSets));
        if (vm != null) _ = _currentNav!.Page.OnShownAsync();
    }

    public async Task Navigate(NavItem item)
    {
        // Leaving a page without making the pick it was waiting for must not
        // leave that pick aimed at this page later.
        PendingPick = null;
        AppLog.Info("page", item.Title);
        _currentNav = item;
        foreach (var n in Nav) n.IsCurrent = ReferenceEquals(n, item);
        // With no active set only the choice is remembered, and the page appears on the next
        // Activate.
        if (Active == null) return;
        Current = item.Page;
        await item.Page.OnShownAsync();
    }

    /// <summary>Shows a page by itself, for a button on another page.</summary>
    public Task Go(PageVm page)
    {
        // Throws if the page is not one of the pages in Nav.
        return Navigate(Nav.First(n => ReferenceEquals(n.Page, page)));
    }

    private void AddRecent(string root)
    {
        // Matching ignores case, so reopening a path with different casing moves it to the top
        // instead of listing it twice. The list keeps at most MaxRecent (8) entries, and the
        // oldest are dropped first.
        var existing = Recent.FirstOrDefault(r => string.Equals(r, root, StringComparison.OrdinalIgnoreCase));
        if (existing != null) Recent.Remove(existing);
        Recent.Insert(0, root);
        while (Recent.Count > MaxRecent) Recent.RemoveAt(Recent.Count - 1);
        AppFiles.Write(Path.GetFileName(RecentFile), Recent.ToList());
    }

    private void LoadRecent()
    {
        try
        {
            var file = RecentFile;
            if (!File.Exists(file)) return;
            var items = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)) ?? new();
            // Folders that no longer exist are left out. An unreadable or malformed file just
            // leaves the list empty, and any other exception propagates.
            foreach (var r in items) if (Directory.Exists(r)) Recent.Add(r);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public static void ShowInExplorer(string path)
    {
        // The path is quoted so a folder with spaces arrives as one argument. A path that is not
        // an existing folder is ignored.
        if (Directory.Exists(path))
            Process.Start(new ProcessStartInfo("explorer.exe",
                "\"" + path + "\"") { UseShellExecute = true });
    }
}
