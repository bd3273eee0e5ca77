/*
 * Kinds of node in a SET's dependency graph, stored as each DependencyNode's Type.
 */
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Format.Style;

namespace TORLEVEX.Core.Format.Graph;

public enum DependencyNodeType
{
    Style,
    UserProgram,
    DrumKitProgram,
    FactorySound,
    Multisample,
    Zone,
    SampleDefinition,
    PcmResource
}
