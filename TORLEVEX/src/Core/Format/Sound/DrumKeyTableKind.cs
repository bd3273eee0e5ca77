namespace TORLEVEX.Core.Format.Sound;

/// <summary>A key-to-sound drum kit and each key's drum program (0x14).</summary>
public enum DrumKeyTableKind
{
    /// <summary>Observed v006 layout: 128 sound refs plus 72 per-key programs.</summary>
    KeyTable,

    /// <summary>Observed v008 layout: one random layer for every key.</summary>
    OneLayerPerKey
}
