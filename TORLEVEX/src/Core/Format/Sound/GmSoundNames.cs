namespace TORLEVEX.Core.Format.Sound;

/// <summary>
/// Names of the factory sounds a SET names but does not carry, from the factory name table
/// (<see cref="Pa800FactorySounds"/>): the General MIDI programs sit at 121/0/program and the
/// drum kits at 120/0/program.
/// </summary>
public static class GmSoundNames
{
    /// <summary>The model family of the SET being played or sampled (e.g. "PA800"); empty when unknown.</summary>
    public static string ModelFamily { get; set; } = "";

    /// <summary>The 128 General MIDI program names, by program number.</summary>
    public static IReadOnlyList<string> Programs { get; } = Enumerable.Range(0, 128)
        .Select(p => Pa800FactorySounds.Names.TryGetValue((121, 0, p), out var n)
            ? n.EndsWith(" GM", StringComparison.Ordinal) ? n[..^3] : n
            : $"Program {p + 1}")
        .ToArray();

    /// <summary>The factory drum kits by program (bank 120/0).</summary>
    public static IReadOnlyDictionary<int, string> Pa800DrumKits { get; } = Pa800FactorySounds.Names
        .Where(n => n.Key.Item1 == 120 && n.Key.Item2 == 0)
        .ToDictionary(n => n.Key.Item3, n => n.Value);

    /// <summary>The factory name of a sound address, or null when the table does not hold it.</summary>
    public static string? For(int msb, int lsb, int program)
        => Pa800FactorySounds.Names.TryGetValue((msb, lsb, program), out var name) ? name : null;
}
