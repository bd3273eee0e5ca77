namespace TORLEVEX.Core.Format.Sound;

using System.Linq;

/// <summary>
/// One multisample layer occupying a slot of a melodic oscillator. An all-zero Id
/// marks a ROM layer; any non-zero Id marks a RAM layer.
/// </summary>
/// <param name="Oscillator">Containing oscillator's index in the program block</param>
/// <param name="Layer">This slot's index within that oscillator's layer pair (0, 1)</param>
/// <param name="MultisampleId">The 8-byte Id in file order</param>
/// <param name="Number">The big-endian multisample Number following the Id</param>
/// <param name="Raw">The two bytes after <see cref="Number"/></param>
public sealed record OscillatorLayer(
    int Oscillator,
    int Layer,
    byte[] MultisampleId,
    ushort Number,
    byte[] Raw)
{
    /// <summary>
    /// Any non-zero byte marks a RAM layer. Only an all-zero Id reads as ROM.
    /// </summary>
    public bool IsRam => MultisampleId.Any(b => b != 0);
    /// <summary>
    /// Gives 16 uppercase hex characters in file byte order.
    /// </summary>
    public string IdHex => Convert.ToHexString(MultisampleId);
}
