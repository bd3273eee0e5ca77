/*
 * Provides the single view model behind the licence window: it holds the current LicenceState and
 * the demo status, and turns them into the text the window and the status chip show. Show copies a
 * state in and raises change notices for the derived properties. While the PC is unlicensed, a
 * 30-second timer re-reads the demo status and raises DemoEnded once when the demo runs out.
 * Activation by serial or account, an offline token, deactivation and the startup online check all
 * save or remove the licence through LicenceStore, refresh LicenceGate and then Reload. Busy keeps
 * these from overlapping.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Desktop;

public sealed class LicenceVm : Observable
{
    public static LicenceVm Instance { get; } = new();
    /// <summary>
    /// UseOfflineToken is enabled only when not busy and the token is not blank, and Deactivate
    /// only when licensed. The demo timer's tick is wired here, but only Show starts it.
    /// </summary>
    private LicenceVm() {
        OpenCommand = new Cmd(_ => LicenceWindow.Open(null));
        BuyCommand = new Cmd(_ => OpenInBrowser(LicenceKeys.BaseUrl + "/buy"));
        UseOfflineTokenCommand = new Cmd(_ => UseOfflineToken(), _ => !Busy && OfflineToken.Trim().Length > 0);
        DeactivateCommand = new Cmd(_ => _ = DeactivateAsync(), _ => !Busy && IsLicensed);
        _demoTimer.Tick += (_, _) => RefreshDemo();
    }

    public Cmd OpenCommand { get; }
    public Cmd BuyCommand { get; }
    public Cmd UseOfflineTokenCommand { get; }
    public Cmd DeactivateCommand { get; }

    /// <summary>
    /// Re-reads the state from LicenceGate, so LicenceGate.Refresh must run first for a new licence
    /// to show.
    /// </summary>
    public void Reload() => Show(LicenceGate.State);

    /// <summary>
    /// The demo status is kept only when unlicensed, and the timer runs only then.
    /// </summary>
    public void Show(TORLEVEX.Engine.Licensing.LicenceState state)
    {
        _state = state;
        _demo = state.IsLicensed ? null : LicenceGate.Demo;
        // Recording an already-expired demo here means a demo that was over when shown never
        // raises DemoEnded later.
        _demoWasExpired = _demo is { Expired: true };
        if (state.IsLicensed)
            _demoTimer.Stop();
        else
            _demoTimer.Start();
        // These strings must match the property names exactly, or bound text stays stale.
        foreach (var p in new[] { "IsLicensed", "ChipText", "ChipTip", "Title", "Intro",
                                  "LicensedTo", "MachineText", "UpdatesText", "InvalidReason",
                                  "HasInvalidReason", "ShowDemoLine", "DemoFraction", "DemoEndText" })
            Raise(p);
    }

    public bool IsLicensed => _state.IsLicensed;
    public bool ShowDemoLine => !IsLicensed && _demo is not null;
    /// <summary>
    /// Gives 0 when licensed or when there is no demo status.
    /// </summary>
    public double DemoFraction => _demo?.Fraction ?? 0;
    public bool DemoExpired => _demo is { Expired: true };
    public string DemoEndText {
        get {
            // Gives an empty string when there is no demo status, for example when licensed.
            if (_demo is not { } d) return "";
            return d.Expired
                ? Loc.X("The 48-hour demo is over.")
                : Loc.F("Demo ends {0} · {1} left",
                    d.Ends.ToLocalTime().ToString("d MMM HH:mm", CultureInfo.InvariantCulture),
                    RemainingText(d.Remaining));
        }
    }
    /// <summary>
    /// Gives whole hours and minutes from one hour up, so 2 h 5 min 40 s gives "2 h 5 min". Under
    /// an hour, minutes are rounded up, so 59 min 10 s gives "60 min". Max keeps the value at least
    /// 1, so 10 seconds, zero or a negative span all give "1 min".
    /// </summary>
    private static string RemainingText(TimeSpan left)
        => left.TotalHours >= 1 ? Loc.F("{0} h {1} min", (int)left.TotalHours, left.Minutes)
                                : Loc.F("{0} min", Math.Max(1, (int)Math.Ceiling(left.TotalMinutes)));

    /// <summary>
    /// Raised at most once per expiry, on the timer's transition from running to expired.
    /// </summary>
    public event Action DemoEnded;

    /// <summary>
    /// Called by the timer every 30 seconds. It does nothing when licensed, so the licensed text is
    /// never overwritten with demo text.
    /// </summary>
    public void RefreshDemo()
    {
        if (IsLicensed) return;
        _demo = LicenceGate.Demo;
        foreach (var p in new[] { "ChipText", "ChipTip", "Intro", "ShowDemoLine", "DemoFraction", "DemoEndText", "DemoExpired" })
            Raise(p);
        // Fires only on the change from not expired to expired; later ticks keep re-raising the
        // properties but not the event.
        if (_demo is { Expired: true } && !_demoWasExpired)
        {
            _demoWasExpired = true;
            DemoEnded?.Invoke();
        }
    }
    /// <summary>
    /// Licensed, then "Demo" when there is no demo status, then the running demo with its time
    /// left, else "Demo over".
    /// </summary>
    public string ChipText => IsLicensed ? Loc.X("Licensed")
        : _demo is null ? Loc.X("Demo")
        : _demo is { Expired: false } d ? Loc.X("Demo ·") + " " + RemainingText(d.Remaining) : Loc.X("Demo over");
    /// <summary>
    /// A licence without a name shows the payload subject. An unusable licence adds its reason to
    /// the demo text, and any other state shows the plain demo text.
    /// </summary>
    public string ChipTip => _state switch {
        LicenceState.Licensed l => Loc.F("Licensed to {0}\n{1}\nClick for the licence and updates.", l.Name ?? l.Payload.Subject, MachineText),
        LicenceState.Invalid i => Loc.X("Demo version: saving needs a licence.\nThe licence on this PC cannot be used:") + " " + i.Reason
            + "\n" + DemoEndText + "\n" + Loc.X("Click to enter your licence."),
        _ => Loc.X("Demo version: saving needs a licence.") + "\n" + DemoEndText
            + "\n" + Loc.X("Click to enter your licence."),
    };

    public string Title => IsLicensed ? Loc.X("Licensed") : Loc.X("Demo version");
    /// <summary>
    /// The demo text ends with DemoEndText and a full stop, so the text is cut off oddly if
    /// DemoEndText is empty.
    /// </summary>
    public string Intro => IsLicensed
        ? Loc.X("Thank you! Everything in the program is open on this PC, saving included.")
        : DemoExpired
            ? Loc.X("The 48-hour demo is over: sets cannot be opened and styles do not play until this PC is licensed.")
            : Loc.X("You can use every screen of the program and open and try your sets for 48 hours; saving needs a licence.") + " " + DemoEndText + ".";

    public string LicensedTo => _state is LicenceState.Licensed l ? Loc.X("Licensed to") + " " + (l.Name ?? l.Payload.Subject) : "";
    /// <summary>
    /// When licensed it shows the machine stored in the licence payload, and otherwise this PC's
    /// own hash, both through MachineId.Short.
    /// </summary>
    public string MachineText => Loc.X("This PC:") + " " + MachineId.Short(_state is LicenceState.Licensed l ? l.Payload.Machine : MachineId.ThisHash);
    public string UpdatesText => _state is LicenceState.Licensed l
        ? Loc.X("Free updates until") + " " + l.UpdatesUntil.ToString("d MMMM yyyy", CultureInfo.InvariantCulture) + Loc.X(". The program keeps working after that.")
        : "";
    public string InvalidReason => _state is LicenceState.Invalid i
        ? Loc.X("The licence on this PC cannot be used:") + " " + i.Reason
        : "";
    /// <summary>
    /// True only in the Invalid state, because that text always has at least the added space.
    /// </summary>
    public bool HasInvalidReason => InvalidReason.Length > 0;
    public string VersionText => Loc.F("Version {0}", AppVersion.Current) ?? "";

    private bool _messageIsError;
    private bool _busy;
    private bool _showOffline;
    private string _notice;
    private DemoStatus _demo;
    private bool _demoWasExpired;
    /// <summary>
    /// Starts as a demo until the first Show or Reload.
    /// </summary>
    private LicenceState _state = new LicenceState.Demo();
    /// <summary>
    /// The timer ticks on the dispatcher of the thread that builds Instance, so the property
    /// notices it raises come on that thread.
    /// </summary>
    private readonly DispatcherTimer _demoTimer = new() { Interval = TimeSpan.FromSeconds(30) };

    private bool _isSerialTab = true;
    /// <summary>
    /// Both tab flags share one field, so setting either one raises a change for both.
    /// </summary>
    public bool IsSerialTab { get => _isSerialTab; set { if (Set(ref _isSerialTab, value)) Raise(nameof(IsAccountTab)); } }
    public bool IsAccountTab { get => !_isSerialTab; set => IsSerialTab = !value; }

    private string _serial = "";
    public string Serial { get => _serial; set => Set(ref _serial, value); }
    private string _name = "";
    public string Name { get => _name; set => Set(ref _name, value); }
    private string _email = "";
    public string Email { get => _email; set => Set(ref _email, value); }
    private string _accountEmail = "";
    public string AccountEmail { get => _accountEmail; set => Set(ref _accountEmail, value); }
    private string _offlineToken = "";
    public string OfflineToken { get => _offlineToken; set => Set(ref _offlineToken, value); }
    private string _message = "";
    /// <summary>
    /// Turned on when an activation fails with its Offline flag set, to reveal the offline token
    /// entry.
    /// </summary>
    public bool ShowOffline { get => _showOffline; set => Set(ref _showOffline, value); }

    public string SerialPlaceholder => "TORLEVEX-XXXX-XXXX-XXXX-XXXX";

    /// <summary>
    /// HasNotice is raised even when the value did not change.
    /// </summary>
    public string Notice { get => _notice; set { Set(ref _notice, value); Raise(nameof(HasNotice)); } }
    public bool HasNotice => !string.IsNullOrEmpty(Notice);
    public string Message { get => _message; private set { Set(ref _message, value); Raise(nameof(HasMessage)); } }
    public bool MessageIsError { get => _messageIsError; private set => Set(ref _messageIsError, value); }
    public bool HasMessage => Message.Length > 0;

    /// <summary>
    /// A real change asks WPF to re-query CanExecute, which the constructor's commands base on
    /// Busy.
    /// </summary>
    public bool Busy { get => _busy; private set { if (Set(ref _busy, value)) CommandManager.InvalidateRequerySuggested(); } }

    /// <summary>
    /// The error flag is set before the text, so it is already in place when Message changes. The
    /// text goes through Loc.Auto.
    /// </summary>
    private void Say(string text, bool error)
    {
        MessageIsError = error;
        Message = Loc.Auto(text);
    }

    /// <summary>
    /// Returns at once while Busy. The serial format is checked locally before any network call,
    /// and Busy is cleared in finally even when the client throws. The password is passed in rather
    /// than kept on this object.
    /// </summary>
    public async Task ActivateAsync(string password)
    {
        if (Busy) return;
        if (IsSerialTab && !SerialNumber.IsValid(Serial))
        {
            Say("That is not a serial number. It looks like TORLEVEX-XXXX-XXXX-XXXX-XXXX (no 0, O, 1 or I).", true);
            return;
        }
        Busy = true;
        Say("Activating…", false);
        try
        {
            var client = ActivationClient.CreateDefault();
            var result = IsSerialTab
                ? await client.ActivateWithSerialAsync(Serial, Name, Email)
                : await client.ActivateWithAccountAsync(AccountEmail, password);
            // A missing token counts as a failure even when Ok is set.
            if (!result.Ok || result.Token is null)
            {
                Say(result.Message, true);
                if (result.Offline) ShowOffline = true;
                return;
            }
            await KeepAsync(result.Token);
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Runs without being awaited, so the command returns at once.
    /// </summary>
    private void UseOfflineToken() => _ = RunKeepAsync(OfflineToken);

    /// <summary>
    /// Adds the Busy guard that KeepAsync does not have itself.
    /// </summary>
    private async Task RunKeepAsync(string token)
    {
        if (Busy) return;
        Busy = true;
        try { await KeepAsync(token); }
        finally { Busy = false; }
    }

    /// <summary>
    /// LicenceStore.Save runs off the UI thread and gives the resulting state. Only IO and
    /// permission errors are turned into a message; other exceptions reach the caller.
    /// </summary>
    private async Task KeepAsync(string token)
    {
        LicenceState state;
        try { state = await Task.Run(() => new LicenceStore().Save(token)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say(Loc.X("The licence could not be saved on this PC:") + " " + Loc.Auto(ex.Message), true);
            return;
        }
        if (state is not LicenceState.Licensed)
        {
            Say(state is LicenceState.Invalid i ? Loc.X("This licence cannot be used on this PC:") + " " + Loc.Auto(i.Reason)
                                                : Loc.X("No licence was given."), true);
            return;
        }
        // The gate is refreshed before Reload, because Reload reads LicenceGate.State.
        LicenceGate.Refresh();
        Reload();
        OfflineToken = "";
        Notice = null;
        Say("Activated. Thank you! Saving is open now.", false);
    }

    /// <summary>
    /// Does nothing unless licensed, and asks first, in a dialog owned by the licence window or
    /// else the main window. The server is told before the local file is deleted, so a failed
    /// server call leaves this PC licensed.
    /// </summary>
    private async Task DeactivateAsync()
    {
        if (_state is not LicenceState.Licensed lic) return;
        if (MessageBox.Show(LicenceWindow.Current ?? Application.Current.MainWindow,
                Loc.X("Deactivate this PC?\n\nThe program becomes a demo here (saving is closed) and the licence can be activated on another PC."),
                Loc.X("Deactivate this PC"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        Busy = true;
        Say("Deactivating…", false);
        try
        {
            var result = await ActivationClient.CreateDefault().DeactivateAsync(lic.Token);
            if (!result.Ok)
            {
                Say(result.Message + " Nothing was changed on this PC.", true);
                return;
            }
            // If the file cannot be deleted after the server has accepted, the message is shown
            // and the local state is not refreshed.
            try { new LicenceStore().Delete(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Say(Loc.X("The licence file could not be removed:") + " " + Loc.Auto(ex.Message), true);
                return;
            }
            LicenceGate.Refresh();
            Reload();
            Say(result.Message, false);
        }
        finally { Busy = false; }
    }

    /// <summary>Renew the licence file once online and refresh what the user sees.</summary>
    public async Task StartupCheckAsync()
    {
        // LicenceRefresh runs on the thread pool with the store, a check callback, the stamp file
        // and the current UTC time.
        RefreshResult r;
        try
        {
            var client = ActivationClient.CreateDefault();
            r = await Task.Run(() => LicenceRefresh.RunAsync(new LicenceStore(), t => client.CheckAsync(t), LicenceRefresh.DefaultStampFile, DateTimeOffset.UtcNow));
        }
        // A broken stamp or unreadable file must never stop the program from starting.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        // Only a renewal or a revocation changes what is shown; any other outcome leaves
        // everything as it is.
        if (r.Outcome is not (RefreshOutcome.Renewed or RefreshOutcome.Revoked)) return;

        // Captured before the refresh, so the "renewed" message appears only when the PC was
        // unlicensed before the check.
        var wasLicensed = IsLicensed;
        LicenceGate.Refresh();
        Reload();
        if (r.Outcome is RefreshOutcome.Revoked)
            LicenceWindow.Open("The licence of this PC is no longer valid (" + r.Reason + "). The program works as a demo now; contact support if this is a mistake.");
        else if (!wasLicensed)
            Say("The licence was renewed online. Saving is open again.", false);
    }

    /// <summary>
    /// UseShellExecute hands the address to the system's default handler. If that fails, the
    /// address is shown in a message box so it can be copied.
    /// </summary>
    public static void OpenInBrowser(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(Loc.X("The web browser could not be opened. The address is:") + "\n" + url, "Korg Set Manager");
        }
    }
}
