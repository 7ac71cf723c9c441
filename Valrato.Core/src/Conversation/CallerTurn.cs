/*
 * Gathers a caller's spoken fragments into question text. Add drops empty or filler text, then
 * either extends the last picked question when the new text comes within Continuation of it, or
 * buffers the text and returns the joined buffer when it looks like a question. Picked and
 * UserSpoke clear the buffer, so each question starts fresh.
 */
namespace Valrato.Core.Conversation;

public sealed class CallerTurn
{
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan Continuation = TimeSpan.FromSeconds(6);
    private const int MaxFragments = 4, MaxChars = 1200;
    private readonly TimeProvider _clock;
    private readonly List<(string Text, DateTimeOffset At)> _fragments = new();
    private (string Text, DateTimeOffset At)? _lastQuestion;

    public CallerTurn(TimeProvider clock) => _clock = clock;

    public void UserSpoke()
    {
        _fragments.Clear();
        _lastQuestion = null;
    }

    public (string Text, bool Continued)? Add(string text)
    {
        var now = _clock.GetUtcNow();
        text = text.Trim();
        if (text.Length == 0 || QuestionDetector.IsFiller(text)) return null;
        // Each join restamps the question, so one picked at 0 s absorbs fragments at 5 s and 10 s,
        // because every gap stays under six seconds.
        if (_lastQuestion is (var question, var at) && now - at <= Continuation)
        {
            var joined = Cap(question + " " + text);
            _lastQuestion = (joined, now);
            return (joined, true);
        }

        // Expired fragments are pruned first, so the four-fragment cap counts only live ones.
        _fragments.RemoveAll(f => now - f.At > Window);
        _fragments.Add((text, now));
        // The oldest fragment goes, so a fifth live fragment evicts the first.
        if (_fragments.Count > MaxFragments) _fragments.RemoveAt(0);
        // Fragments that are not questions return null but stay buffered as context for the next
        // question.
        return QuestionDetector.IsLikelyQuestion(text)
            ? (Cap(string.Join(" ", _fragments.Select(f => f.Text))), false) : null;
    }

    public void Picked(string question)
    {
        _fragments.Clear();
        _lastQuestion = (question, _clock.GetUtcNow());
    }

    public string? Recent()
    {
        var now = _clock.GetUtcNow();
        var live = _fragments.Where(f => now - f.At <= Window).Select(f => f.Text).ToList();
        if (live.Count > 0) return Cap(string.Join(" ", live));
        // With no live fragments, falls back to the last question that Picked or a continuation
        // stamped.
        return _lastQuestion is (var question, var at) && now - at <= Window ? question : null;
    }

    /// <summary>
    /// Keeps the last 1200 characters, so the newest words survive.
    /// </summary>
    private static string Cap(string text) => text.Length <= MaxChars ? text : text[^MaxChars..];
}
