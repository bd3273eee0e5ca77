using System.IO;
using System.Windows.Input;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>One transfer's result — green or red with the outcome, issues, and the two
/// things worth opening: the new SET's folder and the report it wrote.</summary>
public sealed class ResultCard : Observable
{
    /// <param name="title">The operation's name.</param>
    public ResultCard(MainViewModel main, string title, bool success,
        string outputRoot, string reportPath, IReadOnlyList<string> issues, int changedFiles)
    {
        // Localized at construction, so the whole card reads in one language.
        Title = Loc.Auto(title);
        Success = success;
        OutputRoot = outputRoot;
        ReportPath = reportPath;
        Issues = issues;
        // The changedFiles count appears only in the success sentence; a failed card ignores it.
        Summary = success
            ? Loc.F("The new SET is ready ({0} files written, then re-read and verified).", changedFiles)
            : Loc.X("Nothing was kept: the check after writing failed.");

        // The folder can be opened after a failure too, as long as it exists.
        OpenFolderCommand = new Cmd(
            _ => MainViewModel.ShowInExplorer(OutputRoot),
            _ => Directory.Exists(OutputRoot));
        // Opening as a SET needs Success as well, because the folder check alone would still offer
        // a failed run's output.
        OpenSetCommand = new Cmd(_ => main.OpenAsync(OutputRoot, true),
            _ => Success && Directory.Exists(OutputRoot));
    }

    /// <summary>The operation's name.</summary>
    public string Title { get; }
    public bool Success { get; }

    /// <summary>One sentence describing the outcome.</summary>
    public string Summary { get; }

    public string OutputRoot { get; }
    public string ReportPath { get; }
    public IReadOnlyList<string> Issues { get; }
    public bool HasIssues => Issues.Count > 0;

    public ICommand OpenFolderCommand { get; }
    public ICommand OpenSetCommand { get; }

    /// <summary>Build the card from an engine copy result.</summary>
    public static ResultCard From(MainViewModel main, string title, CopyResult r)
        => new(main, title, r.Success, r.OutputRoot, r.ReportPath, r.Issues, r.ChangedFiles.Count);
}
