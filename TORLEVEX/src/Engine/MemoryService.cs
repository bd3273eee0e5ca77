using TORLEVEX.Core.Editing;
using TORLEVEX.Core.KeyboardModel;
using TORLEVEX.Core.SoundMemory;

namespace TORLEVEX.Engine;

/// <summary>What the app's memory tab needs, in one value: the parsed sound memory, the sample
/// compression analysis, the measured set against the current model's user RAM, and the measured
/// set against every model's default RAM (the amount of memory choice).</summary>
public sealed record MemoryView(
    SoundMemoryReport Report,
    SampleCompressPlan Analysis,
    ModelFit? Current,
    IReadOnlyList<ModelFit> AllModels);

public static class MemoryService
{
    /// <summary>Read-only.</summary>
    public static MemoryView Read(OpenedSet set, int? chosenRamMb = null)
    {
        SoundMemoryReport report = set.Memory();
        SampleCompressPlan analysis = SampleCompress.Analyze(set.Root);
        KeyboardModelProfile model = set.Model.Profile;
        // Every model is measured with the same four figures, so the rows compare directly with
        // Current.
        IReadOnlyList<ModelFit> all = SetFit.ForAllModels(
            analysis.PcmBytes, analysis.UnusedBytes,
            compressedSamples: analysis.CompressedSamples, compressedBytes: analysis.CompressedBytes);
        // Current stays null when the set's data names no model, but AllModels is still filled, so
        // the tab can show every model's fit without the set's own.
        ModelFit? current = model is null ? null : new ModelFit(
            model, model.RamMbFor(chosenRamMb), analysis.PcmBytes, analysis.UnusedBytes,
            analysis.CompressedSamples, analysis.CompressedBytes);
        return new MemoryView(report, analysis, current, all);
    }
}
