/*
 * Loads a drum selector kit from a folder and checks it at several levels. It reads manifest.json,
 * checks that the selector rows cover a fixed ROM id range with slot and key derived from each id,
 * and requires the bank checksum to match both the manifest and a fixed value. It then decodes
 * every kit slot to confirm each key's sample number. Export repeats these checks before copying
 * the bank into a new SET folder. SessionFolder derives a per-setup capture folder, which
 * CapturedNew reads to count usable takes, and Bundled locates a shipped kit.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TORLEVEX.Core.Sampling;
using TORLEVEX.Core.Format.Korf;
using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.App.Sampling;

/// <summary>
/// Kit properties are set only by Open, so an instance reflects a folder that passed every check at
/// load time.
/// </summary>
public sealed class DrumCaptureKit
{
    public required string Folder { get; init; }
    public required string Model { get; init; }
    public required DrumCaptureComponent Component { get; init; }
    public required string ManifestHash { get; init; }
    public required string BankFile { get; init; }
    public required DrumSelector[] Selectors { get; init; }
    public string SetName => Component == DrumCaptureComponent.Dry ? "DRUMSOURCE1658.SET" : "DRUMAMB1658.SET";

    public static DrumCaptureKit Open(string folder, string model, DrumCaptureComponent component)
    {
        if (!Enum.IsDefined(component)) throw new ArgumentException("Unknown drum component.");
        // Only one model string is accepted, since the id range and fixed bank checksums below are
        // specific to it.
        if (model != "Pa700") throw new InvalidDataException("No verified drum selector is installed for this model.");
        var manifest = Path.Combine(folder, "manifest.json");
        using var document = JsonDocument.Parse(File.ReadAllText(manifest));
        var root = document.RootElement;
        if (root.GetProperty("model").GetString() != model)
            throw new InvalidDataException("Drum selector belongs to another PA model.");
        var expected = component == DrumCaptureComponent.Dry ? "pa700-drum-rom" : "pa700-drum-rom-ambience";
        var rows = root.GetProperty("selectors").EnumerateArray().ToArray();
        // Every row must carry the component's source kind and velocity 127, so a manifest mixing
        // dry and ambience rows is rejected.
        if (rows.Any(e => e.GetProperty("sourceKind").GetString() != expected || e.GetProperty("velocity").GetInt32() != 127))
            throw new InvalidDataException("Mixed drum component identities.");
        var selectors = rows.Select(e => new DrumSelector(e.GetProperty("romId").GetInt32(), e.GetProperty("kitSlotZeroBased").GetInt32(), e.GetProperty("midiKey").GetInt32())).ToArray();
        // The ids must be exactly 0 through 1657 once each, and each id splits into 128-key slots:
        // id 1300 gives slot 10 and key 20, and the last slot holds only 122 keys.
        if (!selectors.Select(s => s.RomId).Order().SequenceEqual(Enumerable.Range(0, 1658)) ||
            selectors.Any(s => s.Slot != s.RomId / 128 || s.Key != s.RomId % 128))
            throw new InvalidDataException("Drum ID/key mapping is incomplete or changed.");
        string bank = Path.Combine(folder, "DRUM-CANDIDATE.SET", "SOUND", "USERDK01.PCG");
        string hash = CaptureSessionStore.Checksum(bank);
        string verified = component == DrumCaptureComponent.Dry
            ? "946A26B7445B2AAD2DAB1A1256891A47872687C4C74B827682FA1B38F3958F7F"
            : "CE1AE47CC572CA84E17A11BC92ED3076AC1B72BDF888A91233E9F093F2584951";
        // The bank must match both the manifest's recorded hash and the fixed value for this
        // component, so editing the manifest alone cannot pass.
        if (hash != root.GetProperty("outputBankSha256").GetString() || hash != verified) throw new InvalidDataException("Drum selector bank differs from the verified Pa700 bank.");
        var bankDocument = KorfDocument.Load(bank);
        foreach (var group in selectors.GroupBy(s => s.Slot))
        {
            // Kind 4 items hold the drum kits, and Single throws if a slot has no such item or
            // more than one.
            var item = bankDocument.Items.Single(i => i.Kind == 4 && i.Slot == group.Key);
            var bytes = item.Decode();
            // The true argument parses the block in one-shot mode.
            if (!Pa700ProgramProfile.TryRead(item.BlockType, bytes, true, out var profile))
                throw new InvalidDataException("Unknown drum selector structure.");
            foreach (var selector in group)
                if (profile.DrumLayers.Single(l => l.Key == selector.Key).SampleNumber != selector.RomId)
                    throw new InvalidDataException("Native drum source ID differs.");
        }
        return new DrumCaptureKit { Folder = Path.GetFullPath(folder), Model = model, Component = component, ManifestHash = CaptureSessionStore.Checksum(manifest), BankFile = bank, Selectors = selectors };
    }

    public string Export(string destination)
    {
        // The folder is validated again because files on disk may have changed since this instance
        // was created.
        Open(Folder, Model, Component);
        string set = Path.Combine(destination, SetName);
        // An existing file or folder at the target is never overwritten.
        if (Directory.Exists(set) || File.Exists(set)) throw new IOException("This selector SET already exists. It was preserved; choose another folder.");
        Directory.CreateDirectory(Path.Combine(set, "SOUND"));
        string target = Path.Combine(set, "SOUND", "USERDK01.PCG");
        File.Copy(BankFile, target);
        // The copy is checked by checksum against the source bank.
        if (CaptureSessionStore.Checksum(target) != CaptureSessionStore.Checksum(BankFile)) throw new IOException("Selector copy verification failed.");
        return set;
    }

    public string SessionFolder(DrumCaptureRequest request)
    {
        // The environment variable, when set, replaces the default folder under My Documents.
        string root = Environment.GetEnvironmentVariable("KORG_DRUM_SESSION_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Korg Set Manager", "Drum Sessions");
        // The name joins 12-character prefixes of the manifest hash and the request hash, so a
        // change to either gives a fresh folder and leaves older takes untouched.
        return Path.Combine(root, Model + "-" + Component + "-" + ManifestHash[..12] + "-" + SamplerJson.Hash(request)[..12]);
    }

    public int CapturedNew(DrumCaptureRequest request)
    {
        string masters = Path.Combine(SessionFolder(request), "masters");
        if (!File.Exists(Path.Combine(masters, "session.json"))) return 0;
        var plan = CaptureSessionStore.ReadPlan(masters);
        // The saved plan must use the same audio device with inputs 1/2, the same MIDI device and
        // the same channel, or counting stops with an error.
        if (plan.AudioDevice != request.AudioIdentity + ";inputs=1/2" || plan.MidiDevice != request.MidiName || plan.Settings.MidiChannel != request.MidiChannel)
            throw new InvalidDataException("Saved drum capture setup differs.");
        int count = 0;
        foreach (var preset in plan.Presets)
            foreach (var take in plan.TakesFor(preset).Where(t => request.Missing.Contains(t.Preset.Program * 128 + t.Note)))
            {
                string path = Path.Combine(masters, "takes", take.Id + ".json");
                if (File.Exists(path))
                    try
                    {
                        var receipt = CaptureReceiptReader.ReadVerified(masters, take.Id + ".json");
                        // A take counts only if it has no clipping, no capped release and no
                        // missing channel.
                        if (receipt.Analysis.ClippedSamples == 0 && !receipt.Analysis.ReleaseCapped && !receipt.Analysis.MissingChannel) count++;
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { }
            }
        return count;
    }

    public static string? Bundled(string model, DrumCaptureComponent component)
    {
        string path = Path.Combine(Environment.GetEnvironmentVariable("KORG_DRUM_SELECTOR_ROOT")
                                   ?? Path.Combine(AppContext.BaseDirectory, "DrumSelectorKit"), model, component.ToString());
        // Returns null when the folder has no manifest.json.
        return File.Exists(Path.Combine(path, "manifest.json")) ? path : null;
    }
}
