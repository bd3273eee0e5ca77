using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using TORLEVEX.Core.Editing;
using static TORLEVEX.Core.Localization.Loc;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>The left-hand list: one row per element the styles file has.</summary>
public sealed class StyleElementVm(StylePropsElement element) : Observable
{
    private bool _isSelected;

    public StylePropsElement Element { get; } = element;

    public string Name => Element.Name;

    public bool Playable => Element.Playable;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

/// <summary>One band of the left-hand list.</summary>
public sealed record StyleGroupVm(string Title, IReadOnlyList<StyleElementVm> Items)
{
    public bool HasItems => Items.Count > 0;
}

/// <summary>One numbered entry, shown as "CV n".</summary>
public sealed class StyleCvVm(int index, bool exists) : Observable
{
    private bool _isSelected;

    public int Index { get; } = index;
    /// <summary>
    /// Index is zero-based but shown one-based, so index 0 reads "CV 1".
    /// </summary>
    public string Label => "CV " + (Index + 1);

    /// <summary>Whether this entry holds anything.</summary>
    public bool Exists { get; } = exists;

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

/// <summary>One of a style's channels.</summary>
public sealed class TrackRowVm : Observable
{
    private SoundRef? _chosen;
    private string _chosenName = "";

    public TrackRowVm(StylePropsTrack track, ChannelVm? channel,
                      Action<TrackRowVm> choose, Action<TrackRowVm> write)
    {
        Track = track;
        Channel = channel;
        ChooseCommand = new Cmd(_ => choose(this));
        // Write is enabled only while a choice is waiting, and Choose asks WPF to re-query this
        // after every change.
        WriteCommand = new Cmd(_ => write(this), _ => _chosen is not null);
    }

    public StylePropsTrack Track { get; }

    /// <summary>The channel this track plays on, if it has one.</summary>
    public ChannelVm? Channel { get; }

    public bool HasChannel => Channel is not null;

    public string Name => Track.Name;
    public string Type => Track.Type;
    public int Expression => Track.Expression;

    public string? Key => Track.Key;

    public SoundRef Current => new((byte)Track.Msb, (byte)Track.Lsb, (byte)Track.Program);
    public ICommand ChooseCommand { get; }
    public ICommand WriteCommand { get; }

    /// <summary>The choice waiting to be written, or none.</summary>
    public SoundRef? Chosen => _chosen;
    public bool HasChosen => _chosen is not null;

    /// <summary>What is on this channel now: the sound it was changed to, or the one it has.</summary>
    public string SoundName => _chosen.HasValue ? (_chosenName.Length > 0 ? _chosenName : F("(sound {0}", _chosen)) : Track.SoundName;

    /// <summary>The bank it is now played from.</summary>
    public string Bank => _chosen.HasValue
        ? StyleProperties.BankLabel(_chosen.Value.Msb, _chosen.Value.Lsb)
        : Track.Bank;

    public string Address => _chosen is { } c ? $"{c.Msb},{c.Lsb},{c.Program}" : $"{Track.Msb},{Track.Lsb},{Track.Program}";

    public void Choose(SoundRef sound, string name)
    {
        // Picking the sound the track already has clears the waiting choice, so Write turns off
        // and the displays fall back to the track. Forget relies on this.
        _chosen = sound == Current ? null : sound;
        _chosenName = name;
        // Every property that reads _chosen or _chosenName is raised here, or bound views would
        // keep showing the old sound.
        Raise(nameof(Chosen));
        Raise(nameof(HasChosen));
        Raise(nameof(SoundName));
        Raise(nameof(Bank));
        Raise(nameof(Address));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Passing Current clears the choice through the rule in Choose.
    /// </summary>
    public void Forget() => Choose(Current, "");
}
