/*
 * Loads a take's JSON receipt and accepts it only when it agrees with the stored capture plan and
 * with the WAV file it names. Identity fields are checked against the plan before the audio is
 * inspected, and any mismatch throws InvalidDataException.
 */
using System.Text.Json;

namespace TORLEVEX.Core.Sampling;

public static class CaptureReceiptReader
{
    public static TakeReceipt ReadVerified(string root, string receiptName)
    {
        // A name with any directory part is rejected, so the lookup stays inside the takes folder.
        if (Path.GetFileName(receiptName) != receiptName) throw new InvalidDataException("Receipt basename required.");
        var plan = CaptureSessionStore.ReadPlan(root);
        var receipt = JsonSerializer.Deserialize<TakeReceipt>(CaptureSessionStore.ReadSharedText(Path.Combine(root,"takes",receiptName)),SamplerJson.Options)??throw new InvalidDataException("Missing capture receipt.");
        // Note must be 0–127 and velocity 1–127, and the file name must equal the take id plus
        // ".json".
        if(receipt.SchemaVersion!=1||receipt.Analysis is null||receipt.Take is null||receipt.Take.Preset is null||receipt.PlanHash!=plan.Hash||receipt.Format!=plan.Settings.Format||!plan.Presets.Contains(receipt.Take.Preset)||receipt.Take.Note is < 0 or > 127||receipt.Take.Velocity is < 1 or > 127||!plan.Takes().Contains(receipt.Take)||receiptName!=receipt.Take.Id+".json") throw new InvalidDataException("Capture checkpoint identity differs.");
        var path=CaptureSessionStore.ResolveFile(root,receipt.File);var (format,frames)=PcmWave.Inspect(path);
        if(format!=receipt.Format||frames!=receipt.Analysis.Frames||!CaptureSessionStore.Checksum(path).Equals(receipt.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Capture WAV integrity differs.");
        return receipt;
    }
}
