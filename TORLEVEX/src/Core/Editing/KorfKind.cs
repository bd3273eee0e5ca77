namespace TORLEVEX.Core.Editing;

/// <summary>
/// The kind byte of a KORF index record: which part of a SET an item is.
/// A style slot holds one <see cref="Style"/> item (the data, carrying the name) and one
/// <see cref="StyleHeader"/> item (its settings).
/// </summary>
public static class KorfKind
{
    /// <summary>Style data; the item that carries the style's name.</summary>
    public const byte Style = 2;
    /// <summary>Sound / program (.PCG).</summary>
    public const byte Sound = 4;
    /// <summary>Style settings (the eight track volumes and the sound picks).</summary>
    public const byte StyleHeader = 7;
}
