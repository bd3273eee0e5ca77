using System.Runtime.CompilerServices;
using TORLEVEX.Core.Sampling;

namespace TORLEVEX.Tests.Sampling;

/// <summary>A temp folder removed after the test.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("torlevex-sampling-").FullName;
    public string Sub(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, recursive: true); } catch (IOException) { } }
}

/// <summary>Capture plans with very short takes, and test audio.</summary>
internal static class SamplingData
{
    public static FactoryPreset Preset(string id, int program, string name = "Piano") =>
        new(id, name, "Piano", 121, 0, program, PresetKind.Melodic, 1);

    /// <summary>A plan whose takes last about half a second each: 50 ms pre-roll and hold, 100 ms of silence ends the release.</summary>
    public static CapturePlan Plan(params FactoryPreset[] presets) => new(
        new SourceIdentity("Pa700", "Standard", "1.00", "test-catalog-v1", "CATALOGHASH", "REVISION", "Dry", "Unity"),
        new CaptureSettings
        {
            Format = new(48000, 16, 2), LowNote = 60, HighNote = 60, ExplicitNotes = [60], Velocities = [100],
            ProgramDelayMs = 50, PreRollMs = 50, HoldMs = 50, PadHoldMs = 50, MinReleaseMs = 0, MaxReleaseMs = 2000,
            SilenceWindowMs = 100, GapMs = 0, Retries = 1
        },
        presets, "loopback:1/2", "loopback-midi");

    /// <summary>Interleaved 16-bit stereo: silence, then a tone, then silence.</summary>
    public static short[] Tone(int rate, double seconds, double silence = 0.1, double level = 0.5)
    {
        int lead = (int)(rate * silence), body = (int)(rate * seconds);
        var pcm = new short[(lead * 2 + body) * 2];
        for (int i = 0; i < body; i++)
            pcm[(lead + i) * 2] = pcm[(lead + i) * 2 + 1] = (short)(level * 32767 * Math.Sin(2 * Math.PI * 440 * i / rate));
        return pcm;
    }

    /// <summary>The recorder stand-in, found from this source file's place in the repository.</summary>
    public static string Recorder([CallerFilePath] string source = "") =>
        System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(source)!, "..", "..", "..", "stubs", "recorder", "recorder"));
}
