namespace TORLEVEX.App.Audio;

/// <summary>
/// The master reverb and master chorus applied over the summed output: a Freeverb-style chain of
/// parallel combs and an allpass per channel, with a short modulated delay as the chorus in front
/// of it.
/// </summary>
internal sealed class MasterHall
{
    /// <summary>Master reverb send, 0..1.</summary>
    public float ReverbSend { get; set; } = 20f / 127f;

    /// <summary>Master chorus send, 0..1.</summary>
    public float ChorusSend { get; set; }

    // The comb lengths are at 44.1 kHz.
    private const float CombFeedback = 0.62f;
    private const float CombDamping = 0.12f;
    /// <summary>
    /// The right combs are 23 samples longer than the left, so the two channels' tails differ.
    /// </summary>
    private const float Spread = 23;

    // One-pole high-pass ahead of the reverb send in AddFrom.
    private const float Hipass = 0.9715f;

    /// <summary>
    /// The combs are summed and then divided by their count, so adding a comb does not raise the
    /// level. 1116 samples is about 25.3 ms.
    /// </summary>
    private readonly Comb[] _left = new Comb[]
    {
        new(1116), new(1188), new(1277), new(1356),
    };
    private readonly Comb[] _right = new Comb[]
    {
        new(1116 + (int)Spread), new(1188 + (int)Spread), new(1277 + (int)Spread), new(1356 + (int)Spread),
    };
    private readonly Allpass _al = new(225);
    private readonly Allpass _ar = new(341);

    // The master chorus: a short modulated delay (a 0.8 Hz sweep of 18 +/- 4 ms).
    private readonly float[] _chorus = new float[4410];
    private int _chorusAt;
    private double _chorusPhase;
    /// <summary>
    /// This is the phase step per frame for a 0.8 Hz sweep.
    /// </summary>
    private const double ChorusRate = 2 * Math.PI / 44100 * 0.8;

    private float _hpInL;
    private float _hpOutL;
    private float _hpInR;
    private float _hpOutR;

    /// <summary>
    /// Adds the hall of a separate reverb send bus to the dry buffer. The send is high-passed first.
    /// </summary>
    public void AddFrom(float[] dry, float[] send, int frames)
    {
        for (var f = 0; f < frames; f++)
        {
            var i = f * 2;
            var inL = Highpass(send[i], ref _hpInL, ref _hpOutL);
            var inR = Highpass(send[i + 1], ref _hpInR, ref _hpOutR);

            float wetL = 0, wetR = 0;
            for (var c = 0; c < _left.Length; c++)
            {
                wetL += _left[c].Process(inL, CombFeedback, CombDamping);
                wetR += _right[c].Process(inR, CombFeedback, CombDamping);
            }
            dry[i] += _al.Process(wetL / _left.Length);
            dry[i + 1] += _ar.Process(wetR / _right.Length);
        }
    }

    /// <summary>
    /// Adds the chorused copy of a separate chorus send bus to the dry buffer.
    /// </summary>
    public void AddChorus(float[] dry, float[] send, int frames)
    {
        for (var f = 0; f < frames; f++)
        {
            var i = f * 2;
            // The write comes before the read, but the tap is at least 14 ms back, so the sample
            // just written is never read.
            _chorus[_chorusAt] = send[i];
            _chorus[_chorusAt + 1] = send[i + 1];
            _chorusPhase += ChorusRate;
            var modMs = 18 + (Math.Sin(_chorusPhase) * 4);
            var tap = (int)(modMs / 1000 * 44100);
            // The tap is doubled for interleaved stereo. At most 1940 floats back, one wrap is
            // enough. _chorusAt stays even, so readAt + 1 stays in range.
            var readAt = _chorusAt - (tap * 2);
            var len = _chorus.Length;
            if (readAt < 0)
            {
                readAt += len;
            }
            dry[i] += _chorus[readAt];
            dry[i + 1] += _chorus[readAt + 1];
            _chorusAt += 2;
            if (_chorusAt >= len)
            {
                _chorusAt = 0;
            }
        }
    }

