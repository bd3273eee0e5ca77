/*
 * Runs the convert page. A folder, picked by the user or taken from the open set, is inspected on
 * a background thread. The inspection result, kept in _check, decides whether the convert command
 * is enabled and fills the summary and direction texts. Converting asks for a parent folder, then
 * runs one of two conversions depending on whether the source is a Pa4X SET. SetSourceAsync clears
 * all per-folder state before it inspects, and a version counter throws away any inspection that a
 * newer call has overtaken.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using TORLEVEX.Core.Format.Conversion;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;
using Microsoft.Win32;

namespace TORLEVEX.Desktop;

/// <summary>Convert page: Pa4X SET to Pa5X SOLMEREX, in either direction.</summary>
public sealed class ConvertVm : PageVm
{
    private ConvertSetInspection? _check;
    /// <summary>
    /// Raised on every SetSourceAsync call. An inspection publishes its result only if the number
    /// it captured still equals this one, so the most recently chosen folder wins.
    /// </summary>
    private int _version;
    private string _source = "";
    private string _summary = Loc.X("Choose a Pa4X SET or a Pa5X SOLMEREX folder.");
    private string _outcome = "";
    private string _resultFolder = "";

    public ConvertVm(MainViewModel main) : base(main)
    {
        // The can-execute predicate requires Main.Active, which this handler dereferences. The
        // returned task is discarded rather than awaited.
        UseOpenSetCommand = new Cmd(_ => _ = SetSourceAsync(Main.Active!.Set.Root),
            _ => !Busy && Main.Active != null);
        ChooseCommand = new Cmd(_ => Choose(), _ => !Busy);
        // A Pa5X SOLMEREX can always convert: oversized samples only drop the sound library. A Pa4X SET
        // converts only when its samples fit the limit.
        ConvertCommand = new Cmd(_ => _ = ConvertAsync(),
            _ => !Busy && _check is { IsSupported: true } c && (c.IsPa5xSolmerex || c.IsPa4xSet && !c.RamExceeded));
        // Enabled only while the result folder exists on disk. An empty _resultFolder gives false.
        OpenResultCommand = new Cmd(_ => MainViewModel.ShowInExplorer(_resultFolder),
            _ => Directory.Exists(_resultFolder));
    }

    public override string Title => "Convert";
    public ICommand UseOpenSetCommand { get; }
    public ICommand ChooseCommand { get; }
    public ICommand ConvertCommand { get; }
    public ICommand OpenResultCommand { get; }

    /// <summary>
    /// Not raised automatically: every place that changes _resultFolder must raise HasResult
    /// itself.
    /// </summary>
    public bool HasResult => _resultFolder.Length > 0;
    public ObservableCollection<string> Warnings { get; } = [];

    public string Source
    {
        get => _source;
        private set => Set(ref _source, value);
    }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public string Outcome
    {
        get => _outcome;
        private set => Set(ref _outcome, value);
    }

    /// <summary>Which way the current folder converts, for the direction banner.</summary>
    public string Direction => _check is { IsSupported: true } c
        ? c.IsPa4xSet ? Loc.X("Pa4X SET  →  Pa5X SOLMEREX") : c.IsPa5xSolmerex ? Loc.X("Pa5X SOLMEREX  →  Pa4X") : "Pa4X  ↔  Pa5X"
        : "Pa4X  ↔  Pa5X";

    public string DirectionNote => _check is { IsSupported: true } c
        ? c.IsPa4xSet
            ? Loc.X("Styles, keyboard sets and pads are converted into Pa5X files; the sound library is copied unchanged. Follows Korg's own Pa4X to Pa5X layout.")
            : c.IsPa5xSolmerex
                ? Loc.X("Every style is written as a MIDI file for the Pa4X \"Import SMF\" function. The sound library is copied only when it is in Pa4X format; a native Pa5X library cannot be written for a Pa4X and is left out (the report says so).")
                : ""
        : "";

    public override async Task OnShownAsync()
    {
        // Inspects automatically only on the first show with no source. Later shows keep whatever
        // folder the user chose.
        if (_source.Length == 0 && Main.Active != null)
        {
            await SetSourceAsync(Main.Active.Set.Root);
        }
    }

    private void Choose() => Main.PickInExplorer(SetSourceAsync);

    public async Task SetSourceAsync(string folder)
    {
        // For example, call A captures 1 and call B captures 2. When A's inspection finishes,
        // _version is 2, so A returns without touching _check or Summary.
        var version = ++_version;
        Source = folder;
        Outcome = "";
        _resultFolder = "";
        Raise(nameof(HasResult));
        Warnings.Clear();
        // Cleared before the await so the convert predicate and the direction texts see no
        // inspection while the check runs.
        _check = null;
        Summary = Loc.X("Checking the folder…");
        ConvertSetInspection? check = null;
        string? error = null;
        try
        {
            check = await Task.Run(() => ConvertService.Inspect(folder));
        }
        catch (Exception e)
        {
            // An inspection failure becomes the summary text instead of propagating to the caller.
            error = e.Message;
        }

        if (version != _version)
        {
            return;
        }

        _check = check;
        // Sample sizes are shown in MB with one optional decimal: 3145728 bytes gives "3" and
        // 1572864 bytes gives "1.5". A rejected folder shows its reject reason, or a generic
        // message when the check is null.
        Summary = error != null ? Loc.Auto(error)
            : check is { IsSupported: true }
                ? Loc.F("{0} → {1}:  {2} styles, {3} keyboard sets, {4} pads, {5} MB of samples (limit {6} MB).",
                    check.DetectedLabel, check.TargetLabel, check.StyleCount, check.KeyboardSetCount, check.PadCount,
                    (check.PcmBytes / 1048576.0).ToString("0.#"), check.RamLimitMb)
                  + (check.RamExceeded ? "  " + Loc.X(check.IsPa4xSet
                      ? "The samples are bigger than the limit: this cannot be converted."
                      : "The samples are bigger than a Pa4X can hold: only the styles will be converted (no sound library).") : "")
                : Loc.Auto(check?.RejectReasonEn ?? "This folder cannot be converted.");
        Raise(nameof(Direction));
        Raise(nameof(DirectionNote));
        // _check is not a bound property, so WPF is asked to re-query every command's CanExecute
        // after it changes.
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task ConvertAsync()
    {
        // The inspection is checked again because the method can be reached without the predicate.
        // The licence check comes before any dialog is shown.
        if (_check is not { IsSupported: true } check || !LicenceWindow.EnsureLicensed())
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = Loc.X("Choose the folder where the NEW converted folder will be created"),
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The direction depends only on IsPa4xSet. Any other supported folder, which by the
        // predicate is a Pa5X SOLMEREX, takes the Pa4X branch.
        var toPa5x = check.IsPa4xSet;
        // The output is a new folder, named by OutputName, inside the parent the user chose, so
        // the source folder is only read.
        var output = Path.Combine(dialog.FolderName,
            ConvertService.OutputName(check.ResolvedRoot, toPa5x));

        await RunAsync(async () =>
        {
            Info("Converting and checking…");
            Warnings.Clear();
            if (toPa5x)
            {
                var report = await Task.Run(() => ConvertService.Convert(check.ResolvedRoot, output));
                foreach (var warning in report.Warnings)
                {
                    Warnings.Add(Loc.Auto(warning));
                }
                Outcome = Loc.F("Created {0}: {1} styles, {2} keyboard sets, {3} pads, {4} sample files.",
                    report.OutputPath, report.StylesConverted, report.KeyboardSetsConverted,
                    report.PadsConverted, report.PcmFilesCopied);
                _resultFolder = report.OutputPath;
            }
            else
            {
                // The third argument is true only when the samples fit. According to the summary
                // text, oversized samples mean only the styles are converted.
                var report = await Task.Run(() => ConvertService.ConvertToPa4x(
                    check.ResolvedRoot, output, !check.RamExceeded));
                foreach (var warning in report.Warnings)
                {
                    Warnings.Add(Loc.Auto(warning));
                }
                Outcome = Loc.F(
                    "Created {0}: {1} styles as MIDI files (folder STYLES_MIDI), {2} sound banks, {3} sample files. On the Pa4X load the styles with Style Record / Import SMF.",
                    report.OutputPath, report.StylesExported, report.SoundBanksCopied, report.PcmFilesCopied);
                _resultFolder = report.OutputPath;
            }

            // HasResult and the command requery let OpenResultCommand turn on for the new folder.
            Raise(nameof(HasResult));
            Info("Done. Your source folder was not changed.");
            CommandManager.InvalidateRequerySuggested();
        });
    }
}
