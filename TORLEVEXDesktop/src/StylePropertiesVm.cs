/*
 * Drives one style's properties screen: it builds the grouped element list from StyleProperties,
 * and the chord-variation slots and track rows for whichever element is selected, while borrowing
 * the main view model's shared player for playback and fader mixing. After construction, InitAsync
 * must run to read the stored volumes, load the player and select a first element, which fills Cvs
 * and then Rows through ShowElement and ShowTracks. Sound and level writes go through WriteAsync,
 * which checks the single-write flag and the licence; they then plan, confirm, ask for a folder,
 * write on a worker thread and report in Finished. MIDI export uses the player directly. Release
 * must be called to unhook the player's event.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using TORLEVEX.Core.Editing;
using TORLEVEX.Core.Localization;
using Microsoft.Win32;
using TORLEVEX.App.Audio;
using TORLEVEX.Engine;
using TORLEVEX.Engine.Licensing;

namespace TORLEVEX.Desktop;

/// <summary>The style properties screen: live playback of one style and, after licence-gated
/// writes, a NEW SET in which only chosen sounds or eight volume bytes change.</summary>
public sealed class StylePropertiesVm : Observable
{
    private readonly MainViewModel _main;
    private readonly SetVm _set;
    private readonly SetItem _item;
    private readonly StyleProperties _props;
    private readonly Action _close;

    public ObservableCollection<StyleGroupVm> Groups { get; } = new();
    public ObservableCollection<StyleCvVm> Cvs { get; } = new();
    public ObservableCollection<TrackRowVm> Rows { get; } = new();

    public StylePropertiesVm(MainViewModel main, SetVm set, SetItem item, StyleProperties props, Action close)
    {
        _main = main;
        _set = set;
        _item = item;
        _props = props;
        _close = close;

        // Each group key maps to a localised heading, and any key other than Intro, Variation or
        // Fill falls through to ENDING.
        foreach (var g in props.Groups())
            Groups.Add(new StyleGroupVm(Loc.X(g.Key switch
            {
                "Intro" => "INTRO",
                "Variation" => "VARIATION",
                "Fill" => "FILL / BREAK",
                _ => "ENDING",
            }), g.Items.Select(e => new StyleElementVm(e)).ToList()));

        // Selecting always shows the element's variations and tracks, but only playable elements
        // are sent to the player, so a non-playable one can be inspected without changing what
        // plays.
        SelectElementCommand = new Cmd(p => { if (p is StyleElementVm e) { ShowElement(e.Element.Index); if (e.Playable) Play.SelectElement(e.Element.Index); } });
        // Slots that are not defined in the style are ignored; a defined slot replaces _cv and
        // rebuilds the track rows.
        SelectCvCommand = new Cmd(p => { if (p is StyleCvVm c && c.Exists) { _cv = c.Index; ShowTracks(); } });
        PlayCommand = new Cmd(_ => { _ = TogglePlayAsync(); }, _ => !Play.Busy && Play.HasPlayer);
        // Needs the mix block read in InitAsync and a loaded player, and stays disabled while any
        // write runs.
        WriteLevelsCommand = new Cmd(_ => { _ = WriteLevelsAsync(); }, _ => !_writing && _stored != null && Play.HasPlayer);
        ExportStyleCommand = new Cmd(_ => { _ = ExportAsync(false); });
        // _element is -1 until an element is shown, so single-element export is disabled before
        // InitAsync selects one.
        ExportElementCommand = new Cmd(_ => { _ = ExportAsync(true); }, _ => _element >= 0);
        ResetCommand = new Cmd(_ => { Play.ResetMix(); foreach (var r in Rows) r.Forget(); });

        // Removed again in Release; the player outlives this screen.
        Play.PropertyChanged += OnPlayChanged;
    }

    /// <summary>
    /// The player is shared with the main view model, so PlayText asks whether it is playing this
    /// particular style, not whether it plays at all.
    /// </summary>
    public PlayVm Play => _main.Play;
    public ICommand SelectElementCommand { get; }
    public ICommand SelectCvCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand WriteLevelsCommand { get; }
    public ICommand ExportStyleCommand { get; }
    public ICommand ExportElementCommand { get; }
    public ICommand ResetCommand { get; }
    public string StyleName => _props.Name;
    public string PlayText => Loc.X(Play.IsPlayingStyle(_set.Set, _item) ? "■  STOP" : "▶  START");
    /// <summary>
    /// First requires _element to match an element index in Groups; -1 gives empty text.
    /// </summary>
    public string ElementName => _element >= 0 ? Groups.SelectMany(g => g.Items).First(e => e.Element.Index == _element).Name : "";

    private int _element = -1;
    public string MeterText { get => _meterText; private set => Set(ref _meterText, value); }
    private string _meterText = "";
    public string TempoText => _props.Tempo?.ToString() ?? "?";
    /// <summary>
    /// The slot is shown one-based: slot 0 displays as 1.
    /// </summary>
    public string BankText => $"{_props.Bank}  /  {_props.Slot + 1}";
    public string SetText => _set.Name + "  ·  " + _set.Detail;
    /// <summary>
    /// HasStatus is raised only when Set reports that the text actually changed.
    /// </summary>
    public string Status { get => _status; private set { if (Set(ref _status, value)) Raise(nameof(HasStatus)); } }
    public bool HasStatus => _status.Length > 0;
    public string LevelsHint => Loc.X(_stored == null
        ? "This style has no readable mix block: its levels cannot be written."
        : "Writes the eight fader values into the style's mix block of a NEW SET.");
    private string _status = "";
    /// <summary>
    /// Null when the style has no readable mix block; otherwise the stored values that the faders
    /// are compared with before writing levels.
    /// </summary>
    private IReadOnlyList<int>? _stored;
    /// <summary>
    /// Chord variation shown for the selected element; ShowElement resets it to that element's
    /// default.
    /// </summary>
    private int _cv;
    /// <summary>
    /// Blocks a second write while one runs and feeds the CanExecute of WriteLevelsCommand.
    /// </summary>
    private bool _writing;

    /// <summary>Reads the volumes stored in the style, loads the player and selects the first
    /// playable element.</summary>
    public async Task InitAsync()
    {
        // Read off the UI thread; LevelsHint is raised because its text depends on whether this
        // returned null.
        _stored = await Task.Run(() => StyleWriteService.StoredVolumes(_set.Set, _item));
        Raise(nameof(LevelsHint));

        await Play.LoadAsync(_set.Set, _item);

        var elements = Groups.SelectMany(g => g.Items).ToList();
        // Prefers the first playable element, else the first of any kind; with no elements at all
        // -1 is passed, which leaves Cvs and Rows empty.
        ShowElement((elements.FirstOrDefault(e => e.Playable) ?? elements.FirstOrDefault())?.Element.Index ?? -1);
        // Only player statuses marked as errors are copied to this screen.
        if (Play.Status.Length > 0 && Play.StatusIsError)
            Status = Play.Status;
        Raise(nameof(PlayText));
        // _stored and Play.HasPlayer have just changed, so WPF is asked to re-query every
        // command's CanExecute.
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task TogglePlayAsync()
    {
        await Play.StartStopAsync();
        Raise(nameof(PlayText));
    }

    private void OnPlayChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties affect the START/STOP label.
        if (e.PropertyName is nameof(PlayVm.IsPlaying) or nameof(PlayVm.HasPlayer))
            Raise(nameof(PlayText));
    }

    /// <summary>Detaches from the player and closes it; called when the window closes.</summary>
    public void Release()
    {
        Play.PropertyChanged -= OnPlayChanged;
        Play.Close();
    }

    /// <summary>Selects an element and lists its chord variations (at least six slots).</summary>
    private void ShowElement(int element)
    {
        _element = element;
        foreach (var el in Groups.SelectMany(g => g.Items))
            el.IsSelected = el.Element.Index == element;

        Cvs.Clear();
        if (element >= 0)
        {
            var defined = _props.ChordVariations(element);
            // _cv is reset before ShowTracks reads it, so each element opens on its own default
            // variation.
            _cv = _props.DefaultVariation(element);
            // At least six slots, extended up to the highest defined index: defined {0, 2, 7}
            // gives slots 0 to 7 with only 0, 2 and 7 existing. No defined variations gives no
            // slots.
            if (defined.Count > 0)
                for (var i = 0; i < Math.Max(6, defined.Max() + 1); i++)
                    Cvs.Add(new StyleCvVm(i, defined.Contains(i)));
        }

        Raise(nameof(ElementName));
        ShowTracks();
    }

    private void ShowTracks()
    {
        foreach (var c in Cvs)
            c.IsSelected = c.Index == _cv;

        Rows.Clear();
        // Without an element the meter text is cleared and no rows are shown.
        if (_element < 0) { MeterText = ""; return; }

        foreach (var t in _props.Tracks(_element, _cv))
            Rows.Add(new TrackRowVm(t, t.Track < Play.Channels.Count ? Play.Channels[t.Track] : null,
                ChooseSound, w => { _ = WriteAsync(() => WriteSoundAsync(w)); }));

        var meter = _props.Meter(_element, _cv);
        // A "≈ " prefix marks a meter that was estimated rather than read.
        MeterText = meter == null ? Loc.X("bar length not read")
                                 : Loc.F("{0}{1}  ·  Length (bars): {2}", meter.Estimated ? "≈ " : "", meter.Signature, meter.Bars);
    }

    private static Window? Owner => System.Windows.Application.Current.MainWindow;

    private void ChooseSound(TrackRowVm row)
    {
        var dialog = new SoundPickerWindow(_set.Set, row.Name,
            $"{row.Track.SoundName}  ({row.Track.Msb},{row.Track.Lsb},{row.Track.Program})") { Owner = ActiveWindow() };
        // The choice is applied only when the dialog was confirmed and returned a sound;
        // cancelling leaves the row as it was.
        if (dialog.ShowDialog() is true && dialog.Chosen is { } to)
            row.Choose(to, dialog.ChosenName);
    }

    private static Window? ActiveWindow() =>
        System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Owner;

    /// <summary>Runs one of the two licence-gated writes that create a NEW SET; nothing is
    /// written without a valid licence. Ignored while another write is still running.</summary>
    private async Task WriteAsync(Func<Task> write)
    {
        // A second write is dropped silently, without a status message.
        if (_writing) return;
        // The licence is checked before the flag is set, so a refused write never disables the
        // commands.
        if (!LicenceWindow.EnsureLicensed())
        {
            Status = Loc.X("Nothing was written: saving needs a licence.");
            return;
        }
        _writing = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await write();
        }
        catch (LicenceRequiredException)
        {
            Status = Loc.X("Nothing was written: saving needs a licence.");
        }
        catch (Exception ex)
        {
            Status = Loc.X("Nothing was written:") + " " + Loc.Auto(ex.Message);
            MessageBox.Show(ActiveWindow(), Loc.X("Nothing was written.") + "\n\n" + Loc.Auto(ex.Message),
                Loc.X("Write"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs whether the write finished, was cancelled at a prompt or failed, so the
            // commands are always re-enabled.
            _writing = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task WriteSoundAsync(TrackRowVm row)
    {
        // A row with no chosen sound writes nothing.
        if (row.Chosen is not { } to) return;
        var from = row.Current;
        // Planning runs off the UI thread; the plan carries the changes, warnings and errors shown
        // below.
        var plan = await Task.Run(() => StyleWriteService.PlanSound(_set.Set, _item, from, to));
        var owner = ActiveWindow();
        if (!plan.CanApply)
        {
            // Errors are listed when present; otherwise the plan cannot apply because no place in
            // the style uses the old sound.
            MessageBox.Show(owner, plan.Errors.Count > 0 ? string.Join("\n", plan.Errors.Select(Loc.Auto))
                : Loc.X("This style does not use that sound anywhere: nothing to change."), Loc.X("Write sound"));
            return;
        }

        var message = $"{from.Msb},{from.Lsb},{from.Program}  →  {to.Msb},{to.Lsb},{to.Program}\n\n" +
                      $"{Loc.F("{0} place(s) in '{1}' will change (every track of this style that plays the old sound).", plan.Changes.Count, _props.Name)}\n" +
                      string.Join("\n", plan.Warnings.Take(4).Select(w => "• " + Loc.Auto(w))) + "\n\n" +
                      Loc.X("A NEW SET is written; your original SET is never changed. Continue?");
        if (MessageBox.Show(owner, message, Loc.X("Write sound"), MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        var parent = AskFolder();
        // Cancelling the folder dialog ends the write after confirmation with nothing written.
        if (parent == null) return;
        Status = Loc.X("Writing the new SET and checking it…");
        var result = await Task.Run(() => StyleWriteService.WriteSound(_set.Set, plan, parent));
        await Finished(result, "sound");
    }

    private Task WriteLevelsAsync() => WriteAsync(WriteLevelsCoreAsync);

    private async Task WriteLevelsCoreAsync()
    {
        // Fader volumes are cast to int so they compare element by element with the stored values.
        var volumes = Play.Channels.Select(c => (int)c.Volume).ToList();
        // Exactly eight channels are needed, one per stored volume byte; any other count returns
        // without a message.
        if (_stored == null || volumes.Count != 8) return;
        if (volumes.SequenceEqual(_stored))
        {
            MessageBox.Show(ActiveWindow(), Loc.X("The faders are the same as the values stored in the style: nothing to write. Move a fader first."), Loc.X("Write levels"));
            return;
        }

        var message = Loc.X("Track volumes of '") + _props.Name + "':\n" +
                      string.Join("\n", Play.Channels.Select((c, i) => $"{c.Name}:  {_stored[i]} → {volumes[i]}")) +
                      "\n\n" + Loc.X("A NEW SET is written with only these eight volume bytes changed. Continue?");
        if (MessageBox.Show(ActiveWindow(), message, Loc.X("Write levels"), MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        var parent = AskFolder();
        if (parent == null) return;
        Status = Loc.X("Writing the new SET and checking it…");
        var result = await Task.Run(() => StyleWriteService.WriteLevels(_set.Set, _item, volumes, parent));
        await Finished(result, "levels");
    }

    private static string? AskFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = Loc.X("Choose the folder where the NEW SET will be created"),
        };
        // Null when the dialog is cancelled.
        return dialog.ShowDialog() is true ? dialog.FolderName : null;
    }

    private async Task Finished(CopyResult result, string what)
    {
        Status = Loc.X(!result.Success ? "The new SET did not pass the check and was not kept."
            : what == "sound" ? "Done: a new SET with the changed sound was written and checked."
            : "Done: a new SET with the changed levels was written and checked.");
        // On failure at most five issues are listed.
        var text = result.Success
            ? Loc.F("The new SET is ready and was re-read and verified:\n{0}\n\nOpen it in this program?", result.OutputRoot)
            : Loc.X("Nothing was kept:") + "\n" + string.Join("\n", result.Issues.Take(5).Select(Loc.Auto));
        if (result.Success && MessageBox.Show(ActiveWindow(), text, Loc.X("Written"), MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            // This screen is closed before the new set is opened and activated.
            _close();
            await _main.OpenAsync(result.OutputRoot, activate: true);
        }
        else if (!result.Success)
            MessageBox.Show(ActiveWindow(), text, Loc.X("Written"));
    }

    private async Task ExportAsync(bool oneElement)
    {
        var player = Play.Player;
        if (player == null) return;
        // The licence is checked before the file dialog opens.
        if (!LicenceWindow.EnsureLicensed()) { Status = Loc.X("The MIDI file was not written: saving needs a licence."); return; }
        var elements = oneElement
            ? new List<int> { _element }
            : Groups.SelectMany(g => g.Items).Where(e => e.Playable).Select(e => e.Element.Index).ToList();
        // With nothing playable there is nothing to export.
        if (elements.Count == 0) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Loc.X(oneElement ? "Export this element as a MIDI file" : "Export the style as a MIDI file"),
            Filter = Loc.X("MIDI file (*.mid)|*.mid"),
            FileName = _props.Name + (oneElement ? " " + ElementName : "") + ".mid",
        };
        if (dialog.ShowDialog() != true) return;
        // A target path inside the set's root folder is refused.
        if (SetEditSession.IsInside(dialog.FileName, _set.Set.Root))
        {
            Status = Loc.X("The MIDI file must not be saved inside the SET: choose another folder.");
            return;
        }

        try
        {
            var written = await Task.Run(() => player.ExportMidi(dialog.FileName, elements));
            Status = Loc.F("MIDI file written: {0} element(s), {1} notes (General MIDI sounds).", written.Elements, written.Notes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = Loc.X("The MIDI file could not be written:") + " " + Loc.Auto(ex.Message);
        }
        catch (LicenceRequiredException)
        {
            Status = Loc.X("The MIDI file was not written: saving needs a licence.");
        }
    }
}
