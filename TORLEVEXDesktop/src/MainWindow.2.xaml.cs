using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Desktop;

/// <summary>Shows the value only when it has one, for a badge on a button.</summary>
public sealed class CountVisibility : IValueConverter
{
    public static readonly CountVisibility Instance = new();
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int n && n > 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Shows the content when the flag is off, for text that swaps out.</summary>
public sealed class InverseBoolVisibility : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        FitToScreen();
        ShowThemeButton();
        LanguageButton.Content = Loc.Languages.First(l => l.Code == Loc.Lang).Name;
    }

    /// <summary>The title of the theme the button switches to.</summary>
    private void ShowThemeButton()
    {
        ThemeButton.Content = Loc.X(AppTheme.IsDark ? "Day mode" : "Night mode");
    }

    private void OnPickLanguage(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = LanguageButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var l in Loc.Languages)
        {
            var item = new MenuItem { Header = l.Name, IsCheckable = false, IsChecked = l.Code == Loc.Lang };
            var code = l.Code;
            item.Click += (_, _) => ChangeLanguage(code);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Saves the chosen language and asks whether to restart the program now.
    ///
    /// The restart, when chosen, is left to the application once it has exited.
    /// If closing is held back (a SET being written or a copy in progress),
    /// the restart is called off again.
    /// </summary>
    private void ChangeLanguage(string code)
    {
        if (code == Loc.Lang) return;
        UserSettings.Language = code;
        // The question is asked in the language being chosen.
        var before = Loc.Lang;
        Loc.Lang = code;
        var message = Loc.X("The language changes when the program is restarted.\n\nRestart now?");
        var title = Loc.X("Language");
        Loc.Lang = before;
        if (MessageBox.Show(this, message, title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            App.RestartAfterExit = true;
            Close();
            if (IsLoaded) App.RestartAfterExit = false;
        }
    }

    private void OnToggleTheme(object sender, RoutedEventArgs e)
    {
        AppTheme.Apply(!AppTheme.IsDark, remember: true);
        ShowThemeButton();
    }

    private void OnReportProblem(object sender, RoutedEventArgs e) => ProblemReportWindow.Open();

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (DataContext is not MainViewModel vm) return;

        if (vm.Nav.Any(n => n.Page.Busy))
        {
            MessageBox.Show(this, Loc.X("A SET is being written. Wait until it is done, then close the program."),
                Loc.X("Busy"), MessageBoxButton.OK, MessageBoxImage.Information);
            e.Cancel = true;
            return;
        }

        if (!vm.Copy.ConfirmClose()) e.Cancel = true;
    }

    /// <summary>
    /// Opens the window a bit under the work area so it fits on small screens,
    /// and maximises it when the screen is small.
    /// </summary>
    private void FitToScreen()
    {
        var area = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, area.Width);
        MinHeight = Math.Min(MinHeight, area.Height);
        Width = Math.Min(1280, area.Width * 0.94);
        Height = Math.Min(820, area.Height * 0.94);
        if (area.Width < 1100 || area.Height < 700) WindowState = WindowState.Maximized;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

        foreach (var p in paths.Where(Directory.Exists))
        {
            // While the explorer is shown, a dropped folder goes to it
            // instead of being opened as a SET.
            if (vm.Current is ExplorerVm explorer)
                await explorer.DropAsync(p);
            else
                await vm.OpenAsync(p);
        }
    }
}
