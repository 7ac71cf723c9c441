namespace Valrato.Core.Audio;

/// <summary>
/// Withholds mic audio until a source is actually speaking.
///
/// The mic is a continuous device and emits silence between words, so streaming it unfiltered
/// sends long runs of nothing to transcription. This gate forwards a chunk only when its level
/// reaches the threshold.
///
/// A pre-roll ring plus a release tail keep the gate behind the word it just opened: a word's
/// soft opening sound can sit below the threshold, and holding every packet below it would
/// strip that sound off the word.
/// </summary>
public sealed class SilenceGate
{
    /// <summary>Mic level threshold, 0-1 full scale.</summary>
    public const double DefaultThreshold = 0.005;

    /// <summary>
    /// With 100 ms chunks and the defaults, this keeps the last 300 ms of quiet audio. The release
    /// tail is 1.2 s.
    /// </summary>
    private readonly Queue<byte[]> _preRoll = [];
    private readonly double _threshold;
    private readonly int _preRollChunks;
    private readonly int _hangoverChunks;

    private int _hangover;

    public SilenceGate(double threshold = DefaultThreshold, int preRollChunks = 3, int hangoverChunks = 12)
    {
        _threshold = threshold;
        _preRollChunks = preRollChunks;
        _hangoverChunks = hangoverChunks;
    }

    /// <summary>
    /// Chunks to forward for this one: nothing while the source is quiet, or the pre-roll
    /// followed by the chunk itself at a speech onset and the chunk itself while the release
    /// tail runs, so a word's opening sound is never lost to the gate.
    /// </summary>
    public IReadOnlyList<byte[]> Filter(byte[] chunk, double rms)
    {
        // A loud chunk flushes the pre-roll oldest first, ahead of itself, and restarts the full
        // release tail.
        if (rms >= _threshold)
        {
            var send = new List<byte[]>(_preRoll.Count + 1);
            send.AddRange(_preRoll);
            _preRoll.Clear();
            send.Add(chunk);
            _hangover = _hangoverChunks;
            return send;
        }

        // Quiet chunks sent during the tail do not enter the pre-roll, so the pre-roll starts
        // empty once the tail ends.
        if (_hangover > 0)
        {
            _hangover--;
            return [chunk];
        }

        _preRoll.Enqueue(chunk);
        // Only the newest preRollChunks quiet chunks are kept. With a count of zero, nothing is
        // held.
        if (_preRoll.Count > _preRollChunks) _preRoll.Dequeue();
        return [];
    }
}
