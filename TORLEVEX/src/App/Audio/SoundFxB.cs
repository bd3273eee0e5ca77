/*
 * Adds a stereo effect return to an interleaved mix buffer. Each channel's delay send passes
 * through saturation, a three-filter tone chain and a feedback delay. That delay output is then
 * scaled and joins the hall send in a pre-delayed reverb of four averaged, damped combs feeding
 * two series allpasses. Left and right keep separate state in two Channel instances, each
 * advancing one sample per Delay and Hall call, and Reset zeroes all of it.
 */
using System;

namespace TORLEVEX.App.Audio;

/// <summary>
/// A stereo effect bank: a driven, tone-shaped scattering delay (low shelf, mid boost,
/// a deep cut at 11 kHz) whose output also feeds a pre-delayed Schroeder hall of four
/// combs into two allpasses.
/// </summary>
sealed class SoundFxB
{
    /// <summary>
    /// All delay lengths and filter angles are in samples at this rate; the tap constants are its
    /// multiples, e.g. 0.35 × 44100 = 15435.
    /// </summary>
    public const int Rate = 44100;

    const int Tap1 = 15435;        // 350 ms
    const int Tap2 = 22050;        // 500 ms
    const int PreDelay = 2646;     // 60 ms
    const float ToHall = 0.5511811f;

    readonly Channel _left = new();
    readonly Channel _right = new();

    /// <summary>
    /// Buffers are interleaved left/right, so each must hold at least 2 × frames floats; the effect
    /// is added onto dry in place rather than replacing it.
    /// </summary>
    public void Add(float[] dry, float[] hallSend, float[] delaySend, int frames)
    {
        for (var i = 0; i < frames; i++)
        {
            var at = i * 2;
            var leftAdd = _left.Delay(delaySend[at]);
            var rightAdd = _right.Delay(delaySend[at + 1]);
            // Delay runs before Hall so this sample's echo already enters the hall together with
            // the hall send.
            var leftReverb = _left.Hall(hallSend[at] + leftAdd * ToHall);
            var rightReverb = _right.Hall(hallSend[at + 1] + rightAdd * ToHall);

            dry[at] += leftAdd + leftReverb;
            dry[at + 1] += rightAdd + rightReverb;
        }
    }

    public void Reset()
    {
        _left.Clear();
        _right.Clear();
    }

    /// <summary>One channel: its own delay and comb state.</summary>
    sealed class Channel
    {
        readonly Biquad _low = Biquad.LowShelf(500, 4);
        readonly Biquad _mid1 = Biquad.Peak(2400, 1, 7);
        readonly Biquad _mid2 = Biquad.Peak(11000, 5, -18);

        // a 500 ms scattering delay line, a 60 ms pre-delay,
        // four parallel combs into two allpasses
        readonly float[] _delay = new float[Tap2 + 8];
        /// <summary>
        /// Like _delay, this buffer is eight slots longer than its longest read, so Read's single
        /// wrap lands in range: with position 0, reading 2646 back gives index 8 of 2654.
        /// </summary>
        readonly float[] _pre = new float[PreDelay + 8];
        readonly Comb[] _combs =
        [
            new(1557, 3.2), new(1733, 3.2), new(1987, 3.2), new(2161, 3.2),
        ];
        readonly Allpass _a1 = new(225), _a2 = new(341);
        int _delayAt, _preAt;
        float _damp;

        /// <summary>
        /// Example: input 0.1 × 8.888 ≈ 0.889, tanh ≈ 0.711, × 0.14 ≈ 0.0995; the drive bounds the
        /// tone chain's input to ±0.14 however loud the send is.
        /// </summary>
        public float Delay(float input)
        {
            // the tone chain
            var driven = (float)Math.Tanh(input * 8.888f) * 0.14f;
            var toned = _mid2.Process(_mid1.Process(_low.Process(driven)));

            // the scattering delay: reads from 350 and 500 ms back
            var first = Read(_delay, _delayAt, Tap1) * 0.04f;
            var second = Read(_delay, _delayAt, Tap2);
            _damp += (second - _damp) * 0.26f; // the "filter" in the feedback path
            // Only the smoothed 500 ms tap, scaled by 0.28, is fed back, so each repeat loses
            // level and highs.
            Write(_delay, ref _delayAt, toned + _damp * 0.28f);

            // Mix: 24% taps plus 76% toned signal, scaled by 0.93, plus 7% of the raw undriven
            // input.
            return ((first + second) * 0.24f + toned * 0.76f) * 0.93f + input * 0.07f;
        }

        public float Hall(float input)
        {
            var delayed = Read(_pre, _preAt, PreDelay);
            Write(_pre, ref _preAt, input);
            // Reading before writing gives exactly 60 ms of pre-delay, and 80% of the source is
            // that delayed copy.
            var source = input * 0.2f + delayed * 0.8f;

            var sum = 0f;
            for (var c = 0; c < _combs.Length; c++)
                sum += _combs[c].Process(source, 0.15f);
            // Dividing by the comb count averages the four combs before the allpasses diffuse them
            // in series.
            sum = _a2.Process(_a1.Process(sum / _combs.Length));

            // Only 20% of the result is diffused reverb; the rest is the pre-delayed source.
            return sum * 0.2f + source * 0.8f;
        }

