using System;
using System.Windows;
using TORLEVEX.App;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>
/// Plays through MIDI OUT with the same controls as Play. Only one is ever open at
/// a time: playing another song while this is open replaces what it is playing.
/// </summary>
public partial class MiniPlayerWindow : Window
{
    /// <summary>
    /// Cleared by the Closed handler, so the next PlayAsync makes a new window.
    /// </summary>
    private static MiniPlayerWindow? _open;
    private readonly PlayVm _play;

    private MiniPlayerWindow(PlayVm play)
    {
        InitializeComponent();
        _play = play;
        DataContext = play;
        // Closing the window also closes the PlayVm it was given.
        Closed += (_, _) => { _play.Close(); _open = null; };
    }

    /// <summary>
    /// Shows the player, or brings the open one forward, and starts playing the
    /// style on MIDI OUT. Nothing new is loaded while the player is busy.
    /// </summary>
    public static async System.Threading.Tasks.Task PlayAsync(MainViewModel main, OpenedSet set, SetItem style)
    {
        var win = _open;
        if (win == null)
        {
            win = new MiniPlayerWindow(main.Play) { Owner = Application.Current.MainWindow };
            _open = win;
            win.Show();
        }
        else
        {
            if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
            win.Activate();
        }

        // While Play is busy the window is still shown or raised, but the requested style is not
        // loaded and the title keeps the previous name.
        if (main.Play.Busy) return;
        win.Title = Loc.F("Play - {0}", style.Name);
        await main.Play.LoadAsync(set, style);
        // A load that produced no player leaves playback stopped.
        if (!main.Play.HasPlayer) return;
        await main.Play.StartStopAsync();
    }

    internal static MiniPlayerWindow? Current => _open;

    /// <summary>Closes the player if one is open.</summary>
    public static void CloseIfOpen() => _open?.Close();
}
