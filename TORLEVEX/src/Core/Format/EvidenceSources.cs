/*
 * String constants that record where each format finding is documented, as document paths with
 * section or experiment tags; some combine several sources separated by semicolons or commas.
 */
using System.Diagnostics.CodeAnalysis;

namespace TORLEVEX.Core.Format;

public static class EvidenceSources
{
    public const string KorfContainer = "Docs/SET_KORF_CONTAINER_INVENTORY.md; Docs/KORF_REBUILD_ROUNDTRIP_TEST.md";
    public const string KorfIndex = "Docs/KORF_INDEX_BLOCK_0x1C.md";
    public const string Oc31 = "Docs/OC31_DECODER_AND_STYLE_SOUNDS.md §3";
    public const string StyleTracks = "Docs/OC31_DECODER_AND_STYLE_SOUNDS.md §4, §6 (correction)";
    public const string UserBanksPa800 = "Docs/OC31_DECODER_AND_STYLE_SOUNDS.md §5";
    /// <summary>
    /// This constant also names a regression script next to the notebook entries.
    /// </summary>
    public const string PcgToKmp = "Docs/RESEARCH_NOTEBOOK.md EXP-01, EXP-01b; Research/scripts/regress_pcg_kmp.ps1";
    public const string KmpZones = "Docs/RESEARCH_NOTEBOOK.md EXP-01c";
}
