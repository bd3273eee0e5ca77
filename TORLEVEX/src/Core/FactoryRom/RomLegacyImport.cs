namespace TORLEVEX.Core.FactoryRom;

/// <summary>
/// Import zero of the harvester's index: the PA800's <c>Pa800_Samples</c> folder, which we
/// recorded from the rack one sound at a time, and whose filenames carry the whole plan --
/// <c>01_Grand_Piano_RX_Note060.wav</c> is the piano at middle C. Reading it back means a harvest
/// that died part-way costs nothing: the surviving takes are already banked, and the
/// recording run shrinks by the sounds that are done.
/// </summary>
/// <remarks>
/// The names are the human layer; their coordinates are hand-maintained here.
/// Only sounds on that map are imported; any other <c>_NoteNNN.wav</c> is skipped outright,
/// because a note banked under a coordinate we invented would disguise our mistake as its own.
/// </remarks>
public static class RomLegacyImport
{
    public const string LegacyFolder = "Pa800_Samples";

    /// <summary><see cref="RomTarget.Name"/> -> (MSB, LSB, program): zero's preset list, byte for byte.</summary>
    public static readonly IReadOnlyDictionary<string, (int Msb, int Lsb, int Program)> Addresses =
        new Dictionary<string, (int, int, int)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Grand_Piano_RX"] = (121, 0, 0), ["Bright_Piano"] = (121, 1, 0),
            ["Classic_E.Piano"] = (121, 0, 4), ["DX_E.Piano"] = (121, 1, 4),
            ["Nylon_Guitar_DNC"] = (121, 0, 24), ["Steel_String_Guitar"] = (121, 0, 25),
            ["Clean_Electric_Guitar"] = (121, 0, 27), ["Oud___Buzuk_RX"] = (121, 2, 105),
            ["Real_Strings_RX"] = (121, 0, 48), ["Solo_Violin___Keman"] = (121, 0, 40),
            ["Pizzicato_Strings"] = (121, 0, 45), ["Trumpet_DNC"] = (121, 0, 56),
            ["Tenor_Sax_RX"] = (121, 0, 66), ["Clarinet___Klarnet"] = (121, 0, 71), ["Ney___Kawala_RX"] = (121, 1, 72),
            ["Acoustic_Upright_Bass"] = (121, 0, 32), ["Fingered_Bass_RX"] = (121, 0, 33),
            ["Standard_Kit_RX"] = (120, 0, 0), ["Arabic___Oriental_Kit"] = (120, 0, 116),
        };

    /// <summary>A bank adapted from the takes already on disk, or null when there is neither a folder nor one mapped note.</summary>
    public static RomBankManifest? FromFolder(string bankFolder)
    {
        string source = Path.Combine(bankFolder, LegacyFolder);
        if (!Directory.Exists(source)) return null;
        var bank = new RomBankManifest { Dry = false, Recorded = "legacy" };
        // Sorted so samples are added in the same order whatever order the directory lists them
        // in.
        foreach (string file in Directory.GetFiles(source, "*.wav").Order(StringComparer.OrdinalIgnoreCase))
        {
            string stem = Path.GetFileNameWithoutExtension(file);
            // The last "_Note" is used, so a sound name that itself contains "_Note" still parses.
            int note = stem.LastIndexOf("_Note", StringComparison.OrdinalIgnoreCase);
            // The first underscore ends the numeric prefix. For "01_Grand_Piano_RX_Note060", split
            // is 2 and the name is "Grand_Piano_RX".
            int split = stem.IndexOf('_');
            // A stem whose only underscore belongs to "_Note" fails split < note. Trailing text
            // after the digits fails the parse. For example, "060" parses to MIDI note 60.
            if (note < 0 || split < 0 || split >= note || !int.TryParse(stem.AsSpan(note + 5), out int midi)) continue;
            // Names missing from Addresses are skipped, not given a coordinate.
            if (!Addresses.TryGetValue(stem[(split + 1)..note], out var address)) continue;
            // Kits are addressed by program alone
            var target = address.Msb == 120 ? RomHarvestPlan.Kit(address.Program, 0)
                                            : RomHarvestPlan.Melodic(address.Msb, address.Lsb, address.Program, 0);
            // The path is stored relative to the bank folder, with a forward slash.
            bank.GetOrAdd(target).Samples.Add(new RomSample(midi, 95, LegacyFolder + "/" + Path.GetFileName(file), 0, -1, -1));
        }
        // A folder that exists but has no mapped note also gives null.
        return bank.Sounds.Count == 0 ? null : bank;
    }
}
