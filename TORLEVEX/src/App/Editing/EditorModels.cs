using TORLEVEX.Core.Format.Sound;

namespace TORLEVEX.App.Editing;

/// <summary>One part a render or an editor plays: its bank address, volume and kind.</summary>
/// <param name="Part">The part (channel) number, from 0.</param>
/// <param name="Label">What the part stands for ("track", "program change", "layer").</param>
/// <param name="Drum">True when the part plays a drum kit.</param>
/// <param name="Enabled">False leaves the part out of the preparation.</param>
public sealed record EditorPart(int Part, string Label, int Msb, int Lsb, int Program, int Volume, bool Drum, bool Enabled);

/// <summary>Where an edited sound comes from: a factory sound, or a slot of a SET's bank file.</summary>
/// <param name="Factory">True for a factory sound (read-only).</param>
/// <param name="Model">The keyboard model the sound belongs to (e.g. "PA700").</param>
/// <param name="Category">The kind of item ("Sound", "Drum Kit"…).</param>
/// <param name="File">The bank file that holds the sound.</param>
/// <param name="SetRoot">The SET folder the bank file is in.</param>
/// <param name="Slot">The item slot in the bank file.</param>
public sealed record EditorSource(bool Factory, string Model, string Category, int Msb, int Lsb, string File, string SetRoot, int Slot);

/// <summary>A sound opened for editing: its source, its parsed parameters (null when the layout
/// cannot be read) and the SHA-256 (hex) of the bank file when it was opened.</summary>
public sealed record MixerDocument(EditorSource Source, Pa700SoundParameters? SoundParameters, string SourceHash);
