namespace TORLEVEX.Core.Format.Style;

/// <summary>One sound a style's settings select: the track ordinal (0..7 the style tracks, then
/// 8 + 4·group + row for the keyboard rows), where its row sits and its bank address.</summary>
public sealed record TrackSoundSelection(int Ordinal, int Offset, int KeyLow, int KeyHigh, byte Msb, byte Lsb, byte Program)
{
    /// <summary>True for a user bank (LSB 64 and up).</summary>
    public bool IsUserBank => Lsb >= 64;
}

/// <summary>The sound selections of a style's settings block (KORF kind 7), read through
/// <see cref="SettingsSoundRows"/> with the layout found from the bytes alone.</summary>
public static class StyleSettingsReader
{
    /// <summary>The eight style tracks, in ordinal order.</summary>
    public static IReadOnlyList<string> StyleTrackNames { get; } = StyleSequence.TrackNames;

    /// <summary>Every sound row of the settings, style rows first; empty when the layout is not known.</summary>
    public static IReadOnlyList<TrackSoundSelection> ReadSelections(byte[] settings)
        => SettingsSoundRows.TryReadAllRows(settings, out var rows)
            ? rows.Select(r => new TrackSoundSelection(
                r.Group < 0 ? r.Index : StyleTrackNames.Count + 4 * r.Group + r.Index,
                r.RowOffset, 0, 127, r.Msb, r.Lsb, r.Program)).ToList()
            : [];
}
