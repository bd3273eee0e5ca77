namespace TORLEVEX.Core.Format.Sound;

using System.Linq;

/// <summary>
/// One embedded melodic oscillator: the multisample Ids of the layers it
/// lays out, the velocity split it declares, and its velocity-read and ROM flags.
/// </summary>
public sealed record MelodicOscillator(
    int Index,
    IReadOnlyList<byte[]> LayerIds,
    int VelLow,
    int VelHigh,
    bool VelocityRead,
    bool UsesRom)
{
    /// <summary>Layers whose multisample Id is not all-zero, i.e. the RAM-resident ones.</summary>
    public IEnumerable<byte[]> RamIds => LayerIds.Where(id => id.Any(b => b != 0));
}