    /// <summary>
    /// Adds the chorus and the hall to the buffer in place. Does nothing when both sends are off.
    /// </summary>
    public void Process(float[] buffer, int frames)
    {
        var send = ReverbSend;
        var chorus = ChorusSend;
        // The sends are read once per block, so a change made mid-block applies from the next
        // block.
        if (send <= 0f && chorus <= 0f)
        {
            return;
        }

        for (var f = 0; f < frames; f++)
        {
            var i = f * 2;
            var dryL = buffer[i];
            var dryR = buffer[i + 1];

            if (chorus > 0f)
            {
                _chorus[_chorusAt] = dryL;
                _chorus[_chorusAt + 1] = dryR;
                _chorusPhase += ChorusRate;
                var modMs = 18 + (Math.Sin(_chorusPhase) * 4);
                var tap = (int)(modMs / 1000 * 44100);
                var readAt = _chorusAt - (tap * 2);
                var len = _chorus.Length;
                if (readAt < 0)
                {
                    readAt += len;
                }
                var sendL = _chorus[readAt];
                var sendR = _chorus[readAt + 1];
                // Blend toward the chorused signal by its send.
                dryL += (sendL - dryL) * chorus;
                dryR += (sendR - dryR) * chorus;
                _chorusAt += 2;
                if (_chorusAt >= len)
                {
                    _chorusAt = 0;
                }
            }

            if (send > 0f)
            {
                float wetL = 0, wetR = 0;
                for (var c = 0; c < _left.Length; c++)
                {
                    // The reverb is fed the chorused signal, which puts the chorus in front of the
                    // hall.
                    wetL += _left[c].Process(dryL, CombFeedback, CombDamping);
                    wetR += _right[c].Process(dryR, CombFeedback, CombDamping);
                }
                wetL = _al.Process(wetL / _left.Length);
                wetR = _ar.Process(wetR / _right.Length);

                // The dry level stays at full, and only the wet part scales with the send.
                dryL += wetL * send;
                dryR += wetR * send;
            }

            buffer[i] = dryL;
            buffer[i + 1] = dryR;
        }
    }

    /// <summary>Clears the tails, so an old tail is not replayed through a new send.</summary>
    public void Reset()
    {
        foreach (var comb in _left)
        {
            comb.Clear();
        }
        foreach (var comb in _right)
        {
            comb.Clear();
        }
        _al.Clear();
        _ar.Clear();
        Array.Clear(_chorus);
        _chorusAt = 0;
        _chorusPhase = 0;
        // The high-pass memory is cleared too, so a stale input step does not click on the next
        // send.
        _hpInL = _hpOutL = _hpInR = _hpOutR = 0f;
    }

    private static float Highpass(float sample, ref float previous, ref float output)
    {
        // This computes y = a * (y_prev + x - x_prev). A step from 0 to 1 gives 0.9715, then about
        // 0.944, decaying toward 0, so a constant offset is removed.
        output = Hipass * (output + sample - previous);
        previous = sample;
        return output;
    }

    // Freeverb's comb: a delay line with one-pole low-pass feedback (the room "floor").
    private sealed class Comb
    {
        private readonly float[] _buf;
        private int _at;
        private float _filter;

        public Comb(int length) => _buf = new float[length];

        public float Process(float input, float feedback, float damp)
        {
            var output = _buf[_at];
            // This is a one-pole low-pass in the feedback: 88% new output and 12% previous, which
            // dulls each repeat.
            _filter = (output * (1 - damp)) + (_filter * damp);
            _buf[_at] = input + (_filter * feedback);
            if (++_at == _buf.Length)
            {
                _at = 0;
            }
            return output;
        }

        public void Clear()
        {
            Array.Clear(_buf);
            _at = 0;
            _filter = 0;
        }
    }

    // Freeverb's allpass: diffuses the echoes without colouring them.
    private sealed class Allpass
    {
        private readonly float[] _buf;
        private int _at;

        public Allpass(int length) => _buf = new float[length];

        public float Process(float input)
        {
            var buffered = _buf[_at];
            // With a fixed gain of 0.5, this passes every frequency at equal level and smears the
            // timing.
            var output = buffered - (input * 0.5f);
            _buf[_at] = input + (buffered * 0.5f);
            if (++_at == _buf.Length)
            {
                _at = 0;
            }
            return output;
        }

        public void Clear()
        {
            Array.Clear(_buf);
            _at = 0;
        }
    }
}
