/*
 * Loads an embedded JSON index of factory definitions once, finds entries by MIDI bank and program
 * or by a normalized name, and reads one sound's parameters from an installed bank file.
 * LoadPa700SoundBinding runs FindPa700Sound, then PathFor, then Verify, then KorfDocument, then
 * Pa700SoundParameters.TryRead. A bank is decoded for parameters only after its path stays under
 * the library root and both the whole-file hash and the decoded-item SHA-256 hash match the index.
 * An unknown address yields null, while an ambiguous, missing or altered definition throws.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.App;

public sealed record FactoryDefinition(string Category,string Group,string Name,string File,string FileSha256,string DecodedSha256,int Slot,int Kind,int? Msb,int? Lsb,int? Program);

public static class FactoryDefinitions
{
    /// <summary>
    /// Read runs once, when the type is initialized, so a missing or unparsable resource fails on
    /// first use of any member.
    /// </summary>
    public static IReadOnlyList<FactoryDefinition> Pa700 { get; } = Read();

    public static FactoryDefinition? FindPa700Sound(int msb, int lsb, int program)
    {
        FactoryDefinition[] matches = Pa700.Where(d => d.Category == "Sound" && d.Msb == msb && d.Lsb == lsb && d.Program == program).ToArray();
        // Several entries sharing one address throw instead of returning an arbitrary one.
        if (matches.Length > 1) throw new InvalidDataException("Ambiguous factory MIDI address; refuse a name-based substitute.");
        return matches.SingleOrDefault();
    }

    public static Pa700SoundBinding? LoadPa700SoundBinding(int msb, int lsb, int program, string? libraryRoot = null)
    {
        // Only MSB 121 is looked up, and any other bank returns null before the index is searched.
        if (msb != 121) return null;
        FactoryDefinition? definition = FindPa700Sound(msb, lsb, program);
        if (definition == null) return null;
        string file = PathFor(definition, libraryRoot);
        Verify(definition, file);
        // Verify has already checked this same kind and slot, and Single throws if the bank holds
        // zero matching items or more than one.
        KorfItem item = KorfDocument.Load(file).Items.Single(i => i.Kind == definition.Kind && i.Slot == definition.Slot);
        if (!Pa700SoundParameters.TryRead(item.BlockType, item.Decode(), out Pa700SoundParameters p)) throw new InvalidDataException("Factory Sound parameters cannot be decoded safely.");
        return new(p, false);
    }

    private static IReadOnlyList<FactoryDefinition> Read()
    {
        using Stream s = typeof(FactoryDefinitions).Assembly.GetManifestResourceStream("TORLEVEX.Pa700FactoryDefinitions.json")!;
        return Array.AsReadOnly(JsonSerializer.Deserialize<FactoryDefinition[]>(s)!);
    }

    /// <summary>
    /// Drops everything but letters and digits and lowercases the rest, so "Grand Piano-2" becomes
    /// "grandpiano2".
    /// </summary>
    private static string Normal(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    public static FactoryDefinition? Find(string category, string name, string group)
    {
        FactoryDefinition[] matches = Pa700.Where(x => x.Category == category && Normal(x.Name) == Normal(name)).ToArray();
        // The group is used only when the normalized name alone matches zero entries or several;
        // two entries still matching after that make SingleOrDefault throw.
        return matches.Length == 1 ? matches[0] : matches.SingleOrDefault(x => Normal(x.Group) == Normal(group));
    }

    public static string PathFor(FactoryDefinition definition, string? libraryRoot = null)
    {
        string root = Path.GetFullPath(libraryRoot ?? Path.Combine(AppContext.BaseDirectory, "FactoryLibrary", "Pa700"));
        string file = Path.GetFullPath(Path.Combine(root, definition.File));
        // Adding the separator rejects a sibling folder such as "Pa700Extra" and the root itself,
        // and it also rejects a File value that escapes the root through ".." or an absolute path.
        return file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? file : throw new InvalidDataException("Invalid factory library path.");
    }

    public static void Verify(FactoryDefinition d, string file)
    {
        if (!File.Exists(file)) throw new FileNotFoundException("Factory definition is not installed. Install your factory exports with tools/install_factory_definitions.py.", file);
        // ToHexString produces uppercase, so the comparison ignores case in case the index stores
        // lowercase hex.
        if (!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).Equals(d.FileSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Factory bank differs from the indexed owner export.");
        KorfItem item = KorfDocument.Load(file).Items.Single(x => x.Kind == d.Kind && x.Slot == d.Slot);
        // The second hash covers the decoded bytes of the indexed kind and slot, which ties the
        // definition to that item's content and not only to the file.
        if (!Convert.ToHexString(SHA256.HashData(item.Decode())).Equals(d.DecodedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Factory definition identity mismatch.");
    }
}
