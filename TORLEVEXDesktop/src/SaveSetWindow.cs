using System.IO;
using System.Windows;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;
using Microsoft.Win32;

namespace TORLEVEX.Desktop;

// Asks where to save the whole working SET. The folder may come already chosen, the name is
// suggested, and a report can be requested as well.
public partial class SaveSetWindow : Window
{
    readonly string _workRoot;
    readonly Func<IEnumerable<string>> _openRoots;

    public SaveSetWindow(string workRoot, string? folder, Func<IEnumerable<string>> openRoots)
    {
        InitializeComponent();

        _workRoot = workRoot;
        _openRoots = openRoots;

        NameBox.Text = SetSaveService.SuggestedName(workRoot);
        FolderBox.Text = folder ?? "";

        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
        // Assigning an empty folder to an already empty box raises no TextChanged, so this call is
        // what shows the "Choose the folder" refusal at start.
        Check();
    }

    /// <summary>The folder to save the SET in.</summary>
    public string Folder => FolderBox.Text.Trim();

    /// <summary>The name the SET's folder gets.</summary>
    public string SetName => NameBox.Text.Trim();

    /// <summary>Whether to write an HTML report with the SET.</summary>
    public bool WithReport => ReportBox.IsChecked == true;

    void OnChanged(object sender, RoutedEventArgs e) => Check();

    /// <summary>Tells the name it will get out, or why the SET cannot be saved.</summary>
    void Check()
    {
        // Save is declared last in the XAML, so it is still null while InitializeComponent wires
        // the boxes and any TextChanged then lands here.
        if (Save is null) return;

        var refusal = Folder.Length == 0
            ? Loc.X("Choose the folder.")
            : SetSaveService.Refusal(_workRoot, Folder, SetName, _openRoots()) is { } problem
                ? Loc.Auto(problem)
                : null;

        Problem.Text = refusal ?? "";
        WillBe.Text = refusal is null && SetSaveService.FinalName(_workRoot, SetName, out _) is { } finalName
            ? $"{Loc.X("It will be saved as:")} {Path.Combine(Folder, finalName)}"
            : "";

        Save.IsEnabled = refusal is null;
        Save.ToolTip = refusal ?? Loc.X("Copies the SET there and checks every file");
    }

    void OnChangeFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Loc.X("Folder to save the SET in") };
        // A typed folder that does not exist is not given to the dialog.
        if (Directory.Exists(Folder)) dialog.InitialDirectory = Folder;

        if (dialog.ShowDialog(this) == true)
            FolderBox.Text = dialog.FolderName;
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        // The set of open roots can change without any text changing, so the refusal is asked
        // again at the moment of saving.
        if (SetSaveService.Refusal(_workRoot, Folder, SetName, _openRoots()) is not null) return;

        DialogResult = true;
    }
}
