namespace Valrato.Core.Conversation;

/// <summary>
/// Rolling two-minute conversation window, both speakers in arrival order.
///
/// A mic line that is actually the caller bleeding into the mic is kept out of the answer
/// context: a mic line that closely matches a recent caller line is dropped, whichever of the
/// two arrived first.
/// </summary>
public sealed class TranscriptBuffer
{
    /// <summary>The model's working set: the last two minutes, both sides.</summary>
    public static readonly TimeSpan ContextWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How far apart a caller line and a mic line may be and still count as bleed. The overlap
    /// test still has to agree before anything is dropped.
    /// </summary>
    private static readonly TimeSpan EchoWindow = TimeSpan.FromSeconds(8);

    /// <summary>Share of tokens that must coincide for two lines to be the same utterance.</summary>
    private const double EchoOverlap = 0.6;

    private readonly TimeProvider _clock;
    private readonly List<TranscriptLine> _lines = [];
    /// <summary>
    /// Add and Snapshot can run on different threads, so every access to _lines goes through this
    /// lock.
    /// </summary>
    private readonly Lock _lock = new();

    public TranscriptBuffer(TimeProvider clock) => _clock = clock;

    /// <summary>Records a finalized utterance; returns false when a mic line was dropped as echo.</summary>
    public bool Add(Speaker speaker, string text)
    {
        var now = _clock.GetUtcNow();
        lock (_lock)
        {
            // The two-minute prune runs before the echo test. Lines older than that can never
            // suppress anything, even though EchoWindow is shorter.
            _lines.RemoveAll(l => now - l.At > ContextWindow);

            // A mic line is dropped when any caller line from the last 8 s overlaps it by at least
            // 0.6. "what is your name" against "what is your name sir" scores 0.8 and is dropped.
            if (speaker == Speaker.Me && _lines.Any(l => l.Speaker == Speaker.Caller && Echoes(l, text, now)))
                return false;

            // A mic line that arrived before the caller line it echoes is dropped now.
            if (speaker == Speaker.Caller)
                _lines.RemoveAll(l => l.Speaker == Speaker.Me && Echoes(l, text, now));

            _lines.Add(new TranscriptLine(speaker, text, now));
            return true;
        }
    }

    public IReadOnlyList<TranscriptLine> Snapshot()
    {
        // Pruned at read time too: the write-path prune alone would keep old lines while
        // nobody speaks.
        var now = _clock.GetUtcNow();
        // A copy is returned, so callers can iterate it outside the lock while Add keeps running.
        lock (_lock) return _lines.Where(l => now - l.At <= ContextWindow).ToList();
    }

    /// <summary>
    /// Both tests must hold: a close match older than 8 s is kept, and so is a recent line that
    /// differs.
    /// </summary>
    private static bool Echoes(TranscriptLine line, string text, DateTimeOffset now) =>
        now - line.At <= EchoWindow && TextSimilarity.Overlap(line.Text, text) >= EchoOverlap;
}
