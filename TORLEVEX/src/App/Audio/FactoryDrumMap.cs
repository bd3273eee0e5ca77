namespace TORLEVEX.App.Audio;

using System.Reflection;
using System.Text.Json;

/// <summary>
/// The factory drum samples of the models sharing the Pa800 sample list, and the GM key each one plays as.
/// </summary>
public static class FactoryDrumMap
{
    /// <summary>
    /// The list is parsed once, even on a first use from several threads. If the resource is
    /// missing, Lazy keeps that exception and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<Sample[]> Samples = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// The whole name must match, ignoring case, and null gives false.
    /// </summary>
    public static bool Covers(string? model)
        => model != null
           && (model.Equals("Pa800", StringComparison.OrdinalIgnoreCase)
               || model.Equals("Pa2X", StringComparison.OrdinalIgnoreCase));

    public static string? Name(int ordinal)
    {
        if (ordinal < 0 || ordinal >= Samples.Value.Length)
        {
            return null;
        }
        return Samples.Value[ordinal].Name;
    }

    /// <summary>The GM key a sample plays as on a kit key: the kit key itself when the sample lists it,
    /// otherwise the sample's default key. -1 for a sample with no GM key, null for an unknown ordinal.</summary>
    public static int? GmKey(int ordinal, int kitKey)
    {
        if (ordinal < 0 || ordinal >= Samples.Value.Length)
        {
            return null;
        }
        var sample = Samples.Value[ordinal];
        if (sample.DefaultKey < 0)
        {
            return -1;
        }
        // A sample that does not list the kit key plays as its default key. With Keys [36, 38],
        // DefaultKey 36 and kit key 40, the result is 36.
        return sample.Keys.AsSpan().Contains(kitKey) ? kitKey : sample.DefaultKey;
    }

    private static Sample[] Load()
    {
        const string resource = "TORLEVEX.FactoryDrumSamples.Pa800.json";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"Embedded drum sample list missing: {resource}");
        using var document = JsonDocument.Parse(stream);
        // Each row is [name, default key, keys]. A null name becomes "".
        return [.. document.RootElement.GetProperty("samples").EnumerateArray()
            .Select(row => new Sample(
                row[0].GetString() ?? "",
                row[1].GetInt32(),
                [.. row[2].EnumerateArray().Select(key => key.GetInt32())]))];
    }

    private sealed record Sample(string Name, int DefaultKey, int[] Keys);
}
