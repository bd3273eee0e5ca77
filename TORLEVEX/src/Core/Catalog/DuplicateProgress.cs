namespace TORLEVEX.Core.Catalog;

// Phase-2 byte-reading progress: entries processed out of the total.
public sealed record DuplicateProgress(int Done, int Total);
