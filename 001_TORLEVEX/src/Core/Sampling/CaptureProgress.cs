namespace TORLEVEX.Core.Sampling;

/// <summary>
/// Receipt is optional and defaults to null.
/// </summary>
public sealed record CaptureProgress(long Finished,long Total,string State,CaptureTake Take,TakeReceipt? Receipt=null);
