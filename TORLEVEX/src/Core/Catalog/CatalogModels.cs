namespace TORLEVEX.Core.Catalog;

/// <summary>Set category isolating EASY SET-UP groups UI-side.</summary>
public enum SetCategory { Style, Performance, Pad, Sound }
public enum SampleType { Normal, Compressed, Locked, NoAudio }
public enum SampleLoopKind { Unknown, WholeSample, Inside, OutOfRange }
/// <summary>
/// NotChecked is the zero value, so an unset status reads as unchecked.
/// </summary>
public enum HealthStatus { NotChecked, Ok, Unknown, Missing }
