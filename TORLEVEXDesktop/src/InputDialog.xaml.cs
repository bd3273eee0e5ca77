/*
 * Shows a modal window asking for one text value. Ask makes the main window its owner and shows
 * it; OnOk sets DialogResult to true, and only then is the trimmed text returned.
 */
using System.Windows;
using System.Windows.Controls;

namespace TORLEVEX.Desktop;

/// <summary>
/// Small single-value dialog.
/// </summary>
public partial class InputDialog : Window
{
    public InputDialog(string title, string prompt, string value, string hint)
    {
        InitializeComponent();

        Title = title;
        Prompt.Text = prompt;
        Box.Text = value;
        Hint.Text = hint;

        // Focusing and selecting waits for Loaded, so the first keystroke replaces the whole
        // starting value.
        Loaded += (_, _) =>
        {
            Box.Focus();
            Box.SelectAll();
        };
    }

    public string Value => Box.Text.Trim();

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>Null if the user cancelled, else the trimmed value.</summary>
    public static string? Ask(string title, string prompt, string value, string hint)
    {
        var dialog = new InputDialog(title, prompt, value, hint) { Owner = Application.Current.MainWindow };
        return dialog.ShowDialog() == true ? dialog.Value : null;
    }
}
