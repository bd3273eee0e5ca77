namespace TORLEVEX.App.Audio;

/// <summary>
/// Where the sound a preview is going to play comes from.
/// </summary>
/// <param name="Origin">The bank the sound came from.</param>
/// <param name="Detail">The file name, or the reason no bank was handed.</param>
public sealed record SoundReport(SoundOrigin Origin, string Detail)
{
    /// <summary>False when the preview plays nothing.</summary>
    public bool Plays => Origin != SoundOrigin.Silent;

    /// <summary>
    /// True unless the sound comes from the set's own samples or from the factory recording.
    /// </summary>
    public bool IsWarning => Origin is not SoundOrigin.SetSamples and not SoundOrigin.FactoryRecording;
}
