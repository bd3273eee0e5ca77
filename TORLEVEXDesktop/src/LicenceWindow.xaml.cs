using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Desktop;

public partial class LicenceWindow : Window
{
    /// <summary>
    /// At most one licence window. Cleared on close, so Open builds a new one afterwards.
    /// </summary>
    public static LicenceWindow Current { get; private set; }

    public LicenceWindow()
    {
        InitializeComponent();
        DataContext = LicenceVm.Instance;
        // The "buy a licence" note points back here; it no longer means anything once the
        // window is gone, so the next time it opens it is not still standing in the text.
        Closed += (_, _) => { if (Current == this) Current = null; LicenceVm.Instance.Notice = null; };
    }

    /// <summary>Opens the licence window, optionally with a note telling why it opened. If it is
    /// already open it is brought back in front, with the newest note.</summary>
    public static void Open(string notice)
    {
        var vm = LicenceVm.Instance;
        // Reloaded on every call, so an already open window also shows the current licence.
        vm.Reload();
        // A null note clears any earlier one; a new note replaces it even when the window is
        // already open.
        vm.Notice = notice == null ? null : Loc.Auto(notice);
        if (Current != null)
        {
            Current.Activate();
            return;
        }
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;
        Current = new LicenceWindow();
        // Without a visible owner the window is centred on screen instead.
        if (owner != null && owner.IsVisible && owner != Current) Current.Owner = owner;
        else Current.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Current.Show();
    }

    /// <summary>The guard for the save commands and the detail pages: licensed, or the window
    /// opens and nothing is written.</summary>
    public static bool EnsureLicensed()
    {
        // Callers must write nothing when this returns false.
        if (LicenceGate.IsLicensed) return true;
        Open("Saving needs a licence. This is the demo version: every screen works and your sets can be opened and tried, but nothing is written until this PC is licensed.");
        return false;
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        await LicenceVm.Instance.ActivateAsync(Password.Password);
        // The password is kept after a failure so the user can correct it and retry.
        if (LicenceVm.Instance.IsLicensed) Password.Clear();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}

public partial class LogoMark : System.Windows.Controls.UserControl
{
    public LogoMark() => InitializeComponent();
}
