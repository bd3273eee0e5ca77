namespace TORLEVEX.Core.Format.Style;

public sealed class StyleFormatException(string message) : Exception(message);

public sealed record StyleEvent(
    int Tick,
    StyleEventKind Kind,
    int? Channel,
    int Data1,
    int Data2,
    int MetaType = 0,
    byte[]? MetaData = null);

public sealed record StyleTrackSound(int Volume, int Msb, int Lsb, int Program)
{
    public int Expression { get; init; } = 127;

    /// <summary>
    /// Drum banks count on any track; tracks 0 and 1 count as drums for every MSB but 121.
    /// </summary>
    public static bool IsDrumKit(int track, int msb) => IsDrumBank(msb) || track is 0 or 1 && msb != 121;

    public static bool IsDrumBank(int msb) => msb is 100 or 120 or 127;
}

public sealed record StylePlaylist(int Length, IReadOnlyList<StyleEvent> Events, byte[] Table)
{
    public int SlotCount => Table.Length == 0 ? 0 : Table[0];

    /// <summary>
    /// Slot s reads bytes 1+2s and 2+2s, so slot 2 uses bytes 5 and 6; s must stay below SlotCount.
    /// The second byte is the track the slot plays on.
    /// </summary>
    public (int Address, int Track) Slot(int s) => (Table[1 + 2 * s], Table[2 + 2 * s]);
}
