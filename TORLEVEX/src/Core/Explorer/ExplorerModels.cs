namespace TORLEVEX.Core.Explorer;

/// <summary>Workbench file filter and the Property pane's decision
/// source. Card capacity is unrelated: 0.5?4.0 MB cards all use 124
/// decoder slots, while EASY SET-UP Eco has its own 18-slot size in Layout.</summary>
public enum ExplorerFilter { All, FoldersOnly, Sty, Pcg, Pcm, Kmp, Pad, Prf, Other }

/// <summary>
/// Name is the zero value, so an unset sort column sorts by name.
/// </summary>
public enum ExplorerSortColumn { Name, Type, Size, DateModified }

public enum SetFolderKind { Set, Solmerex }

public enum DropActionType { OpenFolder, InspectSty, SelectFile, InvalidOrMissing }
