using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;
using Microsoft.Win32;

namespace TORLEVEX.Desktop;

/// <summary>
/// Where a new set comes from: the kind of keyboard, a name and a folder.
/// Kinds that are not available are listed with the reason why.
/// </summary>
public partial class NewSetWindow : Window
{
    public NewSetWindow(string folder)
    {
        InitializeComponent();
        Kinds.ItemsSource = NewSetService.Kinds;
        // Throws if no kind is available.
        Kinds.SelectedItem = NewSetService.Kinds.First(k => k.Available);
        // A null folder shows an empty box.
        FolderBox.Text = folder ?? "";
        Loaded += (_, _) => NameBox.Focus();
        Check();
    }

    /// <summary>Where the new Set folder will be made: the parent folder, not the Set itself.</summary>
    public string Folder => FolderBox.Text.Trim();

    /// <summary>The name the new Set will have.</summary>
    public string SetName => NameBox.Text.Trim();

    /// <summary>Starts the name box with the given name.</summary>
    public void Prefill(string name)
    {
        NameBox.Text = name;
        Check();
    }

    private void OnChanged(object sender, RoutedEventArgs e) => Check();

    private string? Why()
    {
        if (Kinds.SelectedItem is not NewSetKind kind || !kind.Available)
            return Loc.X("Choose the keyboard.");
        // A name problem is reported before any folder problem. NameProblem gets the raw text,
        // while FolderProblem gets the trimmed name.
        var problem = NewSetService.NameProblem(NameBox.Text) ?? NewSetService.FolderProblem(Folder, SetName);
        return problem == null ? null : Loc.Auto(problem);
    }

    /// <summary>
    /// Tied to the kind and the two boxes. Also run while the window is building,
    /// before those controls exist, so each one is checked for null first.
    /// </summary>
    private void Check()
    {
        if (Create == null) return;   // still building

        // The chosen kind's note comes first, then each unavailable kind with its reason. Empty
        // lines are left out.
        KindNote.Text = string.Join("\n", new[]
        {
            Loc.Auto((Kinds.SelectedItem as NewSetKind)?.Note ?? ""),
        }.Concat(NewSetService.Kinds.Where(k => !k.Available)
            .Select(k => Loc.Auto(k.Title) + ": " + Loc.Auto(k.Note)))
        .Where(t => !string.IsNullOrEmpty(t)));

        var problem = Why();
        var started = NameBox.Text.Length > 0;
        // The problem text stays hidden until a name or folder has been entered, but Create is
        // disabled either way.
        Problem.Text = problem != null && (started || Folder.Length > 0) ? problem : "";
        WillBe.Text = problem == null ? Loc.X("It will be:") + " " + NewSetService.TargetPath(Folder, SetName) : "";
        Create.IsEnabled = problem == null;
        Create.ToolTip = problem ?? Loc.X("Creates the empty set and shows it as the target");
    }

    private void OnChangeFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Loc.X("Folder to save the new set in") };
        // The dialog starts in the typed folder only when that folder exists.
        if (Directory.Exists(Folder)) dialog.InitialDirectory = Folder;
        if (dialog.ShowDialog(this) == true) FolderBox.Text = dialog.FolderName;
    }

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        // Checked again so the window never closes with true while a problem remains.
        if (Why() != null) return;
        DialogResult = true;
    }
}
