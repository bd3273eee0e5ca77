namespace TORLEVEX.App.Audio;

/// <summary>
/// Members are grouped by the section comments into manual-supported and strictly weaker bases; a
/// new member belongs in the group matching its evidence.
/// </summary>
public enum GmBasis
{
    // ── Manual-supported (Korg Manual Appendix 1.1). The strongest
    //    basis there is: Korg's own voice-name assignments.
    /// <summary>Value 14-127 is a documented GM program of that number.</summary>
    Documented,
    /// <summary>Category byte (33-255) with no own value: its first 13
    /// named voices, whose membership is documented (manual PROGRAM CHANGE).
    /// Sound-quality—<c>9_DrumSynth</c> therefore derives to GM 118.</summary>
    DocumentedCategory,
    /// <summary>Program carries its drumset table (Drum Synth/World Percussion).</summary>
    DocumentedKit,
    // ── Strictly weaker bases (classifier, not tables).
    /// <summary>TG300B receives the footer's hint byte as-is: hint = program - 31.
    /// Only the three named identities in <see cref="NativeModelMap"/> count.</summary>
    OtherModelHint,
    /// <summary>Manual list 1/1.2.1: GM 33-127.</summary>
    GenericList,
    /// <summary>
    /// GmProgram and GmKit sit in the weaker group, below the manual-supported bases.
    /// </summary>
    GmProgram,
    GmKit,
    /// <summary>Drum/World sounds: the real observed factory bank uses its native SysEx
    /// program 15-25/120-127 as ordered bank MSB32 + PC. GM132 accounts for
    /// the measured 16th (World Percussion) group; never a Program Change.</summary>
    KitGuessed,
    ProgramGuessed,
    FromName,
    /// <summary>Performance track-role fallback only; never a sound selector.</summary>
    FromTrackRole
}
