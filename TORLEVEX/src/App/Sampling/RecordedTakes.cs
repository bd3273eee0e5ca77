/*
 * Loads a JSON catalog of recorded takes keyed by ROM id, validates it in full when it is built,
 * and lets callers look up a source and check one of its takes against the receipt and plan in its
 * capture archive. A single bad source makes the constructor throw, so a catalog either loads
 * whole or not at all. Playback then opens the take's WAV file just before its measured first
 * signal.
 */
using System.Linq;
using System.IO;
using System.Text.Json;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.App.Sampling;

public sealed record RecordedRomSource(int RomId, string Name, bool Complete, int[] UnresolvedNotes, RecordedRomTake[] Takes);
public sealed record RecordedRomDocument(int Version, string Model, string Edition, RecordedRomSource[] Sources);
public sealed class RecordedRomCatalog
{
    readonly Dictionary<int, RecordedRomSource> _sources;
    public RecordedRomCatalog(RecordedRomDocument document)
    {
        // Checking that ROM ids are unique here makes duplicates raise InvalidDataException rather
        // than the exception ToDictionary would throw below.
        if (document.Version != 1 || document.Model != nameof(PascalModel.Pa700) || document.Edition != nameof(PSeriesEdition.Standard) || document.Sources.Select(s => s.RomId).Distinct().Count() != document.Sources.Length) throw new InvalidDataException("Invalid recorded ROM catalog identity.");
        foreach (var source in document.Sources)
        {
            int[] notes = source.Takes.Select(t => t.Note).ToArray();
            // Each source needs an id from 0 to 818, unique notes in the 0–127 range, and no note
            // that is both taken and unresolved. A complete source needs at least one take and no
            // unresolved notes. Each hash must be 64 hex digits, and each receipt name must be a
            // bare file name with no directory part.
            if (source.RomId is < 0 or > 818 || notes.Distinct().Count() != notes.Length ||
                source.UnresolvedNotes.Any(n => n is < 0 or > 127) ||
                source.Complete && (source.Takes.Length == 0 || source.UnresolvedNotes.Length != 0) ||
                source.Takes.Any(t => t.Note is < 0 or > 127 || source.UnresolvedNotes.Contains(t.Note) || t.Sha256.Length != 64 || !t.Sha256.All(Uri.IsHexDigit) || Path.GetFileName(t.ReceiptFile) != t.ReceiptFile)) throw new InvalidDataException("Invalid recorded ROM source mapping.");
        }
        _sources = document.Sources.ToDictionary(s => s.RomId);
    }
    public RecordedRomSource? Find(int id) => _sources.GetValueOrDefault(id);
    /// <summary>
    /// Counts every source with at least one take, including sources not marked complete.
    /// </summary>
    public int RecordedCount => _sources.Values.Count(s => s.Takes.Length != 0);
    /// <summary>
    /// A missing file yields null, while a file whose JSON is null throws.
    /// </summary>
    public static RecordedRomCatalog? Open(string path)
        => File.Exists(path) ? new(JsonSerializer.Deserialize<RecordedRomDocument>(CaptureSessionStore.ReadSharedText(path), SamplerJson.Options) ?? throw new InvalidDataException("Empty recorded ROM catalog.")) : null;
    public static RecordedRomCatalog? OpenInstalled()
    {
        string? manifest = RomLibraryUpgrade.InstalledManifestPath(); return manifest is null ? null : Open(manifest);
    }
    public static TakeReceipt Verify(RecordedRomSource source, RecordedRomTake take)
    {
        if (!source.Takes.Contains(take)) throw new InvalidDataException("Take does not belong to this source.");
        CapturePlan plan = CaptureSessionStore.ReadPlan(take.Archive);
        TakeReceipt receipt = CaptureReceiptReader.ReadVerified(take.Archive, take.ReceiptFile);
        string id = receipt.Take.Preset.Id;
        // For RomId 7 the preset id must be "pa700-rom-multisample-007". The take must be velocity
        // 127 and repetition 0, and its analysis must show sound on both channels with no clipped
        // samples.
        if (id != $"pa700-rom-multisample-{source.RomId:D3}" || receipt.Take.Note != take.Note ||
            receipt.Take.Velocity != 127 || receipt.Take.Repetition != 0 ||
            receipt.PlanHash != plan.Hash || plan.Source.Model != nameof(PascalModel.Pa700) || plan.Source.Edition != nameof(PSeriesEdition.Standard) ||
            receipt.Sha256 != take.Sha256 || receipt.Analysis.Silent || receipt.Analysis.MissingChannel || receipt.Analysis.ClippedSamples != 0) throw new InvalidDataException("Recorded ROM identity or quality differs.");
        return receipt;
    }
}
public static class RecordedTakePlayback
{
    public static NAudio.Wave.WaveFileReader Open(string path, AudioAnalysis analysis)
    {
        // If positioning throws, the catch below disposes the reader so the file is not left open.
        var reader = new NAudio.Wave.WaveFileReader(path);
        try
        {
            // Keep a short pre-roll (1/200 second), but exclude measured leading silence.
            if (!analysis.Silent)
            {
                // FirstSignal is treated as a frame index. At 48000 Hz the pre-roll is 240 frames,
                // so a FirstSignal of 100 starts at frame 0. The byte position is frames times
                // BlockAlign, capped at the stream length.
                long start = Math.Max(0, analysis.FirstSignal - reader.WaveFormat.SampleRate / 200);
                reader.Position = Math.Min(reader.Length, start * reader.WaveFormat.BlockAlign);
            }
            return reader;
        }
        catch { reader.Dispose(); throw; }
    }
}
