using System.Text.Json;
using TORLEVEX.Core.Format.Korf;

namespace TORLEVEX.App.Sampling;

public enum DrumCaptureComponent
{
    Dry,
    Ambience
}

/// <summary>
/// Sizes grow in declaration order: three donors, then 24 keys, then eight layers per voice.
/// </summary>
public enum RomLibrarySize
{
    /// <summary>Only the three independently pitch-anchored master donors.</summary>
    Eco,
    /// <summary>24-key complete coverage; Korg's first/last three voices
    /// contain audibly different program material.</summary>
    Normal,
    /// <summary>Eight loop-safe evenly spaced velocity layers per factory
    /// voice; the exact Korg coordinates are retained as preview markers.</summary>
    Large
}
