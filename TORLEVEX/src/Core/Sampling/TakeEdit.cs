using System.Globalization;
using TORLEVEX.Core.Explorer;

namespace TORLEVEX.Core.Sampling;

/// <summary>Pure helpers for capture-mode edit/store/discard: names, summaries, clamping,
/// and slicing.</summary>
public static class TakeEdit
{
	public const string DefaultName = "NEWSample";
	/// <summary>The stored file carries the chosen name, without invalid file-name characters.</summary>
	public static string FileName(string sampleName) { var safe = new string((sampleName ?? "").Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim().TrimEnd('.').Trim(); return (safe.Length == 0 ? DefaultName : safe) + ".wav"; }
	/// <summary>{Freq, SampleSize, Duration, FileSize} for a 16-bit mono/stereo take.</summary>
	public static Info Describe(int rate, bool mono, long frames) { var inv = CultureInfo.InvariantCulture; var dur = rate > 0 ? (frames / (double)rate).ToString("0.##", inv) + " sec" : "-"; long size = RecordedWav.FileSize(frames * (mono ? 1 : 2)); return new(rate.ToString("N0", inv) + " Hz / 16 bits / " + (mono ? "mono" : "stereo"), frames.ToString(inv), dur, ExplorerItem.FormatBytes(size)); }
	/// <summary>
	/// This keeps at least one frame before end. When end is 0 or less, it returns 0.
	/// </summary>
	public static int ClampStart(long start, int end) => (int)Math.Clamp(start, 0, Math.Max(0, end - 1));
	/// <summary>
	/// End lies at least one frame past start but never beyond total. With start 10, end 5 and
	/// total 100, the result is 11.
	/// </summary>
	public static int ClampEnd(long end, int start, int total) => (int)Math.Clamp(end, Math.Min(start + 1, total), total);
	/// <summary>Interleaved-stereo [start,end) as-is, or mono via left+right averaged.
	/// Returns a new array.</summary>
	public static short[] Extract(short[] stereo, int start, int end, bool mono = false)
	{
		ArgumentNullException.ThrowIfNull(stereo);
		// An odd trailing sample is ignored.
		int frames = stereo.Length / 2;
		if (start < 0 || end <= start || end > frames) throw new ArgumentOutOfRangeException(nameof(end), $"The range {start}..{end} does not fit a take of {frames} frames.");
		if (!mono) return stereo.AsSpan(start * 2, (end - start) * 2).ToArray();
		var result = new short[end - start];
		// Summing as int avoids short overflow. For example, 32767 + 32767 gives 65534, and 65534
		// / 2 is 32767; division truncates toward zero.
		for (int i = 0; i < result.Length; i++) result[i] = (short)((stereo[(start + i) * 2] + stereo[(start + i) * 2 + 1]) / 2);
		return result;
	}
	/// <summary>Interleaved frames [startFrame,endFrame) of a take with any channel count, as a new array.</summary>
	public static short[] Trim(short[] samples, int channels, int startFrame, int endFrame) => samples[(startFrame * channels)..(endFrame * channels)];
	public sealed record Info(string Freq, string SampleSize, string Duration, string FileSize);
}
