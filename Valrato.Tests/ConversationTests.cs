/*
 * Tests the conversation logic against a fake clock. It covers QuestionDetector's judgement of
 * finished utterances and filler lines, CallerTurn's joining of caller fragments within time
 * windows, and TriggerGate's limits on repeats and spacing. It also covers TranscriptBuffer's echo
 * removal and two-minute window, and UtteranceAssembler's handling of interim and final STT
 * results.
 */
using Microsoft.Extensions.Time.Testing;
using Valrato.Core;
using Valrato.Core.Conversation;

namespace Valrato.Tests;

public class ConversationTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with a fresh clock.
    /// </summary>
    private readonly FakeTimeProvider _clock = new();

    [Theory]
    [InlineData("So, what is the price of the plan", true)]        // question word after a filler
    [InlineData("The plan is ready?", true)]                       // question mark
    [InlineData("Tell me about the onboarding", true)]             // English request
    [InlineData("Iska price kya hai", true)]                        // Hinglish request
    [InlineData("इसकी कीमत क्या है", true)]                          // Hindi request
    [InlineData("okay, why?", false)]                              // one word once fillers go
    [InlineData("We finished the rollout yesterday", false)]       // a statement
    public void QuestionDetector_judges_a_finished_utterance(string text, bool question)
    {
        Assert.Equal(question, QuestionDetector.IsLikelyQuestion(text));
    }

    [Fact]
    public void QuestionDetector_knows_a_line_of_fillers()
    {
        Assert.True(QuestionDetector.IsFiller("Hmm, okay. Yes han"));
        // A single non-filler word makes the line count as content.
        Assert.False(QuestionDetector.IsFiller("okay fine, the price"));
    }

    [Fact]
    public void CallerTurn_joins_fragments_into_the_question()
    {
        var turn = new CallerTurn(_clock);
        // A fragment with no question is held and returns null; a following question comes back
        // joined to it.
        Assert.Null(turn.Add("About the enterprise tier"));
        // false marks a fresh question, not the continuation of one already picked.
        Assert.Equal(("About the enterprise tier what does it cost", false), turn.Add("what does it cost"));
    }

    [Fact]
    public void CallerTurn_continues_a_picked_question_for_a_few_seconds()
    {
        var turn = new CallerTurn(_clock);
        turn.Picked("What does it cost");
        _clock.Advance(TimeSpan.FromSeconds(5));
        // Five seconds after a pick, a fragment extends the picked question and is flagged true as
        // a continuation.
        Assert.Equal(("What does it cost for ten seats", true), turn.Add("for ten seats"));

        _clock.Advance(TimeSpan.FromSeconds(7));
        // Twelve seconds after the pick the window has closed, so the fragment stands alone and is
        // no question.
        Assert.Null(turn.Add("and the setup fee"));
    }

    [Fact]
    public void CallerTurn_forgets_fragments_outside_its_window_and_after_the_user_speaks()
    {
        var turn = new CallerTurn(_clock);
        turn.Add("About the old contract");
        // After 21 s the old fragment is outside the window and is not prepended.
        _clock.Advance(TimeSpan.FromSeconds(21));
        Assert.Null(turn.Recent());
        Assert.Equal(("what does it cost", false), turn.Add("what does it cost"));

        turn.Add("Regarding the renewal");
        // The user speaking clears the held caller fragments.
        turn.UserSpoke();
        Assert.Null(turn.Recent());
    }

    [Fact]
    public void TriggerGate_lets_one_answer_through_for_a_restated_question()
    {
        var gate = new TriggerGate(_clock);
        Assert.True(gate.TryAccept("What is the price of the plan"));
        _clock.Advance(TimeSpan.FromSeconds(10));
        // Ten seconds later, the same question with different case and a question mark is refused.
        Assert.False(gate.TryAccept("what is the price of the plan?"));
        _clock.Advance(TimeSpan.FromSeconds(36));
        // 46 s after the first send, the same question is accepted again.
        Assert.True(gate.TryAccept("What is the price of the plan"));
    }

    [Fact]
    public void TriggerGate_keeps_a_minimum_gap_between_sends()
    {
        var gate = new TriggerGate(_clock);
        Assert.True(gate.TryAccept("What is the price"));
        _clock.Advance(TimeSpan.FromSeconds(1));
        // 1 s after a send another question is refused, and at 1.5 s it passes, so the minimum gap
        // lies between the two.
        Assert.False(gate.TryAccept("Who runs support"));
        _clock.Advance(TimeSpan.FromSeconds(0.5));
        Assert.True(gate.TryAccept("Who runs support"));
    }

    [Fact]
    public void TranscriptBuffer_drops_the_callers_echo_on_the_mic_in_either_order()
    {
        var buffer = new TranscriptBuffer(_clock);
        Assert.True(buffer.Add(Speaker.Caller, "What is your name"));
        // A mic line that closely repeats a recent caller line is dropped as echo.
        Assert.False(buffer.Add(Speaker.Me, "what is your name sir"));

        Assert.True(buffer.Add(Speaker.Me, "we ship on friday"));
        _clock.Advance(TimeSpan.FromSeconds(2));
        // In reverse order, the caller line arriving 2 s after a matching mic line is kept, and
        // the snapshot no longer has the mic line.
        Assert.True(buffer.Add(Speaker.Caller, "We ship on Friday"));

        Assert.Equal(["What is your name", "We ship on Friday"], buffer.Snapshot().Select(l => l.Text));
    }

    [Fact]
    public void TranscriptBuffer_keeps_an_echo_that_is_too_old_and_a_two_minute_window()
    {
        var buffer = new TranscriptBuffer(_clock);
        buffer.Add(Speaker.Caller, "What is your name");
        _clock.Advance(TimeSpan.FromSeconds(9));
        // At 9 s apart the mic line is no longer treated as echo.
        Assert.True(buffer.Add(Speaker.Me, "what is your name"));

        _clock.Advance(TimeSpan.FromMinutes(2));
        // The snapshot is taken at 129 s: the caller line, 129 s old, is out of the window, and
        // the mic line, exactly 120 s old, stays.
        Assert.Equal(["what is your name"], buffer.Snapshot().Select(l => l.Text));
    }

    [Fact]
    public void UtteranceAssembler_completes_on_a_question_mark_and_waits_on_a_pause()
    {
        var caller = new UtteranceAssembler();
        Assert.Equal(UtteranceStep.None, caller.Push(new SttResult("what is", false, false, "en")));
        Assert.Equal("what is", caller.Interim);
        // A final result ending in a question mark completes at once; trailing space is trimmed
        // and Interim is cleared.
        Assert.Equal(UtteranceStep.Complete, caller.Push(new SttResult("What is the price? ", true, true, "en")));
        Assert.Equal("", caller.Interim);
        Assert.Equal("What is the price?", caller.Take());

        // A final statement stays Pending while a pause might still bring more.
        Assert.Equal(UtteranceStep.Pending, caller.Push(new SttResult("Tell me the price", true, true, "en")));
        Assert.True(caller.PauseStillPending);
        caller.Push(new SttResult("for teams", false, false, "en"));
        // A new interim cancels the pause wait, and the next final is appended to the pending
        // text.
        Assert.False(caller.PauseStillPending);
        Assert.Equal(UtteranceStep.Pending, caller.Push(new SttResult("for teams", true, true, "en")));
        Assert.Equal("Tell me the price for teams", caller.Take());
    }
}
