/*
 * Tests the audio path. Mono16kConverter downmixes and resamples 48 kHz stereo floats into fixed
 * 16 kHz mono 16-bit chunks and measures their RMS level. SilenceGate adds pre-roll and hangover
 * around speech. EchoGate drops mic audio while the loopback is loud, timed by a fake clock.
 */
using Microsoft.Extensions.Time.Testing;
using Valrato.Core.Audio;

namespace Valrato.Tests;

public class AudioTests
{
    /// <summary>
    /// Frames are interleaved: left is a slow sine at half scale, right is a constant 0.25.
    /// </summary>
    private static float[] Stereo48k(int frames) =>
        Enumerable.Range(0, frames).SelectMany(i => new[] { (float)Math.Sin(i * 0.01) * 0.5f, 0.25f }).ToArray();

    [Fact]
    public void Converter_turns_48k_stereo_into_3200_byte_chunks_whatever_the_packets()
    {
        // 9600 frames downsample by 3 to 3200 mono samples, which is 6400 bytes, or two chunks of
        // ChunkBytes.
        var input = Stereo48k(9600);                          // 200 ms
        var whole = new List<byte[]>();
        new Mono16kConverter(48_000, 2).Process(input, whole.Add);

        var split = new List<byte[]>();
        var converter = new Mono16kConverter(48_000, 2);
        // Packets of 701 frames do not divide evenly by the 3-frame ratio, yet they must give the
        // same bytes as one call, so the converter carries state between calls.
        for (var at = 0; at < input.Length; at += 2 * 701)
            converter.Process(input.AsSpan(at, Math.Min(2 * 701, input.Length - at)), split.Add);

        Assert.Equal(2, whole.Count);
        Assert.All(whole, c => Assert.Equal(Mono16kConverter.ChunkBytes, c.Length));
        Assert.Equal(whole, split);
        // The first output averages three frames of (0 + 0.25) / 2, (~0.005 + 0.25) / 2 …
        Assert.InRange(BitConverter.ToInt16(whole[0], 0), 4100, 4200);
    }

    [Fact]
    public void Rms_measures_full_scale_and_silence()
    {
        var full = new byte[3200];
        for (var i = 0; i < full.Length; i += 2) BitConverter.GetBytes(i % 4 == 0 ? short.MaxValue : (short)-short.MaxValue).CopyTo(full, i);
        // Alternating plus and minus MaxValue is full scale with RMS 1; all zeros, and a single
        // byte that holds no whole sample, both give 0.
        Assert.Equal(1, Mono16kConverter.Rms(full), 6);
        Assert.Equal(0, Mono16kConverter.Rms(new byte[3200]));
        Assert.Equal(0, Mono16kConverter.Rms(new byte[1]));
    }

    [Fact]
    public void SilenceGate_sends_the_pre_roll_at_onset_and_a_hangover_after()
    {
        // Quiet chunks are held as a two-chunk pre-roll, and two quiet chunks still pass after
        // speech ends.
        var gate = new SilenceGate(threshold: 0.1, preRollChunks: 2, hangoverChunks: 2);
        byte[] Chunk(byte tag) => [tag];

        Assert.Empty(gate.Filter(Chunk(1), 0));
        Assert.Empty(gate.Filter(Chunk(2), 0));
        Assert.Empty(gate.Filter(Chunk(3), 0));
        // Onset at chunk 9 releases the buffered chunks 2 and 3 first; chunk 1 has already fallen
        // out of the pre-roll.
        Assert.Equal([2, 3, 9], gate.Filter(Chunk(9), 0.5).Select(c => c[0]));
        Assert.Single(gate.Filter(Chunk(4), 0));
        Assert.Single(gate.Filter(Chunk(5), 0));
        // The third quiet chunk after speech is dropped but becomes pre-roll, so chunk 6 comes
        // back with the next onset.
        Assert.Empty(gate.Filter(Chunk(6), 0));
        Assert.Equal([6, 10], gate.Filter(Chunk(10), 0.5).Select(c => c[0]));
    }

    [Fact]
    public void EchoGate_drops_a_quieter_mic_while_the_loopback_is_loud()
    {
        var clock = new FakeTimeProvider();
        var gate = new EchoGate(clock);
        // Before any loopback is noted, the mic is not dropped.
        Assert.False(gate.ShouldDropMic(0.001));

        gate.NoteLoopback(0.1);
        Assert.True(gate.ShouldDropMic(0.04));             // under half the loopback
        Assert.False(gate.ShouldDropMic(0.06));            // the user talks over it
        gate.NoteLoopback(0.005);                          // too quiet to restart the tail
        // After 301 ms the loud loopback's tail has lapsed, so quiet mic audio passes again.
        clock.Advance(TimeSpan.FromMilliseconds(301));
        Assert.False(gate.ShouldDropMic(0.001));
    }
}
