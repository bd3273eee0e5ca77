namespace TORLEVEX.Core.Sampling;

/// <summary>A frame range over an audio clip.</summary>
public readonly record struct SliceRange(int Start, int End)
{
	/// <summary>Frames covered, <c>End - Start</c>.</summary>
	public int Frames => End - Start;
}
