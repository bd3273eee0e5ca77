/*
 * Holds a ROM id, its name and its sample regions.
 */
using TORLEVEX.Core.Sampling;
namespace TORLEVEX.App.Sampling;
public sealed record RomPilotSource(int RomId,string Name,SampleRegion[] Regions);
