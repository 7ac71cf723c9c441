namespace Valrato.Core.Conversation;

/// <summary>
/// Decides whether a question is sent for an answer. A caller who restates the same question
/// several times in a minute must cost one answer, not several — so this compares against what
/// was already sent, not against what is still on screen.
/// </summary>
public sealed class TriggerGate
{
    /// <summary>How long a sent question keeps suppressing restatements of itself.</summary>
    private static readonly TimeSpan Memory = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Minimum spacing between two sends, however different their text, so a quick run of
    /// questions does not overwrite an answer that has only just arrived.
    /// </summary>
    private static readonly TimeSpan MinimumGap = TimeSpan.FromSeconds(1.5);

    /// <summary>Share of tokens that must coincide for two questions to count as the same one.</summary>
    private const double SameQuestion = 0.7;

    private readonly TimeProvider _clock;
    private readonly List<(string Text, DateTimeOffset At)> _recent = [];

    public TriggerGate(TimeProvider clock) => _clock = clock;

    /// <summary>True and remembered when this question should be sent; false for a restatement.</summary>
    public bool TryAccept(string text)
    {
        var now = _clock.GetUtcNow();
        // Expired entries are removed first, so both tests below only see questions from the last
        // 45 s.
        _recent.RemoveAll(r => now - r.At > Memory);

        // Entries are appended in time order, so [^1] is the latest accepted send. A question
        // rejected by this gap is not remembered and can pass if it is restated once the gap has
        // passed.
        if (_recent.Count > 0 && now - _recent[^1].At < MinimumGap) return false;
        // The new question is compared against every remembered send, not only the last one. A
        // restatement of an older question from within 45 s is therefore still suppressed.
        if (_recent.Any(r => TextSimilarity.Overlap(r.Text, text) >= SameQuestion)) return false;

        _recent.Add((text, now));
        return true;
    }
}
