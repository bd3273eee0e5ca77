namespace TORLEVEX.Core.Sampling;

/// <summary>
/// Take and Receipt are optional and default to null.
/// </summary>
public sealed record CaptureProgress(long Finished,long Total,string State,CaptureTake? Take=null,TakeReceipt? Receipt=null);
