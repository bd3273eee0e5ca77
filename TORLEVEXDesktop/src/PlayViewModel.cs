/*
 * Drives the play page for one style of an opened SET at a time: LoadAsync opens a StylePlayer on
 * a worker thread, then copies its sections, tempo and eight track volumes into bindable
 * properties and the Elements and Channels lists. While a player is loaded, a 100 ms timer polls
 * it through Refresh, which marks the current and queued section and repaints the header, meter
 * and channel sound details whenever the section changes. Changing the output device, the keyboard
 * MIDI port or KeyboardHasSet reloads the same style. DisposePlayer bumps a release counter, so a
 * load that finishes after the player was closed or replaced throws its result away.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using TORLEVEX.App.Audio;
using TORLEVEX.Core.Localization;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>One MIDI output the play page can send the style to.</summary>
/// <param name="Id">-1 is the Windows default, or no keyboard at all.</param>
public sealed record DeviceChoice(int Id, string Name);

/// <summary>
/// Plays one style of the opened SET on the PC, one section at a time.
///
/// Loading renders the song, which takes a moment for a long style, so it runs off
/// the interface thread; a player that is ready after it was no longer wanted is thrown away.
/// </summary>
public sealed class PlayVm : PageVm, IDisposable
{
    private StylePlayer? _player;
    private bool _isPlaying;
    private DeviceChoice _device;
    private DeviceChoice _midi;
    private OpenedSet? _set;
    private SetItem? _style;
    /// <summary>
    /// Release counter: each DisposePlayer raises it, and LoadAsync compares its value from before
    /// and after the background open to see whether the page moved on meanwhile.
    /// </summary>
    private int _released;
    /// <summary>
    /// Started by LoadAsync once a player is in place and stopped by DisposePlayer, so Refresh only
    /// ticks while a player exists.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Section whose name, meter and track details are on screen; Refresh repaints those only when
    /// the player's current section differs from this, and LoadAsync resets it for each new player.
    /// </summary>
    private int _shownElement = -1;
    private int _tempo = 120;
    private double _master = 127;
    private string _styleName = "";
    private string _elementName = "";
    private string _meterText = "";
    private string _tempoNote = "";
    private string _keyboardNote = "";
    private bool _keyboardHasSet = true;

    public ObservableCollection<ElementVm> Elements { get; } = new();
    public ObservableCollection<ChannelVm> Channels { get; } = new();

    public PlayVm(MainViewModel main) : base(main)
    {
        // Entry 0 is always the -1 choice, which is why the defaults below take index 0.
        Devices = [new DeviceChoice(-1, Loc.X("Windows default")),
                   .. PlayerService.Devices().Select(d => new DeviceChoice(d.Item1, d.Item2))];
        _device = Devices[0];
        MidiDevices = [new DeviceChoice(-1, Loc.X("None (this PC plays everything)")),
                       .. PlayerService.MidiDevices().Select(d => new DeviceChoice(d.Item1, d.Item2))];
        _midi = MidiDevices[0];

        _timer.Tick += (_, _) => Refresh();

        // Needs a loaded player and not Busy, so a start cannot be pressed while a load or another
        // start is still running.
        StartStopCommand = new Cmd(_ => StartStopAsync(), _ => !Busy && _player != null);
        SelectElementCommand = new Cmd(
            p => { if (p is ElementVm e) SelectElement(e.Index); },
            p => _player != null && p is ElementVm { HasNotes: true });
        TempoUpCommand = new Cmd(_ => Tempo++, _ => _player != null);
        TempoDownCommand = new Cmd(_ => Tempo--, _ => _player != null);
        ResetMixCommand = new Cmd(_ => ResetMix(), _ => _player != null);
    }

    public override string Title => "Play";

    public IReadOnlyList<DeviceChoice> Devices { get; }
    public IReadOnlyList<DeviceChoice> MidiDevices { get; }

    public ICommand StartStopCommand { get; }
    public ICommand SelectElementCommand { get; }
    public ICommand TempoUpCommand { get; }
    public ICommand TempoDownCommand { get; }
    public ICommand ResetMixCommand { get; }

    /// <summary>
    /// ChannelVm sends its volume and mute changes through this; null when nothing is loaded, so
    /// those changes are then only kept on the channel.
    /// </summary>
    internal StylePlayer? Player => _player;

    public bool HasPlayer => _player != null;

    public DeviceChoice Device
    {
        get => _device;
        // The reload is not awaited; with nothing loaded ReloadAsync returns at once and the
        // choice only applies to the next LoadAsync.
        set { if (Set(ref _device, value)) _ = ReloadAsync(); }
    }

    public DeviceChoice KeyboardMidi
    {
        get => _midi;
        set { if (Set(ref _midi, value)) _ = ReloadAsync(); }
    }

    public bool KeyboardHasSet
    {
        get => _keyboardHasSet;
        set { if (Set(ref _keyboardHasSet, value)) _ = ReloadAsync(); }
    }

    public string KeyboardNote { get => _keyboardNote; private set => Set(ref _keyboardNote, value); }

    public string SoundFontText => Sf2Bank.Default == null
        ? Loc.X("Factory sounds play with the default sounds (Windows General MIDI): the built-in sound bank was not found next to the program.")
        : Loc.X("Factory sounds of the keyboard play with the sounds built into the program (an approximation of the keyboard, not identical).");

    public bool SoundFontMissing => Sf2Bank.Default == null;

    public string StyleName
    {
        get => _styleName;
        private set { if (Set(ref _styleName, value)) Raise(nameof(HeaderText)); }
    }

    public string ElementName
    {
        get => _elementName;
        private set { if (Set(ref _elementName, value)) Raise(nameof(HeaderText)); }
    }

    /// <summary>
    /// Example: style "Pop" and section "Intro" give "Pop  |  Intro"; with no section name only
    /// "Pop" is shown.
    /// </summary>
    public string HeaderText => ElementName.Length > 0 ? StyleName + "  |  " + ElementName : StyleName;

    public string MeterText { get => _meterText; private set => Set(ref _meterText, value); }
    public string TempoNote { get => _tempoNote; private set => Set(ref _tempoNote, value); }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            if (Set(ref _isPlaying, value))
            {
                Raise(nameof(StartStopText));
                // Makes WPF re-ask every command's CanExecute, so the buttons follow the new
                // playing state without waiting for input.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string StartStopText => Loc.X(_isPlaying ? "■  STOP" : "▶  START");

    public int Tempo
    {
        get => _tempo;
        set
        {
            // Example: 350 becomes 300 and 10 becomes 30; the player is only told when the clamped
            // value actually changes.
            int tempo = Math.Clamp(value, 30, 300);
            if (Set(ref _tempo, tempo) && _player != null) _player.Tempo = tempo;
        }
    }

    public double Master
    {
        get => _master;
        set
        {
            // Example: 63.6 rounds to 64, which MasterText shows as 64 * 100 / 127 = 50.39,
            // printed "50%".
            value = Math.Round(Math.Clamp(value, 0, 127));
            if (Set(ref _master, value))
            {
                _player?.SetMaster((int)value);
                Raise(nameof(MasterText));
            }
        }
    }

    public string MasterText => $"{_master * 100 / 127:0}%";

    public bool IsPlayingStyle(OpenedSet set, SetItem style) =>
        _player != null && IsPlaying && SameStyle(set, style);

    /// <summary>
    /// The set is compared with ==, the style by BankRel and Slot, so a different SetItem object
    /// for the same slot counts as the same style.
    /// </summary>
    private bool SameStyle(OpenedSet set, SetItem style) =>
        _set == set && _style != null && _style.BankRel == style.BankRel && _style.Slot == style.Slot;

    /// <summary>
    /// Loads first when no player exists or another style is loaded, then toggles; if the load left
    /// no player, nothing starts.
    /// </summary>
    public async Task ToggleAsync(OpenedSet set, SetItem style)
    {
        if (_player == null || !SameStyle(set, style))
            await LoadAsync(set, style);
        if (_player != null)
            await StartStopAsync();
    }

    public void Close() => DisposePlayer();

    private async Task ReloadAsync()
    {
        if (_player == null || _set == null || _style == null) return;
        await LoadAsync(_set, _style);
    }

    public void SelectElement(int index)
    {
        if (_player == null) return;
        _player.Select(index);
        Refresh();
    }

    public async Task LoadAsync(OpenedSet set, SetItem style)
    {
        // A second load while one is running is ignored rather than queued.
        if (Busy) return;
        _set = set;
        _style = style;
        await RunAsync(async () =>
        {
            DisposePlayer();
            // Read after DisposePlayer has raised the counter, so any later Close, Dispose or load
            // changes it before the check below.
            int released = _released;
            // DisposePlayer has just cleared these, so they are set again for this load.
            _set = set;
            _style = style;
            Info("Reading '" + style.Name + "'…");

            // The -1 "None" port becomes null, meaning no keyboard output.
            var player = await Task.Run(() => StylePlayer.Open(set, style, _device.Id,
                _midi.Id < 0 ? null : _midi.Id, _keyboardHasSet));
            if (released != _released)
            {
                player.Dispose();   // closed or replaced while it was loading
                return;
            }

            _player = player;
            string? preset = player.KeyboardPreset;
            KeyboardNote = preset != null
                ? Loc.F("On the keyboard select the MIDI preset '{0}' first, or the style tracks stay silent.", preset)
                  + " " + Loc.X(_keyboardHasSet
                      ? "The keyboard plays every track: load this same SET in it, or its user sounds will not match."
                      : "Factory sounds play on the keyboard, the SET's own sounds on this PC.")
                : "";
            StyleName = style.Name;
            // Goes through the Tempo setter, so a style tempo outside 30 to 300 is clamped and the
            // clamped value sent back to the player.
            Tempo = player.Tempo;
            Master = 127;
            TempoNote = Loc.X(player.TempoFromStyle
                ? "Tempo read from the style."
                : "Tempo is a guess from the style name: set it by ear.");

            Elements.Clear();
            foreach (var element in player.Elements())
                Elements.Add(new ElementVm(element));

            Channels.Clear();
            string[] names = { "DRUM", "PERC", "BASS", "ACC1", "ACC2", "ACC3", "ACC4", "ACC5" };
            // The names array is indexed by track, so the channel count and the array length must
            // stay at eight together.
            for (int track = 0; track < 8; track++)
            {
                var channel = new ChannelVm(this, track, names[track]);
                channel.Restore(player.TrackVolume(track, player.CurrentElement));
                Channels.Add(channel);
            }

            _shownElement = -1;
            Raise(nameof(HasPlayer));
            Refresh();
            _timer.Start();
            Info("Ready. Press Start.");
        });
    }

    /// <summary>
    /// Stops only when something is playing, and unlike StartStopAsync never starts playback.
    /// </summary>
    public void StopPlaying()
    {
        var player = _player;
        if (player != null && player.IsPlaying)
        {
            player.Stop();
            Refresh();
            Info("Stopped: the demo is over.");
        }
    }

    public async Task StartStopAsync()
    {
        var player = _player;
        if (player == null) return;
        if (player.IsPlaying)
        {
            player.Stop();
            Refresh();
            Info("Stopped.");
            return;
        }
        await RunAsync(async () =>
        {
            // Start runs on a worker thread and returns error text, or null when playing began.
            string? error = await Task.Run(player.Start);
            if (error != null) Fail(error);
            else Info("Playing. Choose the section while it plays.");
            Refresh();
        });
    }

    public void ResetMix()
    {
        var player = _player;
        if (player == null) return;
        player.ResetMix();
        // The field is set directly, so the Master setter's SetMaster call is skipped;
        // player.ResetMix has already reset the player's side.
        _master = 127;
        Raise(nameof(Master));
        Raise(nameof(MasterText));
        foreach (var channel in Channels)
            channel.Restore(player.TrackVolume(channel.Track, Math.Max(0, player.CurrentElement)));
    }

    private void Refresh()
    {
        var player = _player;
        if (player == null) return;
        IsPlaying = player.IsPlaying;
        foreach (var element in Elements)
        {
            element.IsCurrent = element.Index == player.CurrentElement;
            element.IsQueued = element.Index == player.QueuedElement;
        }
        if (player.CurrentElement != _shownElement)
        {
            _shownElement = player.CurrentElement;
            ElementName = Elements.FirstOrDefault(e => e.Index == _shownElement)?.Name ?? "";
            MeterText = Loc.Auto(player.MeterText(_shownElement));
            // Tracks numbered beyond the channel list are skipped instead of failing.
            foreach (var track in player.Tracks(_shownElement))
                if (track.Track < Channels.Count)
                    Channels[track.Track].Show(track);
        }
    }

    private void DisposePlayer()
    {
        // Raised first, so a load still waiting on its background open will find a different value
        // and dispose its own player.
        _released++;
        _timer.Stop();
        var player = _player;
        // Cleared before disposing, so the timer, commands and channels can no longer reach the
        // player once it is released.
        _player = null;
        Elements.Clear();
        Channels.Clear();
        IsPlaying = false;
        StyleName = "";
        ElementName = "";
        MeterText = "";
        _set = null;
        _style = null;
        Raise(nameof(HasPlayer));
        player?.Dispose();
    }

    public void Dispose() => DisposePlayer();
}
