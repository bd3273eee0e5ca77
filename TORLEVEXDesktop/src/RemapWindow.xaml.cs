using System.Windows;

namespace TORLEVEX.Desktop;

/// <summary>The Fix sounds page in a window of its own, opened from the Copy page.</summary>
public partial class RemapWindow : Window
{
    private RemapWindow() => InitializeComponent();

    /// <summary>Shows the Fix sounds page for the open SET over the main window.</summary>
    public static void Open(MainViewModel main)
    {
        new RemapWindow { Owner = Application.Current.MainWindow, DataContext = main.Remap }.Show();
        _ = main.Remap.OnShownAsync();
    }
}
