namespace DradaVo.Core.Realtime;

/// <summary>
/// Stateful windowed-sinc sample-rate converter. Conversion state carries across chunks, so
/// consecutive calls continue one filtered signal instead of restarting at every chunk
/// boundary. Uses a fixed 95-tap Hamming-windowed sinc kernel per phase, normalised to unit
/// DC gain.
/// Not thread-safe: callers must serialise all Process calls.
/// </summary>
internal sealed class StreamResampler
{
    // Number of filter taps; Delay is the centre tap.
    private const int TapCount = 95;
    /// <summary>
    /// Centre tap index: 95 / 2 = 47.
    /// </summary>
    private const int Delay = TapCount / 2;

    private readonly int _srcRate;
    private readonly int _dstRate;
    // Both rates divided by their GCD: source samples advanced per step and the number of
    // distinct kernel phases
    private readonly int _sourceStep;
    private readonly int _phaseCount;
    // Integer source-per-output ratio when srcRate is a multiple of dstRate; otherwise 1
    private readonly int _decimation;
    // One kernel per phase, normalised to unit DC gain
    private readonly double[][] _kernels;
    private readonly float[] _history = new float[TapCount];
    private long _inputFrames;
    private bool _initialized;

    public StreamResampler(int srcRate, int dstRate)
    {
        if (srcRate <= 0) throw new ArgumentOutOfRangeException(nameof(srcRate));
        if (dstRate <= 0) throw new ArgumentOutOfRangeException(nameof(dstRate));

        _srcRate = srcRate;
        _dstRate = dstRate;
        var gcd = GreatestCommonDivisor(srcRate, dstRate);
        _sourceStep = srcRate / gcd;
        _phaseCount = dstRate / gcd;
        // Example 48000 -> 16000: gcd 16000, _sourceStep 3, _phaseCount 1, _decimation 3, one
        // kernel. Example 44100 -> 16000: gcd 100, _sourceStep 441, _phaseCount 160 kernels,
        // _decimation 1.
        _decimation = srcRate % dstRate == 0 ? srcRate / dstRate : 1;
        _kernels = new double[_phaseCount][];

        // Cutoff at 0.45 of the lower rate, in cycles per source sample
        var cutoff = 0.45 * System.Math.Min(srcRate, dstRate) / srcRate;
        // Cutoff example for 48000 -> 16000: 0.45 * 16000 / 48000 = 0.15 cycles per source sample.
        for (var p = 0; p < _phaseCount; p++)
            _kernels[p] = CreateKernel(cutoff, (double)p / _phaseCount);
    }

    /// <summary>
    /// Converts a chunk of source audio. Consecutive calls continue the same filtered signal
    /// as one long sample stream.
    /// </summary>
    public float[] Process(ReadOnlySpan<float> src)
    {
        // An empty chunk leaves history and the frame count untouched, so the first real chunk
        // still seeds the history.
        if (src.IsEmpty) return Array.Empty<float>();
        // Equal rates are copied through without touching filter state.
        if (_srcRate == _dstRate) return src.ToArray();

        if (!_initialized)
        {
            // Pre-stream history is the first sample repeated, so the filter starts continuous
            // with the signal instead of ramping up from zero
            Array.Fill(_history, src[0]);
            _initialized = true;
        }

        // int64 intermediate: positions may exceed int.MaxValue. Output-grid points are numbered
        // from the stream's start; the count is the number of them from this chunk's start to its
        // end, so none falls between chunks.
        var firstGridPoint = (_inputFrames * _phaseCount + _sourceStep - 1) / _sourceStep;
        var endGridPoint = ((_inputFrames + src.Length) * _phaseCount + _sourceStep - 1) / _sourceStep;
        var outputCount = (int)(endGridPoint - firstGridPoint);
        var output = new float[outputCount];
        // Positions are in units of 1/_phaseCount source sample. The value is the first
        // output-grid point at or after this chunk's start. Example at 48000 -> 16000 with 481
        // frames consumed: ceil(481 / 3) * 3 = 483, which gives offset 2 into the chunk.
        var firstOutputPos = firstGridPoint * _sourceStep;
        for (var m = 0; m < outputCount; m++)
        {
            var firstOffset = (int)(firstOutputPos / _phaseCount - _inputFrames);
            var kernel = _kernels[firstOutputPos % _phaseCount];
            var local = src[firstOffset];
            // Sum written as local + Σ kernel[n] * (source - local) so the terms are small
            // deviations rather than large cancelling values
            var sum = (double)local;
            // Together the two loops visit every tap from 0 to 94 exactly once, so _decimation
            // changes only the summation order, not which taps are used.
            for (var start = 0; start < _decimation; start++)
            {
                for (var n = start; n < TapCount; n += _decimation)
                {
                    var index = firstOffset - n;
                    // A negative index reaches back into the previous chunk. _history ends with
                    // the newest earlier sample, so -1 reads _history[94].
                    var source = index >= 0 ? src[index] : _history[TapCount + index];
                    sum += kernel[n] * (source - (double)local);
                }
            }
            output[m] = (float)sum;
            firstOutputPos += _sourceStep;
        }

        if (src.Length >= TapCount)
            src.Slice(src.Length - TapCount).CopyTo(_history);
        else
        {
            // A chunk shorter than the tap count shifts the older history left and appends the new
            // samples, so the last 95 input samples are always kept.
            Array.Copy(_history, src.Length, _history, 0, TapCount - src.Length);
            src.CopyTo(_history.AsSpan(TapCount - src.Length));
        }
        _inputFrames += src.Length;
        return output;
    }

    /// <summary>
    /// Taps[n] = sinc(cutoff * (n + fraction - delay)) * Hamming window, normalised to
    /// exact unit gain.
    /// </summary>
    private static double[] CreateKernel(double cutoff, double fraction)
    {
        var kernel = new double[TapCount];
        var sum = 0.0;
        for (var n = 0; n < TapCount; n++)
        {
            var delta = n + fraction - Delay;
            var sinc = delta == 0.0 ? 2.0 * cutoff : System.Math.Sin(2 * System.Math.PI * cutoff * delta)
                / (System.Math.PI * delta);
            // 94 is TapCount - 1, so the window spans the taps end to end. It has to change
            // together with TapCount.
            var window = 0.54 - 0.46 * System.Math.Cos(2 * System.Math.PI * n / 94);
            kernel[n] = sinc * window;
            sum += kernel[n];
        }

        // Σ-normalise, then force unit DC gain into the last tap
        var running = 0.0;
        for (var n = 0; n < TapCount - 1; n++)
        {
            running += kernel[n] / sum;
            kernel[n] /= sum;
        }

        kernel[TapCount - 1] = 1.0 - running;
        return kernel;
    }

    /// <summary>
    /// Euclid's algorithm. The constructor passes only positive rates, so the result is at least 1
    /// and the divisions cannot be by zero.
    /// </summary>
    private static int GreatestCommonDivisor(int a, int b)
    {
        while (b != 0)
        {
            var t = a % b;
            a = b;
            b = t;
        }

        return a;
    }
}
