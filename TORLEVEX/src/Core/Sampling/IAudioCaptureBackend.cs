namespace TORLEVEX.Core.Sampling;

/// <summary>Abstract audio transport: KORG browser discovery / RIFF selection is an explicit manual action only.</summary>
public interface IAudioCaptureBackend : IDisposable
{
    string TransportDescription { get; }
    /// <summary>
    /// Audio arrives through stereoBlock as float arrays; failures are reported through error
    /// instead.
    /// </summary>
    void Start(Action<float[]> stereoBlock, Action<Exception> error);
    void Stop();
}
