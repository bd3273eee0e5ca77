/*
 * Pairs an evidence level with its source text and an optional note.
 */
namespace TORLEVEX.Core.Format
{
    public sealed record EvidenceRef(EvidenceLevel Level, string Source, string Note = "");
}
