using System;
using System.Threading.Tasks;
using System.Windows.Input;
using TORLEVEX.App;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>
/// A page of the main window (Browse, Copy, Convert…): its own status line and busy flag,
/// separate from the main window's status.
/// </summary>
public abstract class PageVm : Observable
{
    private bool _busy;
    private string _status = "";
    private bool _statusIsError;

    protected PageVm(MainViewModel main) => Main = main;

    /// <summary>The main window's view model: the open SETs and the other pages.</summary>
    public MainViewModel Main { get; }

    /// <summary>The untranslated page title.</summary>
    public abstract string Title { get; }

    /// <summary>The height the page host keeps for this page.</summary>
    public virtual double MinPageHeight => 0;

    /// <summary>Called each time the page is shown.</summary>
    public virtual Task OnShownAsync() => Task.CompletedTask;

    /// <summary>True while <see cref="RunAsync"/> runs a job of this page.</summary>
    public bool Busy { get => _busy; private set => Set(ref _busy, value); }

    /// <summary>The page's status line, translated; never null.</summary>
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>True when <see cref="Status"/> tells of a failure.</summary>
    public bool StatusIsError { get => _statusIsError; private set => Set(ref _statusIsError, value); }

    /// <summary>Shows a message in the status line.</summary>
    protected void Info(string text)
    {
        Status = Loc.Auto(text ?? "");
        StatusIsError = false;
    }

    /// <summary>Shows a failure in the status line.</summary>
    protected void Fail(string text)
    {
        Status = Loc.Auto(text ?? "");
        StatusIsError = true;
    }

    /// <summary>
    /// Runs a job of the page with <see cref="Busy"/> set; any error ends up in the status line.
    /// </summary>
    protected async Task RunAsync(Func<Task> work)
    {
        Busy = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            AppLog.Error("page", Title + ": " + ex.Message, ex);
            Fail(ex.Message);
        }
        finally
        {
            Busy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>True when another SET was made active while a job read <paramref name="set"/>.</summary>
    protected bool ActiveChangedFrom(OpenedSet set) => Main.Active?.Set is { } now && !ReferenceEquals(now, set);
}
