/*
 * Categories for classifying Korg resources, with OtherKnown and Unknown for anything outside the
 * named kinds.
 */
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.Core.Inventory;

/// <summary>Classified Korg resource relationship categories.</summary>
public enum KorgResourceType
{
    Style,
    SoundPcg,
    SamplePcm,
    MultisampleKmp,
    Pad,
    PerformancePrf,
    Songbook,
    Global,
    SampleKsf,
    Midi,
    TextDocument,
    OtherKnown,
    Unknown
}
