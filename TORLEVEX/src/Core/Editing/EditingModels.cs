namespace TORLEVEX.Core.Editing;

/// <summary>EntryBatchChanger worker mode: Copy --> UseNotRecommended off
/// (+ <see cref="EntryBatchCopyOptions.RelativeDestination"/>), Move --> UseInOtherSet off,
/// Delete --> UseDelete.</summary>
public enum EntryBatchMode { Copy, Move, Delete }

/// <summary>EasySet create/add: target position.
/// Folder with files --> folder + Sample folder;
/// folder without files --> Set-up start;
/// new folder + files --> same folder; changing one field syncs the others.</summary>
public enum OutputMode { NewFolder, InPlace }
