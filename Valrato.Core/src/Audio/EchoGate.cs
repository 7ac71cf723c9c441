namespace Valrato.Core.Audio;

/// <summary>
/// Keeps the call's own sound, picked up by the mic, from reading as the user speaking.
///
/// While the loopback has been loud within the last moments, a mic packet passes only when it
/// is louder than both a minimum voice level and a share of the loopback's level; otherwise it
/// is taken for the loopback's echo and dropped. Once the loopback has been quiet for longer
/// than the tail, the mic passes unchanged.
/// </summary>
public sealed class EchoGate
{
    /// <summary>How long after the last loud loopback packet the mic stays muted.</summary>
    private static readonly TimeSpan Tail = TimeSpan.FromMilliseconds(300);

    private readonly TimeProvider _clock;
    private readonly double _activeLevel;
    private readonly double _dominance;
    private readonly double _minimumVoice;

    private double _loopbackRms;
    private DateTimeOffset _lastLoopback;

    public EchoGate(TimeProvider clock, double activeLevel = 0.01, double dominance = 0.5, double minimumVoice = 0.02)
    {
        _clock = clock;
        _activeLevel = activeLevel;
        _dominance = dominance;
        _minimumVoice = minimumVoice;
        // MinValue makes the tail already expired, so the mic passes unchanged until the loopback
        // has been loud at least once.
        _lastLoopback = DateTimeOffset.MinValue;
    }

    /// <summary>Remembers how loud the loopback was on the packet just processed.</summary>
    public void NoteLoopback(double rms)
    {
        // Quiet loopback packets change neither the level nor the timer. The 300 ms tail counts
        // from the last loud packet, and the level stays that packet's level.
        if (rms < _activeLevel) return;
        _loopbackRms = rms;
        _lastLoopback = _clock.GetUtcNow();
    }

    /// <summary>True when a mic packet is more likely the loopback's echo than a voice.</summary>
    public bool ShouldDropMic(double micRms)
    {
        // Past the tail, the mic level plays no part in the decision.
        if (_clock.GetUtcNow() - _lastLoopback > Tail) return false;
        // Example: with a loopback at 0.1 the bar is max(0.02, 0.05) = 0.05; with a loopback at
        // 0.02 the 0.02 floor applies.
        return micRms < Math.Max(_minimumVoice, _loopbackRms * _dominance);
    }
}
