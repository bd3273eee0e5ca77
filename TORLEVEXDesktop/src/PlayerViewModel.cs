using System;
using TORLEVEX.Engine;

namespace TORLEVEX.Desktop;

/// <summary>One section of the loaded style, as the play page lists it.</summary>
public sealed class ElementVm : Observable
{
    private bool _isCurrent, _isQueued;

    /// <summary>
    /// Copies only what the list shows. IsCurrent and IsQueued are set later by matching Index
    /// against the player's current and queued section.
    /// </summary>
    public ElementVm(PlayerElement element)
    {
        Index = element.Index;
        Name = element.Name;
        HasNotes = element.HasNotes;
    }

    public int Index { get; }
    public string Name { get; }
    public bool HasNotes { get; }

    /// <summary>The section that is playing now.</summary>
    public bool IsCurrent { get => _isCurrent; set => Set(ref _isCurrent, value); }

    /// <summary>A section waiting to start, taken while another one plays.</summary>
    public bool IsQueued { get => _isQueued; set => Set(ref _isQueued, value); }
}

/// <summary>One of the eight channels of the keyboard, with its volume and its mute.</summary>
public sealed class ChannelVm : Observable
{
    private readonly PlayVm _owner;
    private double _volume = 100;
    private bool _on = true;
    private string _address = "";
    private string _plays = "";
    private bool _approximate, _silent;

    public ChannelVm(PlayVm owner, int track, string name)
    {
        _owner = owner;
        Track = track;
        Name = name;
    }

    public int Track { get; }
    public string Name { get; }

    public double Volume
    {
        get => _volume;
        set
        {
            // Kept to the MIDI range 0..127 and whole numbers, e.g. 130.4 becomes 127 and 63.6
            // becomes 64.
            value = Math.Round(Math.Clamp(value, 0, 127));
            // Only a real change reaches the player. With no player loaded, only the shown value
            // changes.
            if (Set(ref _volume, value)) _owner.Player?.SetMixVolume(Track, (int)value);
        }
    }

    public bool IsOn
    {
        get => _on;
        set
        {
            if (Set(ref _on, value)) _owner.Player?.SetMuted(Track, !value);
        }
    }

    public string Address { get => _address; private set => Set(ref _address, value); }
    public string Plays { get => _plays; private set => Set(ref _plays, value); }
    public bool Approximate { get => _approximate; private set => Set(ref _approximate, value); }
    public bool Silent { get => _silent; private set => Set(ref _silent, value); }

    /// <summary>
    /// Writes the fields directly, so nothing is sent to the player. Raise still updates the
    /// bindings.
    /// </summary>
    public void Restore(double volume)
    {
        _volume = volume; _on = true;
        Raise(nameof(Volume)); Raise(nameof(IsOn));
    }

    /// <param name="t">What is assigned to this channel in the playing section.</param>
    public void Show(PlayerTrack t)
    {
        Address = t.SoundAddress; Plays = t.Plays; Approximate = t.Approximate; Silent = t.Silent;
    }
}
