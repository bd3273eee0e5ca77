/*
 * Builds a lookup of PA700 factory Sound definitions in bank MSB 121. Each definition is checked
 * against stored hashes of its bank file and its decoded item, parsed into sound parameters, and
 * linked to the recorded sources in a RecordedRomCatalog. OpenInstalled does all reading and
 * verification up front, then passes the finished list to the private constructor, which keys it
 * by MSB, LSB and program. Find is then a plain dictionary lookup. A hash or parse mismatch throws
 * instead of skipping the sound.
 */
using System.Security.Cryptography;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

/// <summary>Corpus-bound PA700 factory source-bank library.</summary>
public sealed class FactoryRomLibrary
{
    private readonly Dictionary<(int Msb, int Lsb, int Program), FactoryRomSound> _sounds;

    /// <summary>Gets the verified recorded catalog.</summary>
    public RecordedRomCatalog Catalog { get; }
    /// <summary>Gets exact ROOT-bearing bindings.</summary>
    public IReadOnlyCollection<FactoryRomSound> Sounds => _sounds.Values;

    private FactoryRomLibrary(RecordedRomCatalog catalog, IEnumerable<FactoryRomSound> sounds)
    {
        Catalog = catalog;
        // The key assumes Msb, Lsb and Program are all set; two definitions with the same triple
        // make ToDictionary throw.
        _sounds = sounds.ToDictionary(s => (s.Definition.Msb!.Value, s.Definition.Lsb!.Value, s.Definition.Program!.Value));
    }

    /// <summary>Returns one exact PA700 Sound/Preset-B binding.</summary>
    public FactoryRomSound? Find(int msb, int lsb, int program)
        => _sounds.GetValueOrDefault((msb, lsb, program));

    /// <summary>Opens/verifies the captured corpus source banks and definitions.</summary>
    public static FactoryRomLibrary? OpenInstalled(string? manifest = null, string? factoryRoot = null)
    {
        var catalog = manifest is null ? RecordedRomCatalog.OpenInstalled() : RecordedRomCatalog.Open(manifest);
        // Without a catalog no bank file is read and the whole library is unavailable.
        if (catalog is null) return null;
        var sounds = new List<FactoryRomSound>();
        foreach (var group in FactoryDefinitions.Pa700.Where(d => d.Category == "Sound" && d.Msb == 121).GroupBy(d => d.File))
        {
            // Every definition in a group shares the same File, so the path built from the first
            // one serves the whole group.
            var bytes = File.ReadAllBytes(FactoryDefinitions.PathFor(group.First(), factoryRoot));
            string hash = Convert.ToHexString(SHA256.HashData(bytes));
            // Each definition carries its own copy of the bank hash, and a mismatch in any one of
            // them rejects the bank.
            if (group.Any(d => !d.FileSha256.Equals(hash, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Factory ROM binding bank identity differs.");
            var document = KorfDocument.Parse(bytes);
            foreach (var definition in group)
            {
                // Single throws when no item, or more than one, has this kind and slot.
                var item = document.Items.Single(i => i.Kind == definition.Kind && i.Slot == definition.Slot);
                byte[] decoded = item.Decode();
                if (!Convert.ToHexString(SHA256.HashData(decoded)).Equals(definition.DecodedSha256,
                        StringComparison.OrdinalIgnoreCase) ||
                    !Pa700SoundParameters.TryRead(item.BlockType, decoded, out var parameters))
                    throw new InvalidDataException("Factory ROM binding definition differs.");
                var binding = new Pa700SoundBinding(parameters, false);
                // Only bank-0 dependencies count, deduplicated and sorted, so multisamples 7, 3, 7
                // become 3, 7.
                var sourceIds = binding.Dependencies.Where(d => d.Bank == 0).Select(d => d.Multisample)
                    .Distinct().Order().ToArray();
                var resolved = sourceIds.Select(catalog.Find).Where(source => source is not null)
                    .Select(source => source!).ToArray();
                // Resolved drops only IDs the catalog lacks, while the last list also names IDs
                // found without takes, so such an ID appears in both.
                sounds.Add(new FactoryRomSound(definition, binding, resolved,
                    sourceIds.Where(id => { var source = catalog.Find(id); return source is null || source.Takes is null || source.Takes.Length == 0; }).ToArray()));
            }
        }
        return new FactoryRomLibrary(catalog, sounds);
    }
}
