namespace TORLEVEX.Core.FactoryRom;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>One note of a ROM sample, once its level and loop are known.</summary>
public sealed record RomSample(
    int Key, int Velocity, string File, double Peak,
    int LoopStart = -1, int LoopEnd = -1);

/// <summary>One ROM sound and what was captured from it so far.</summary>
public sealed class RomSound
{
    public int Msb { get; set; }
    public int Lsb { get; set; }
    public int Program { get; set; }
    public string Name { get; set; } = "";

    /// <summary>True for drum banks.</summary>
    public bool Drum { get; set; }

    public List<RomSample> Samples { get; set; } = [];

    /// <summary>Notes the instrument answered with silence, so a rerun does not retry them.</summary>
    public List<int> SilentKeys { get; set; } = [];
}

/// <summary>
/// Everything harvested from one captured ROM bank: a folder of WAVs plus this
/// file, a record of what has been captured for each sound so far.
/// </summary>
public sealed class RomBankManifest
{
    public const string FileName = "manifest.json";
    public int Format { get; set; } = 1;
    public string Model { get; set; } = "PA800";
    public bool Dry { get; set; } = true;
    public string Recorded { get; set; } = "";
    public List<RomSound> Sounds { get; set; } = [];

    /// <summary>
    /// A linear search that returns the first sound matching all three address parts.
    /// </summary>
    public RomSound? Get(int msb, int lsb, int program)
        => Sounds.FirstOrDefault(s => s.Msb == msb && s.Lsb == lsb && s.Program == program);

    public RomSound GetOrAdd(RomTarget t)
    {
        var sound = Get(t.Msb, t.Lsb, t.Program);
        if (sound is not null)
        {
            return sound;
        }
        // Name and drum flag come from the target only when the sound is first created.
        sound = new RomSound { Msb = t.Msb, Lsb = t.Lsb, Program = t.Program, Name = t.Name, Drum = t.Drum };
        Sounds.Add(sound);
        return sound;
    }

    public bool Has(RomTarget t, int key, int velocity)
    {
        var sound = Get(t.Msb, t.Lsb, t.Program);
        // A silent key counts as done at any velocity. A sample must match both key and velocity.
        return sound is not null
            && (sound.SilentKeys.Contains(key)
                || sound.Samples.Any(x => x.Key == key && x.Velocity == velocity));
    }

    /// <summary>The WAV path for one note, relative to the bank folder.</summary>
    public static string SamplePath(int msb, int lsb, int program, int key, int velocity)
        => $"{msb:D3}-{lsb:D3}-{program:D3}/k{key:D3}_v{velocity:D3}.wav";

    static readonly System.Text.RegularExpressions.Regex AddressFolder =
        new(@"^(\d{3})-(\d{3})-(\d{3})$");
    static readonly System.Text.RegularExpressions.Regex NoteFile =
        new(@"^k(\d{3})_v(\d{3})\.wav$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Writes into a manifest every note the recorder laid on disk after the
    /// manifest's own last save: a recording can outlive a manifest that failed
    /// to flush, and those notes are already done even though nothing names
    /// them.
    /// </summary>
    public int AdoptUnlistedRecordings(string folder)
    {
        if (!System.IO.Directory.Exists(folder))
        {
            return 0;
        }
        int adopted = 0;
        foreach (var dir in System.IO.Directory.GetDirectories(folder))
        {
            var m = AddressFolder.Match(System.IO.Path.GetFileName(dir));
            if (!m.Success)
            {
                continue;
            }
            int msb = int.Parse(m.Groups[1].Value), lsb = int.Parse(m.Groups[2].Value),
                prog = int.Parse(m.Groups[3].Value);
            // The pattern already rules out negatives; values above 127 cannot be MIDI addresses.
            if (msb > 127 || lsb > 127 || prog > 127)
            {
                continue;
            }
            var sound = Get(msb, lsb, prog);
            var known = sound?.Samples.Select(s => s.File).ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>();
            foreach (var file in System.IO.Directory.GetFiles(dir, "*.wav")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var n = NoteFile.Match(System.IO.Path.GetFileName(file));
                if (!n.Success)
                {
                    continue;
                }
                int key = int.Parse(n.Groups[1].Value), vel = int.Parse(n.Groups[2].Value);
                // Key 0 is allowed, but velocity 0 is not a note.
                if (key > 127 || vel is < 1 or > 127)
                {
                    continue;
                }
                // Rebuilt from the parsed numbers, so a file named "K060_V100.WAV" is stored under
                // the lowercase path.
                var rel = SamplePath(msb, lsb, prog, key, vel);
                if (known.Contains(rel))
                {
                    continue;
                }
                if (sound is null)
                {
                    // Created only once an unlisted note turns up. It has no name, and bank 120 is
                    // taken as drums.
                    sound = new RomSound { Msb = msb, Lsb = lsb, Program = prog, Drum = msb == 120 };
                    Sounds.Add(sound);
                }
                // Adopted notes carry a peak of 0 and no loop, since the WAV is not read.
                sound.Samples.Add(new RomSample(key, vel, rel, 0));
                adopted++;
            }
        }
        return adopted;
    }

    public void Save(string folder)
    {
        System.IO.Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, FileName);
        var temp = path + ".tmp";
        // Writing to a temporary file and then moving it means an interrupted save leaves the
        // previous manifest whole.
        System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(this, RomHarvestPlan.Json));
        System.IO.File.Move(temp, path, overwrite: true);
    }

    public static RomBankManifest? TryLoad(string folder)
    {
        var path = System.IO.Path.Combine(folder, FileName);
        if (!System.IO.File.Exists(path))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<RomBankManifest>(
                System.IO.File.ReadAllText(path), RomHarvestPlan.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
