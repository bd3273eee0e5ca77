using TORLEVEX.Core.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORLEVEX.Core.KeyboardModel;

/// <summary>
/// Verifies whether a parsed set's PCM samples fit a keyboard model's RAM and gives a detailed,
/// honest report of what doesn't fit. RAM figures are the models already documented in
/// <see cref="KeyboardModelRegistry"/>.
/// </summary>
public sealed record ModelFit(
    KeyboardModelProfile Model,
    int? RamMb,
    long PcmBytes,
    long UnusedBytes,
    int CompressedSamples = 0,
    long CompressedBytes = 0)
{
    /// <summary>
    /// A null, zero or negative RamMb all count as unknown. This also keeps FreeMb and UsedPercent
    /// from dividing by zero.
    /// </summary>
    public bool Known => RamMb is > 0;
    /// <summary>
    /// Fits is false whenever the RAM size is unknown, so Fits and Over are then both false rather
    /// than opposites. The int RAM value is multiplied by the long MiB, so the product is computed
    /// in long and a large RamMb cannot overflow.
    /// </summary>
    public bool Fits => Known && PcmBytes <= RamMb!.Value * MiB;
    public bool Over => Known && !Fits;

    /// <summary>True when a set that doesn't fit would fit if the UNUSED samples were removed too, i.e. the problem is
    /// bloat, not necessarily live sounds.</summary>
    public bool FitsWithoutUnused => Known && !Fits && PcmBytes - UnusedBytes <= RamMb!.Value * MiB;
    /// <summary>
    /// This goes negative when the set is over. For example, 64 MB of RAM with 70 MiB of PCM gives
    /// -6.0.
    /// </summary>
    public double FreeMb => Known ? (RamMb!.Value * MiB - PcmBytes) / 1048576.0 : 0;
    /// <summary>
    /// This can exceed 100 when the set does not fit. For example, 96 MiB in 64 MB gives 150.
    /// </summary>
    public double UsedPercent => Known ? PcmBytes * 100.0 / (RamMb!.Value * MiB) : 0;

    /// <summary>True when this set has compressed samples and the chosen model is known to NOT play them: they'd load
    /// and fit, but stay silent.</summary>
    public bool CompressedSilent => CompressedSamples > 0 && Model.PlaysCompressedSamples == false;

    /// <summary>True when this set has compressed samples and it's not yet verified whether the chosen model plays them.</summary>
    public bool CompressedNotVerified => CompressedSamples > 0 && Model.PlaysCompressedSamples == null;

    /// <summary>Fits in RAM AND the model genuinely plays its compressed parts (no silent loss), the cleanest answer for "can I load this here".</summary>
    public bool FitsAndSounds => Fits && !CompressedSilent;

    // --- Decompressed estimate: what RAM would this set need if the model CONVERTS compressed samples on
    //     load (decompresses them into RAM)? Tagged as belgeleme (documented behavior), not measured on a keyboard.

    /// <summary>True when there are compressed samples and this model has a documented convert-on-load behavior, so a
    /// "what if they're converted?" RAM number can be computed.</summary>
    public bool HasDecompressedEstimate => CompressedBytes > 0 && Model.ConvertersDecompressSamples;

    /// <summary>What total PCM the set would need if the model converted its compressed samples on load
    /// (decompresses them) instead of playing them truncated-and-silent: current PCM + the compressed
    /// portion's estimated decompressed size. (An estimate, tagged as belgeleme, not measured on hardware.)</summary>
    public long DecompressedBytes => PcmBytes + CompressedBytes;

    /// <summary>True/false whether that converted (decompressed) size would fit this model's RAM; null when
    /// there's no decompressed estimate or the RAM size is unknown.</summary>
    public bool? FitsDecompressed => HasDecompressedEstimate && Known ? DecompressedBytes <= RamMb!.Value * MiB : null;

    /// <summary>True when the set fits as stored but the converted (decompressed) size would not: it fits only
    /// while its samples stay compressed.</summary>
    public bool FitsOnlyCompressed => Fits && FitsDecompressed == false;

    /// <summary>A friendly sentence for the decompressed estimate: "if converted at load, this set would need about X MB
    /// (fits / exceeds)". Honestly framed as a belgeleme estimate, not a measured number, and only stated when the model
    /// actually converts its compressed samples.</summary>
    public string? DecompressedNote
    {
        get
        {
            if (!HasDecompressedEstimate) return null;
            double mb = DecompressedBytes / 1048576.0;
            if (FitsDecompressed == true)
                return Loc.T("Sıkıştırılmış sample'lar açılırsa: yaklaşık {0:0.0} MB, {1} MB RAM'e sığar. (Tahmin: belgelenen davranışa göre, klavyede ölçülmedi.)", mb, RamMb!.Value);
            // The overshoot is measured in the same binary megabytes as the RAM. For example,
            // about 70.5 MB against 64 MB reports 6.5 MB.
            if (FitsDecompressed == false)
                return Loc.T("Sıkıştırılmış sample'lar açılırsa: yaklaşık {0:0.0} MB, {1} MB RAM'i {2:0.0} MB aşar. (Tahmin: belgelenen davranışa göre, klavyede ölçülmedi.)", mb, RamMb!.Value, mb - RamMb!.Value);
            // This is reached when an estimate exists but the RAM size is unknown, so no fit
            // verdict is possible.
            return Loc.T("Sıkıştırılmış sample'lar açılırsa: yaklaşık {0:0.0} MB. (Tahmin: belgelenen davranışa göre, klavyede ölçülmedi.)", mb);
        }
    }

    /// <summary>A friendly, model-aware sentence about the compressed samples: whether this model leaves them silent
    /// or whether that is not yet verified.</summary>
    public string? CompressedWarning
    {
        get
        {
            if (CompressedSilent)
                return Loc.T("Bu SET'te {0:N0} sıkıştırılmış sample var: {1} bunları yükler ama çalmaz (sessiz kalır).", CompressedSamples, Model.DisplayName);
            if (CompressedNotVerified)
                return Loc.T("Bu SET'te {0:N0} sıkıştırılmış sample var: {1} bunları çalar mı, doğrulanmadı.", CompressedSamples, Model.DisplayName);
            return null;   // plays them, or no compressed samples: no note needed
        }
    }

    private const long MiB = 1024L * 1024L;
}

/// <summary>Builds a fit report for every known model at once.</summary>
public static class SetFit
{
    /// <summary>
    /// When ramOf is null, each profile's DefaultRamMb is used. The same byte and compressed counts
    /// are applied to every profile, giving one entry per registry profile.
    /// </summary>
    public static IReadOnlyList<ModelFit> ForAllModels(long pcmBytes, long unusedBytes, Func<KeyboardModelProfile, int?>? ramOf = null, int compressedSamples = 0, long compressedBytes = 0) =>
        KeyboardModelRegistry.AllProfiles.Select(p => new ModelFit(p, (ramOf ?? (m => m.DefaultRamMb))(p), pcmBytes, unusedBytes, compressedSamples, compressedBytes)).ToList();
}
