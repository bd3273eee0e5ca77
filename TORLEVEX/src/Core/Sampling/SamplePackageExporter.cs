/*
 * Builds a self-contained sample package in a new folder outside the capture session from a
 * library whose plan hash matches the store. Each mapped take is copied, or dithered down to
 * 16-bit when `pcm16` is set and the master is 24-bit. Each copy is checked against its recorded
 * checksum and format. Then mapping.json, one SFZ per preset and a README are written. Everything
 * goes into a uniquely named staging folder, which is moved onto the destination only after every
 * step and a last cancellation check pass.
 */
using System.Globalization;
using System.Text;
namespace TORLEVEX.Core.Sampling;
public static class SamplePackageExporter
{
	public static void Export(CaptureSessionStore store, SampleLibrary library, string destination, bool pcm16, CancellationToken cancel)
	{
		if (library.PlanHash != store.PlanHash || library.Regions.Length == 0) throw new InvalidDataException("No compatible mapped takes.");
		string output = Path.GetFullPath(destination);
		if (Directory.Exists(output) || File.Exists(output)) throw new IOException("Export requires a new folder.");
		// The trailing separator makes this a folder-prefix test, so a sibling such as "root2"
		// next to "root" is not rejected; the comparison ignores case.
		string forbidden = store.Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		if (output.StartsWith(forbidden, StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose an export folder outside the master session.");
		// Staging sits beside the destination, so the final Directory.Move stays on the same
		// volume; a failure leaves the destination path unused.
		string staging = output + ".staging-" + Guid.NewGuid().ToString("N");
		Directory.CreateDirectory(Path.Combine(staging, "samples"));
		List<SampleRegion> regions = [];
		try
		{
			foreach (SampleRegion region in library.Regions)
			{
				cancel.ThrowIfCancellationRequested();
				string source = CaptureSessionStore.ResolveFile(store.Root, region.File);
				if (pcm16 && (region.Format.SampleRate > 48000 || PcmWave.Inspect(source).Frames > 1048576))
					throw new InvalidDataException(region.Preset.Name + ": the Pa700 WAV import copy exceeds 48 kHz or 1,048,576 frames. Export masters instead or create a shorter compatible recording; no silent truncation/resampling is applied.");
				// The source is hashed again and compared with the hash stored at mapping time, so
				// the export never ships a file that differs from what was analysed.
				if (CaptureSessionStore.Checksum(source) != region.Sha256) throw new InvalidDataException("A source WAV changed during export.");
				string relative = "samples/" + region.TakeId + ".wav", target = Path.Combine(staging, relative);
				CaptureFormat format = region.Format;
				if (pcm16 && format.Bits == 24)
				{
					format = format with { Bits = 16 };
					using PcmWaveWriter writer = new(target, format, -100);
					// A fixed seed makes the dither noise, and so the exported bytes, the same on
					// every run.
					Random rng = new(20545);
					foreach (float[] block in PcmWave.ReadBlocks(source))
					{
						cancel.ThrowIfCancellationRequested();
						for (int i = 0; i < block.Length; i++)
							block[i] = (float)Math.Clamp(block[i] + (rng.NextDouble() - rng.NextDouble()) / 32768.0, -1, 32767.0 / 32768.0);
						writer.Write(block);
					}
				}
				else File.Copy(source, target);
				// Reading the written file back checks that its header matches the intended
				// format, 16-bit for converted takes and unchanged for copies.
				if (PcmWave.Inspect(target).Format != format) throw new InvalidDataException("Export verification failed.");
				// Exported regions point at the package-relative path and carry the new format and
				// the checksum of the exported file, not of the master.
				regions.Add(region with { File = relative, Format = format, Sha256 = CaptureSessionStore.Checksum(target) });
			}
			SampleLibrary exportedLibrary = library with { Regions = regions.ToArray() };
			CaptureSessionStore.AtomicJson(Path.Combine(staging, "mapping.json"), exportedLibrary);
			foreach (var group in exportedLibrary.Regions.GroupBy(r => r.Preset.Id))
			{
				StringBuilder sfz = new("// Generated captured-preset mapping. Original KORG synthesis/articulations are not reconstructed.\n");
				foreach (SampleRegion region in group.Where(r => !r.Silent))
				{
					// The sequence length comes from the highest repetition among regions sharing
					// root and low velocity, silent ones included; repetitions 0, 1, 2 give
					// seq_length=3, and repetition 1 gets seq_position=2.
					int sequence = group.Where(x => x.Root == region.Root && x.LowVelocity == region.LowVelocity).Max(x => x.Repetition) + 1;
					// The curve is sampled at each stored point plus velocities 1 and 127,
					// deduplicated and sorted. G17 with invariant culture keeps full precision and
					// a dot decimal separator.
					string velocityCurve = region.GainCurve == null ? "amp_veltrack=0" : "amp_veltrack=100 " + string.Join(' ', region.GainCurve.Select(p => p.Velocity).Append(1).Append(127).Distinct().Order().Select(v => $"amp_velcurve_{v}={VelocityGain.At(region.GainCurve, v).ToString("G17", CultureInfo.InvariantCulture)}"));
					// End and loop end are written minus one, because the stored values are
					// exclusive while SFZ takes the last frame.
					sfz.AppendLine($"<region> sample={region.File} pitch_keycenter={region.Root} lokey={region.LowKey} hikey={region.HighKey} lovel={region.LowVelocity} hivel={region.HighVelocity} {velocityCurve} offset={region.StartFrame} end={region.EndFrame - 1} seq_length={sequence} seq_position={region.Repetition + 1}" + (region.LoopStart >= 0 ? $" loop_mode=loop_sustain loop_start={region.LoopStart} loop_end={region.LoopEnd - 1}" : region.Preset.OneShot ? " loop_mode=one_shot" : " loop_mode=no_loop"));
				}
				// The SFZ name is the first take's id up to its first "-n".
				File.WriteAllText(Path.Combine(staging, group.First().TakeId.Split("-n")[0] + ".sfz"), sfz.ToString());
			}
			File.WriteAllText(Path.Combine(staging, "README.txt"), "Captured presets: WAV masters/derivatives + generated mapping + SFZ for PC samplers.\nThis is NOT a native KORG SET/SOLMEREX. SFZ is not a Pa700 import format.\n" + (pcm16 ? "16-bit WAV copies can be imported individually in the Pa700 sampling editor (verify rate and sample-length limits). Construct multisamples/Sounds on the keyboard and save there.\n" : "24-bit masters may require 16-bit conversion before keyboard import.\n") + "Mapping and loops describe sampled output, not the source ROM. Silent and incomplete captures need review.\n" + string.Join('\n', library.Warnings));
			cancel.ThrowIfCancellationRequested();
			Directory.Move(staging, output);
		}
		catch
		{
			// Keep a clearly incomplete receipt for immediate cleanup/diagnosis.
			File.WriteAllText(Path.Combine(staging, "INCOMPLETE.txt"), "Export did not complete. This staging folder is not a published library.");
			throw;
		}
	}
}
