namespace Valrato.Core.Audio;

/// <summary>
/// Converts interleaved float frames to <c>linear16</c>: 16 kHz, mono, signed 16-bit
/// little-endian.
///
/// The mic and the loopback arrive at whatever rate their devices run at, while the stream
/// below is declared as 16 kHz. A rate mismatch does not degrade, it transcribes at the wrong
/// speed, so every source goes through this converter.
///
/// Resampling averages the input samples that fall on each output sample, with state carried
/// between calls so packet boundaries do not matter.
/// </summary>
public sealed class Mono16kConverter
{
    public const int OutputRate = 16_000;

    /// <summary>100 ms of 16-bit mono audio per chunk.</summary>
    public const int ChunkMilliseconds = 100;
    /// <summary>
    /// 16 samples per ms × 100 ms × 2 bytes = 3200 bytes, which is 1600 samples per chunk.
    /// </summary>
    public const int ChunkBytes = OutputRate / 1000 * ChunkMilliseconds * sizeof(short);

    private readonly int _channels;
    private readonly double _ratio;
    private readonly byte[] _chunk = new byte[ChunkBytes];

    private int _filled;
    private double _phase;
    private double _sum;
    private int _count;
    private float _last;

    public Mono16kConverter(int inputRate, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inputRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);

        _channels = channels;
        // Input samples per output sample. At 48 kHz this is 3. At 44.1 kHz it is 2.75625, so
        // outputs mostly average 3 inputs and sometimes 2.
        _ratio = inputRate / (double)OutputRate;
    }

    /// <summary>Feeds one capture packet, handing back every finished 100 ms chunk.</summary>
    public void Process(ReadOnlySpan<float> interleaved, Action<byte[]> onChunk)
    {
        // A trailing partial frame is skipped and is not carried into the next call.
        for (var offset = 0; offset + _channels <= interleaved.Length; offset += _channels)
        {
            var mono = 0f;
            for (var ch = 0; ch < _channels; ch++) mono += interleaved[offset + ch];
            mono /= _channels;

            // Output sample i lands on input position i * ratio. Consuming output in input-sample
            // order with a box-car average is both the low-pass (which avoids aliasing a
            // 48 kHz→16 kHz ratio of 3) and exact across packet boundaries, since the phase,
            // the accumulated sum and the pending position all live in the instance.
            _sum += mono;
            _count++;
            _phase += 1;
            _last = mono;

            // This is a loop rather than a single test because below 16 kHz the ratio is under 1,
            // and one input sample then yields several outputs.
            while (_phase >= _ratio)
            {
                _phase -= _ratio;
                // Outputs after the first in such a run have no new input, so they repeat the last
                // mono sample.
                var lowPass = _count > 0 ? (float)(_sum / _count) : _last;
                _sum = 0;
                _count = 0;
                Write(lowPass, onChunk);
            }
        }
    }

    private void Write(float sample, Action<byte[]> onChunk)
    {
        // Clamping before the cast makes overdriven input saturate instead of wrapping. -1 maps to
        // -32767, not -32768.
        var value = (short)(Math.Clamp(sample, -1f, 1f) * short.MaxValue);
        // The low byte is written first, as linear16 little-endian requires.
        _chunk[_filled++] = (byte)value;
        _chunk[_filled++] = (byte)(value >> 8);

        if (_filled == ChunkBytes)
        {
            // The chunk buffer is reused for the next 100 ms, so each callback gets its own copy.
            onChunk(_chunk.ToArray());
            _filled = 0;
        }
    }

    /// <summary>
    /// Root-mean-square level of a chunk, 0 (silence) to 1 (full scale). What the silence gate
    /// thresholds on.
    /// </summary>
    public static double Rms(ReadOnlySpan<byte> pcm)
    {
        // Fewer than two bytes returns 0 and so avoids dividing by zero below.
        if (pcm.Length < sizeof(short)) return 0;
        var sum = 0d;
        for (var i = 0; i + 1 < pcm.Length; i += sizeof(short))
        {
            // Casting to short before dividing restores the sign carried by the high byte.
            var sample = (short)(pcm[i] | pcm[i + 1] << 8) / (double)short.MaxValue;
            sum += sample * sample;
        }
        // An odd trailing byte is left out of both the sum and the sample count.
        return Math.Sqrt(sum / (pcm.Length / sizeof(short)));
    }
}
