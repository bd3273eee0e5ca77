/*
 * Resolves a model name to one of the listed models and looks up factory sounds by bank select
 * MSB, LSB and program. Each model's table is read from an embedded JSON resource on first use and
 * cached for later calls. Lookups can target one model, all models, or the nearest other model by
 * position in Models. Every public lookup resolves the name through ModelKey first, so an unknown
 * name gives null, zero or an empty list instead of loading anything.
 */
namespace TORLEVEX.App.Audio;

using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

/// <summary>
/// The factory sound lists of each model, loaded on first use from embedded resources.
/// </summary>
public static class FactorySoundTables
{
    /// <summary>The models with a factory sound list, oldest first.</summary>
    public static readonly IReadOnlyList<string> Models =
    [
        "Pa80", "Pa50", "Pa60", "Pa800", "Pa2X", "Pa500", "Pa588", "Pa3X", "Pa600", "Pa900", "Pa300",
        "Pa4X", "Pa700", "Pa1000", "Pa5X",
    ];

    /// <summary>
    /// Storing a Lazy per model means Load runs at most once per model, even when several threads
    /// ask for the same table at the same time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<IReadOnlyDictionary<(int, int, int), FactorySound>>> Tables
        = new(StringComparer.Ordinal);

    /// <summary>The listed model a model name belongs to, or null.</summary>
    public static string? ModelKey(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }
        // Keeps the first token before a space or parenthesis, drops hyphens and upper-cases it:
        // "Pa-800 (v2)" gives "PA800", which matches "Pa800"; a name starting with "(" gives an
        // empty token and no match.
        var code = model.Trim().Split([' ', '('])[0].Replace("-", "").ToUpperInvariant();
        if (code == "PA3XLE")
        {
            code = "PA3X";
        }
        return Models.FirstOrDefault(m => m.ToUpperInvariant() == code);
    }

    /// <summary>
    /// Unknown or unresolved names fall through to 0.
    /// </summary>
    public static int AddressFamilyOffset(string? model)
        => ModelKey(model) switch
        {
            "Pa80" or "Pa50" or "Pa60" or "Pa2X" or "Pa500" or "Pa588" or "Pa800" => 16384,
            "Pa3X" or "Pa900" or "Pa600" or "Pa300" => 32768,
            "Pa5X" or "Pa4X" or "Pa700" or "Pa1000" => 49152,
            _ => 0,
        };

    public static FactorySound? Find(string? model, int msb, int lsb, int program)
    {
        var key = ModelKey(model);
        if (key == null || !Table(key).TryGetValue((msb, lsb, program), out var sound))
        {
            return null;
        }
        return sound;
    }

    /// <summary>The same address on the closest other model (the newer one on a tie) that has it and is accepted.</summary>
    public static FactorySound? Nearest(
        string? model, int msb, int lsb, int program, Func<FactorySound, bool>? accept = null)
    {
        var key = ModelKey(model);
        if (key == null)
        {
            return null;
        }
        // The model is its own index in the list; for Pa800 (index 3), Pa60 and Pa2X are both one
        // away, and the descending tie-break tries Pa2X first. Select is lazy, so tables are only
        // loaded up to the first accepted hit.
        var at = IndexOf(key);
        return Models
            .Where(m => m != key)
            .OrderBy(m => Math.Abs(IndexOf(m) - at))
            .ThenByDescending(IndexOf)
            .Select(m => Table(m).TryGetValue((msb, lsb, program), out var sound) ? sound : null)
            .FirstOrDefault(s => s != null && (accept == null || accept(s)));
    }

    /// <summary>
    /// Touches every model's table, loading any not yet read; results come in Models order.
    /// </summary>
    public static IReadOnlyList<FactorySound> All(int msb, int lsb, int program)
        => Models
            .Select(m => Table(m).TryGetValue((msb, lsb, program), out var sound) ? sound : null)
            .OfType<FactorySound>()
            .ToList();

    public static int Count(string? model)
    {
        var key = ModelKey(model);
        if (key == null)
        {
            return 0;
        }
        return Table(key).Count;
    }

    public static IReadOnlyList<FactorySound> Rows(string? model)
    {
        var key = ModelKey(model);
        if (key == null)
        {
            return new List<FactorySound>();
        }
        // Sorted explicitly, because dictionary order does not follow the addresses.
        return Table(key).Values
            .OrderBy(s => s.Msb)
            .ThenBy(s => s.Lsb)
            .ThenBy(s => s.Program)
            .ToList();
    }

    /// <summary>
    /// Returns -1 only for a name not in Models; keys from ModelKey are always listed.
    /// </summary>
    private static int IndexOf(string key)
    {
        for (var i = 0; i < Models.Count; i++)
        {
            if (Models[i] == key)
            {
                return i;
            }
        }
        return -1;
    }

    private static IReadOnlyDictionary<(int, int, int), FactorySound> Table(string key)
        => Tables.GetOrAdd(key, k => new Lazy<IReadOnlyDictionary<(int, int, int), FactorySound>>(
            () => Load(k), LazyThreadSafetyMode.ExecutionAndPublication)).Value;

    private static IReadOnlyDictionary<(int, int, int), FactorySound> Load(string model)
    {
        var resource = "TORLEVEX.FactorySounds." + model + ".json";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Embedded factory sound list missing: " + resource);
        using var document = JsonDocument.Parse(stream);
        var table = new Dictionary<(int, int, int), FactorySound>();
        // Each row is an array of MSB, LSB, program, name and category; a null name or category
        // becomes an empty string.
        foreach (var row in document.RootElement.GetProperty("rows").EnumerateArray())
        {
            var msb = row[0].GetInt32();
            var lsb = row[1].GetInt32();
            var program = row[2].GetInt32();
            // One bad row fails the whole model's load; with ExecutionAndPublication the Lazy
            // caches that exception, so later lookups on that model throw it again.
            if (msb is < 0 or > 127 || lsb is < 0 or > 127 || program is < 0 or > 127)
            {
                throw new InvalidDataException($"{resource}: address out of range {msb}.{lsb}.{program}");
            }
            // A repeated address overwrites the earlier row, so the last row wins.
            table[(msb, lsb, program)] = new FactorySound(
                model, msb, lsb, program, row[3].GetString() ?? "", row[4].GetString() ?? "");
        }
        return table;
    }
}