        public void Clear()
        {
            _low.Clear();
            _mid1.Clear();
            _mid2.Clear();

            Array.Clear(_delay);
            Array.Clear(_pre);
            // Positions return to zero along with the buffers, so the next call starts from
            // silence.
            _delayAt = _preAt = 0;
            _damp = 0f;

            for (var c = 0; c < _combs.Length; c++)
                _combs[c].Clear();

            _a1.Clear();
            _a2.Clear();
        }

        /// <summary>
        /// Requires ago ≤ buffer.Length, since adding the length once is the only wrap applied.
        /// </summary>
        static float Read(float[] buffer, int at, int ago)
        {
            var index = at - ago;
            if (index < 0)
                index += buffer.Length;
            return buffer[index];
        }

        static void Write(float[] buffer, ref int at, float value)
        {
            buffer[at] = value;
            if (++at == buffer.Length)
                at = 0;
        }
    }

    /// <summary>One RBJ audio-EQ biquad in direct form I.</summary>
    sealed class Biquad
    {
        public static Biquad LowShelf(float hz, float db)
        {
            // RBJ amplitude is 10^(dB/40), the square root of the linear gain; +4 dB gives about
            // 1.259.
            var amplitude = Math.Pow(10, db / 40.0);
            var angle = 2 * Math.PI * hz / Rate;
            var cos = Math.Cos(angle);
            // The zero factor reduces the root to √2, the RBJ case of a shelf slope of one.
            var alpha = Math.Sin(angle) / 2 * Math.Sqrt((amplitude + 1 / amplitude) * 0 + 2);
            var b0 = amplitude * (amplitude + 1 - (amplitude - 1) * cos + 2 * Math.Sqrt(amplitude) * alpha);
            var b1 = 2 * amplitude * (amplitude - 1 - (amplitude + 1) * cos);
            var b2 = amplitude * (amplitude + 1 - (amplitude - 1) * cos - 2 * Math.Sqrt(amplitude) * alpha);
            var a0 = amplitude + 1 + (amplitude - 1) * cos + 2 * Math.Sqrt(amplitude) * alpha;
            var a1 = -2 * (amplitude - 1 + (amplitude + 1) * cos);
            var a2 = amplitude + 1 + (amplitude - 1) * cos - 2 * Math.Sqrt(amplitude) * alpha;
            // Every coefficient is divided by a0 so Process can treat a0 as 1 and subtract the
            // stored a1 and a2 terms.
            return new Biquad((float)(b0 / a0), (float)(b1 / a0), (float)(b2 / a0), (float)(a1 / a0), (float)(a2 / a0));
        }

        public static Biquad Peak(float hz, float q, float db)
        {
            var amplitude = Math.Pow(10, db / 40.0);
            var angle = 2 * Math.PI * hz / Rate;
            var cos = Math.Cos(angle);
            // A higher q narrows the band: the 11 kHz cut uses q 5, the 2.4 kHz boost q 1.
            var alpha = Math.Sin(angle) / (2 * q);
            var b0 = 1 + alpha * amplitude;
            var b1 = -2 * cos;
            var b2 = 1 - alpha * amplitude;
            var a0 = 1 + alpha / amplitude;
            var a1 = -2 * cos;
            var a2 = 1 - alpha / amplitude;
            return new Biquad((float)(b0 / a0), (float)(b1 / a0), (float)(b2 / a0), (float)(a1 / a0), (float)(a2 / a0));
        }

        readonly float _b0, _b1, _b2, _a1, _a2;
        float _x1, _x2, _y1, _y2;

        Biquad(float b0, float b1, float b2, float a1, float a2)
        {
            _b0 = b0;
            _b1 = b1;
            _b2 = b2;
            _a1 = a1;
            _a2 = a2;
        }

        public float Process(float x)
        {
            var y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            (_x2, _x1) = (_x1, x);
            (_y2, _y1) = (_y1, y);
            return y;
        }

        public void Clear() => _x1 = _x2 = _y1 = _y2 = 0;
    }

    /// <summary>A feedback comb, its decay set by RT60.</summary>
    sealed class Comb(int length, double seconds)
    {
        readonly float[] _buf = new float[length];
        /// <summary>
        /// Feedback is 10^(−3·loopSeconds/RT60), a 60 dB fall over the given seconds; 1557 samples
        /// ≈ 35.3 ms gives about 0.927 at 3.2 s.
        /// </summary>
        readonly float _feedback = (float)Math.Pow(10, -3.0 * (length / (double)Rate) / seconds);
        int _at;
        float _filter;

        public float Process(float input, float damp)
        {
            var output = _buf[_at];
            // A one-pole lowpass in the loop where damp weights the previous state, so 0.15 keeps
            // 85% of the fresh output.
            _filter = output * (1 - damp) + _filter * damp;
            _buf[_at] = input + _filter * _feedback;
            if (++_at == _buf.Length)
                _at = 0;
            return output;
        }

        public void Clear()
        {
            Array.Clear(_buf);
            _at = 0;
            _filter = 0;
        }
    }

    /// <summary>Schroeder allpass.</summary>
    sealed class Allpass(int length)
    {
        readonly float[] _buf = new float[length];
        int _at;

        public float Process(float input)
        {
            var buffered = _buf[_at];
            // With the fixed gain of 0.5, the output subtracts half the input and the stored value
            // adds half the delayed one, the standard Schroeder allpass form.
            var output = buffered - input * 0.5f;
            _buf[_at] = input + buffered * 0.5f;
            if (++_at == _buf.Length)
                _at = 0;
            return output;
        }

        public void Clear()
        {
            Array.Clear(_buf);
            _at = 0;
        }
    }
}
