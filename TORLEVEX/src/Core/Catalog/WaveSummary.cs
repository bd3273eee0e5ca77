namespace TORLEVEX.Core.Catalog;

/// <summary>Waveform summary: per channel and per bucket Min/Max sample. UI gets a few small arrays, no audio
/// device or file is touched while builder is feeding samples.</summary>
public sealed record class WaveSummary(int FirstFrame, int FrameCount, int Channels, short[][] Min, short[][] Max)
{
    /// <summary>
    /// All channels share one bucket count, so the first channel's length is used.
    /// </summary>
    public int Buckets => Min.Length == 0 ? 0 : Min[0].Length;

    /// <remarks>First frame covered by the bucket. Long cast needed:
    /// bucket × frame count can exceed Int32 before dividing.</remarks>
    public long BucketStart(int bucket) => FirstFrame + (long)bucket * FrameCount / Math.Max(1, Buckets);

    /// <summary>Build from whole channels (mono, or left/right interleaved into stereo pairs) for the region
    /// starting at <paramref name="firstFrame"/>.</summary>
    public static WaveSummary Of(short[] left, short[]? right, int firstFrame, int frameCount, int maxBuckets)
    {
        // Whether right is given decides mono or stereo.
        WaveSummaryBuilder acc = new(firstFrame, frameCount, right is null ? 1 : 2, maxBuckets);
        if (right is null)
        {
            // AsSpan throws if firstFrame + frameCount runs past the end of left.
            acc.Add(left.AsSpan(firstFrame, frameCount));
        }
        else
        {
            // The builder expects frame-interleaved samples; 3 frames become L0 R0 L1 R1 L2 R2.
            short[] pair = new short[2 * frameCount];
            for (int i = 0; i < frameCount; i++)
            {
                pair[2 * i] = left[firstFrame + i];
                pair[2 * i + 1] = right[firstFrame + i];
            }
            acc.Add(pair);
        }
        return acc.Build();
    }
}

/// <summary>Accumulates <see cref="WaveSummary"/> over streamed samples, so audio delivered in chunks
/// does not have to be held in one array.</summary>
public sealed class WaveSummaryBuilder
{
    /// <summary>Upper bound on the number of buckets; the UI draws far fewer pixels than this.</summary>
    public const int MaxBuckets = 8192;

    private readonly int _first;
    private readonly int _frames;
    private readonly int _channels;
    private readonly int _buckets;
    private readonly short[][] _min;
    private readonly short[][] _max;
    private long _fed;

    public WaveSummaryBuilder(int firstFrame, int frameCount, int channels, int maxBuckets)
    {
        if (firstFrame < 0 || frameCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameCount));
        }
        if (channels is < 1 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }
        _first = firstFrame;
        _frames = frameCount;
        _channels = channels;
        // Buckets never exceed frameCount, so each bucket receives at least one frame; 100 frames
        // with maxBuckets 8192 gives 100 buckets, and 0 frames gives none.
        _buckets = frameCount == 0 ? 0 : Math.Clamp(maxBuckets, 1, Math.Min(MaxBuckets, frameCount));
        _min = new short[channels][];
        _max = new short[channels][];
        for (int c = 0; c < channels; c++)
        {
            _min[c] = new short[_buckets];
            _max[c] = new short[_buckets];
            // Start values ensure the first sample overwrites both; any bucket still holding min >
            // max was never fed.
            Array.Fill(_min[c], short.MaxValue);
            Array.Fill(_max[c], short.MinValue);
        }
    }

    /// <summary>Number of frames fed so far (extra frames beyond the region are ignored).</summary>
    public long Fed => _fed;

    public void Add(ReadOnlySpan<short> samples)
    {
        // A trailing partial frame, such as a lone left sample in stereo, is dropped.
        int frames = samples.Length / _channels;
        for (int f = 0; f < frames && _fed < _frames; f++)
        {
            // Long math avoids overflow; 50 frames fed of 200 with 100 buckets gives bucket 25,
            // and since _fed < _frames the result stays below _buckets.
            int bucket = (int)(_fed * _buckets / _frames);
            for (int c = 0; c < _channels; c++)
            {
                short s = samples[f * _channels + c];
                if (s < _min[c][bucket])
                {
                    _min[c][bucket] = s;
                }
                if (s > _max[c][bucket])
                {
                    _max[c][bucket] = s;
                }
            }
            _fed++;
        }
    }

    public WaveSummary Build()
    {
        // Buckets that were never fed collapse to zero instead of
        // MinValue/MaxValue, which UI would draw as a needle spike that is not in audio.
        for (int c = 0; c < _channels; c++)
        {
            for (int b = 0; b < _buckets; b++)
            {
                if (_min[c][b] > _max[c][b])
                {
                    _min[c][b] = 0;
                    _max[c][b] = 0;
                }
            }
        }
        // The builder's own arrays are returned, not copies, so a later Add changes this summary.
        return new WaveSummary(_first, _frames, _channels, _min, _max);
    }
}
