namespace TORLEVEX.App.Sampling;

/// <summary>Capture endpoint; Backend remains distinct even if display names match.</summary>
public sealed record CaptureDevice(string Backend, string Id, string Name)
{
    public string Label => Backend + " · " + Name;
    /// <summary>
    /// Identity pairs backend with id, so equal display names stay distinct. Label is for display
    /// only.
    /// </summary>
    public string Identity => Backend + ":" + Id;
    public override string ToString() => Label;
}

public sealed record MidiDevice(int Id, string Name)
{
    public override string ToString() => Name;
}
