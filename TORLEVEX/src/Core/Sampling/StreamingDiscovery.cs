/*
 * Turns a multi-preset discovery request into resolved capture grids, one preset at a time. For
 * each preset it narrows the plan, captures probes into a per-preset folder, and resolves them
 * with AdaptiveDiscovery. It then saves the result as a checkpoint and deletes the probe audio
 * before moving on, so disk use peaks at one preset's estimate. On a restart, an existing
 * checkpoint is checked against the current plan and reused instead of capturing again.
 */
using System.Text.Json;
using System.Linq;
namespace TORLEVEX.Core.Sampling;

public sealed record DiscoveryCheckpoint(string ProbeHash, CapturePlan Resolved);

/// <summary>Bounded-storage discovery for component-grid plans: capture one preset as a
/// temporary probe, analyze it, delete the probe, then advance. Saved analyses let a
/// restarted scan resume.</summary>
public static class StreamingDiscovery
{
	public static CapturePlan PresetPlan(CapturePlan plan, FactoryPreset preset) => plan with { Presets = [preset], Grids = plan.Grids?.Where(g => g.PresetId == preset.Id).ToArray(), DiscoveryRequest = plan.DiscoveryRequest with { Presets = [preset], Grids = null } };
	/// <summary>
	/// The maximum over presets, not the sum, is the peak because each preset's probes are deleted
	/// before the next is captured.
	/// </summary>
	public static long PeakTemporaryBytes(CapturePlan plan) => plan.Presets.Max(p => PresetPlan(plan, p).Estimate().RequiredFreeBytes);
	public static async Task<CapturePlan> Run(string root, CapturePlan plan, CaptureScheduler scheduler, IInstrumentSource midi, IAudioCaptureBackend audio, IProgress<CaptureProgress>? progress, CancellationToken cancel)
	{
		using CaptureSessionStore lease = new(root, plan);
		List<PresetCaptureGrid> grids = [];
		for (int i = 0; i < plan.Presets.Length; i++)
		{
			cancel.ThrowIfCancellationRequested();
			FactoryPreset preset = plan.Presets[i];
			CapturePlan single = PresetPlan(plan, preset); single.Validate();
			string folder = CaptureSessionStore.ResolveFile(root, "preset-" + SamplerJson.Hash(preset)[..16]); Directory.CreateDirectory(folder);
			string checkpoint = CaptureSessionStore.ResolveFile(root, Path.GetFileName(folder) + "/analysis.json"); CapturePlan? resolved = null;
			// A checkpoint is reused only if its probe hash matches this preset's narrowed plan
			// and its grid-less result hashes to the same discovery request; otherwise it throws
			// rather than mixing scans.
			if (File.Exists(checkpoint))
			{ DiscoveryCheckpoint saved = JsonSerializer.Deserialize<DiscoveryCheckpoint>(File.ReadAllText(checkpoint), SamplerJson.Options) ?? throw new InvalidDataException("Empty discovery checkpoint."); saved.Resolved.Validate(); if (saved.ProbeHash != single.Hash || (saved.Resolved with { Grids = null }).Hash != single.DiscoveryRequest.Hash) throw new InvalidDataException("Discovery checkpoint differs from this scan. Use a fresh folder."); resolved = saved.Resolved; }
			else
			{
				DriveInfo drive = new(Path.GetPathRoot(folder)!); long need = single.Estimate().RequiredFreeBytes;
				// The free-space check is skipped when the drive reports not ready.
				if (drive.IsReady && drive.AvailableFreeSpace < need) throw new IOException($"This preset needs up to {need / 1073741824.0:N2} GiB temporary space; {drive.AvailableFreeSpace / 1073741824.0:N2} GiB free. Completed analyses are retained.");
				using CaptureSessionStore store = new(folder, single);
				Relay relay = new(p => progress?.Report(p with { State = $"Preset {i + 1}/{plan.Presets.Length}: {p.State}" }));
				// The checkpoint is written atomically after resolution and before cleanup, so an
				// interruption during cleanup still resumes from the saved analysis.
				await scheduler.Run(store, midi, audio, relay, null, cancel); resolved = await Task.Run(() => AdaptiveDiscovery.Resolve(store, cancel), cancel); cancel.ThrowIfCancellationRequested(); CaptureSessionStore.AtomicJson(checkpoint, new DiscoveryCheckpoint(single.Hash, resolved));
			}
			// Single() requires exactly one resolved grid per preset.
			Cleanup(folder); grids.Add(resolved!.Grids!.Single());
			progress?.Report(new(i + 1, plan.Presets.Length, "Analysis saved; temporary probes removed · " + preset.Name));
		}
		CapturePlan all = plan.DiscoveryRequest with { Grids = grids.ToArray() }; all.Validate(); return all;
	}
	public static void Cleanup(string folder)
	{
		foreach (string dir in new[] { "takes", "work" }) {
			string full = CaptureSessionStore.ResolveFile(folder, dir);
			if (!Directory.Exists(full)) continue;
			// Only .wav and .json files directly inside takes and work are deleted; other files
			// and subfolders stay.
			foreach (string file in Directory.EnumerateFiles(full)) if (Path.GetExtension(file) is ".wav" or ".json") File.Delete(CaptureSessionStore.ResolveFile(folder, dir + "/" + Path.GetFileName(file)));
		} }
	/// <summary>
	/// Relay adapts a lambda to IProgress so per-preset progress is forwarded with a "Preset i/n"
	/// prefix.
	/// </summary>
	private sealed class Relay(Action<CaptureProgress> report) : IProgress<CaptureProgress> { public void Report(CaptureProgress value) => report(value); }
}
