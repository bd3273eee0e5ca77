/*
 * Builds a text report of the open set on a background thread each time the page is shown, and
 * lets the user save a report to a file. The save command is enabled only once some report text
 * exists.
 */
using System.Windows.Input;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;
using Microsoft.Win32;

namespace TORLEVEX.Desktop;

/// <summary>Report page: the full contents of the open set as text, with save.</summary>
public sealed class ReportVm : PageVm
{
    private string _text = "";

    public ReportVm(MainViewModel main) : base(main)
    {
        SaveCommand = new Cmd(_ => Save(), _ => _text.Length > 0);
    }

    public override string Title => "Report";
    public ICommand SaveCommand { get; }

    public string Text
    {
        get => _text;
        private set => Set(ref _text, value);
    }

    public override async Task OnShownAsync()
    {
        // With no open set nothing is built and any earlier text stays.
        if (Main.Active?.Set is not { } set)
        {
            return;
        }
        await RunAsync(async () =>
        {
            Info("Building the report…");
            Text = await Task.Run(() => ReportService.Text(set, true));
            Info("Done. Nothing was changed.");
        });
        // When ActiveChangedFrom(set) reports true, the method runs again for the then-active set.
        // A report built for a set replaced during the await is therefore rebuilt.
        if (ActiveChangedFrom(set))
        {
            await OnShownAsync();
        }
    }

    private void Save()
    {
        if (Main.Active?.Set is not { } set)
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = Loc.X("Save the report"),
            Filter = Loc.X("Text file (*.txt)|*.txt"),
            FileName = set.Name + "_report.txt",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // The file is produced by ReportService from the set, not from the displayed Text.
            // Failures are shown through Fail instead of being thrown.
            ReportService.Save(set, dialog.FileName);
            Info("Saved " + dialog.FileName);
        }
        catch (Exception e)
        {
            Fail(e.Message);
        }
    }
}
