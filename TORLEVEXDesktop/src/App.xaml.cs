using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TORLEVEX.App;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine.Licensing;
using TORLEVEX.Engine.Updates;

namespace TORLEVEX.Desktop;

/// <summary>The program: settings, language, theme and licence first, then the main window.</summary>
public partial class App : Application
{
    /// <summary>Set by a language change: the program starts again once it has exited.</summary>
    public static bool RestartAfterExit { get; set; }

    private MainViewModel? _main;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The update helper is a copy of this program started with this flag: it does its work
        // and exits before any window.
        if (Array.IndexOf(e.Args, UpdateInstaller.ApplyArgument) >= 0)
        {
            Shutdown(UpdateInstaller.RunHelper(e.Args));
            return;
        }

        AppLog.StartRun();
        DispatcherUnhandledException += (_, a) => Crash(a.Exception, "UI thread");
        AppDomain.CurrentDomain.UnhandledException += (_, a) => { if (a.ExceptionObject is Exception ex) Crash(ex, "background thread"); };
        TaskScheduler.UnobservedTaskException += (_, a) => Crash(a.Exception, "background task");

        // The language before anything builds its texts; the saved theme is applied, not saved again.
        Loc.Lang = Loc.Normalize(UserSettings.Language);
        UiTranslation.Install();
        AppTheme.Apply(AppTheme.SavedIsDark);
        CopyVm.RemoveOldWork();

        var licence = LicenceVm.Instance;
        licence.Reload();
        _ = licence.StartupCheckAsync();
        // Refused is raised on the thread that was refused, often a worker.
        LicenceGate.Refused += reason => Dispatcher.InvokeAsync(() => LicenceWindow.Open(reason));
        licence.DemoEnded += () =>
        {
            _main?.Play.StopPlaying();
            LicenceWindow.Open("The 48-hour demo is over. Enter your licence below, or buy one.");
        };
        _ = SyncDemoAsync();

        ShutdownMode = ShutdownMode.OnMainWindowClose;
        _main = new MainViewModel();
        MainWindow = new MainWindow { DataContext = _main };
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_main != null)
        {
            _main.Play.Dispose();
            _main.Copy.RemoveSessionWork();
        }
        CopyVm.ClearUndo();
        AppLog.Flush();
        base.OnExit(e);
        if (RestartAfterExit && Environment.ProcessPath is { } exe)
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
    }

    /// <summary>Asks the licence server when this PC's demo started; a date it gives is adopted.</summary>
    private static async Task SyncDemoAsync()
    {
        using var http = new HttpClient { Timeout = DemoSync.Timeout };
        if (await DemoSync.RunAsync(http, LicenceKeys.BaseUrl, MachineId.Raw, LicenceGate.AdoptServerDemoStart))
            LicenceVm.Instance.RefreshDemo();
    }

    private static void Crash(Exception ex, string where)
    {
        global::TORLEVEX.App.App.WriteCrashReport(ex, where);
        AppLog.Flush();
    }
}
