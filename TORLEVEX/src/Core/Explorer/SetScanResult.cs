using System.Collections.Generic;

namespace TORLEVEX.Core.Explorer;

/// <summary>
/// Outcome of a bounded read-only SET/SOLMEREX folder scan
/// (<see cref="SetFolderScanner"/>).
/// </summary>
/// <param name="Items">SET/SOLMEREX folders found, in enumeration order.</param>
/// <param name="Truncated">
/// True when a depth/folder/item budget or an I/O error (directory vanished,
/// share dropped mid-scan, permission denied) cut enumeration short — the UI
/// must cap the visible range and explain it instead of claiming completeness.
/// </param>
/// <param name="FoldersVisited">Directories actually enumerated (&lt;= maxFolders).</param>
public sealed record SetScanResult(
    IReadOnlyList<ExplorerItem> Items,
    bool Truncated,
    int FoldersVisited);
