namespace TORLEVEX.App.Audio;

/// <summary>Seam-free stereo loops.</summary>
public static class StereoLoop
{
    /// <summary>Duration of the crossfade, in frames: five milliseconds, capped at
    /// a quarter of the loop length.</summary>
    public static int FadeFrames(int start, int end, int rate)
        => Math.Max(0, Math.Min(rate / 200, (end - start) / 4));

    /// <summary>Blend the loop's head into its tail so the boundary is continuous:
    /// the frames before LOOP END are mixed with the frames at LOOP START, fading
    /// toward them as they approach the end. After playback wraps, the waveform
    /// then reads as a continuation of the loop start. Returns the number of frames
    /// changed (0 when the loop is too short to fade).</summary>
    public static int BlendEnd(short[] left, short[] right, int start, int end, int rate)
    {
        // Both channels must reach end, and the loop must be at least one frame long.
        if (start < 0 || end > left.Length || end > right.Length || end <= start)
            throw new ArgumentException("Invalid stereo loop bounds.");
        // At 44100 Hz the fade is 220 frames, but a 400-frame loop caps it at 100. A loop under 4
        // frames gives 0, and nothing changes.
        int fade = FadeFrames(start, end, rate);
        // The quarter cap keeps head and tail apart, so no head frame read here has already been
        // rewritten.
        for (int i = 0; i < fade; i++)
        {
            // At t = 1 the last tail frame becomes the head frame at start + fade − 1.
            double t = (i + 1.0) / fade;                 // 0 → 1 toward the end of the tail
            // Two shorts blended with weights that sum to 1 stay within short range, so the cast
            // cannot overflow.
            left[end - fade + i] = (short)Math.Round(
                left[end - fade + i] * (1 - t) + left[start + i] * t);
            right[end - fade + i] = (short)Math.Round(
                right[end - fade + i] * (1 - t) + right[start + i] * t);
        }
        return fade;
    }
}
