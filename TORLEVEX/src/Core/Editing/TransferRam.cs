using TORLEVEX.Core.KeyboardModel;
using TORLEVEX.Core.Localization;

namespace TORLEVEX.Core.Editing;

// Sample RAM guard for transfers.
public static class TransferRam
{
    // newBytes: PCM size to be added to the destination.
    // Result: (message, warn); result null when newBytes <= 0 (no
    // information needed).
    public static (string Text, bool Warn)? Check(ModelFit now, long newBytes)
    {
        if (newBytes <= 0) return null;
        // Known and Over are evaluated on the post-copy total, so the limit covers existing plus
        // new PCM.
        var after = now with { PcmBytes = now.PcmBytes + newBytes };
        // Binary megabytes: 3145728 bytes shows as 3.0 MB.
        double a = now.PcmBytes / 1048576.0, n = newBytes / 1048576.0, t = a + n;
        // With no model chosen, the total is reported without a warning.
        if (!after.Known)
            return (Loc.T("Sample RAM denetlenmedi: kopyadan sonra {0:0.0} MB. Klavye modelini seçin.", t), false);
        double cap = after.RamMb.Value;
        return after.Over
            ? ($"Sample RAM: {a:0.0} MB + {n:0.0} MB = {t:0.0} MB, over the {cap:0} MB of the destination model by {t - cap:0.0} MB (compress samples or send fewer items; the real size depends on the keyboard OS version).", true)
            : ($"Sample RAM after copy: {t:0.0} of {cap:0} MB ({cap - t:0.0} MB free).", false);
    }
}
