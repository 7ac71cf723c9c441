/*
 * Runs whole CallSession instances against the StandIn backend, with two STT channels, the answer
 * client and a JSONL latency log in a temp directory. Call stores the session's events in
 * concurrent queues because they fire on other threads, and the tests poll them with
 * StandIn.Until. The tests cover automatic answers to caller questions, typed questions and
 * summaries, answer ids across calls, and dropping audio while paused.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Valrato.Core;
using Valrato.Core.Net;
using Valrato.Core.Session;

namespace Valrato.Tests;

/// <summary>A call as SessionController joins it, against the stand-in backend.</summary>
public class CallSessionTests
{
    /// <summary>
    /// Owns one session; disposing a Call disposes its session.
    /// </summary>
    private sealed class Call : IAsyncDisposable
    {
        public readonly CallSession Session;
        public readonly string LogDirectory = Directory.CreateTempSubdirectory().FullName;
        public readonly ConcurrentQueue<(long Id, string Text, AnswerSource Source)> Deltas = new();
        public readonly ConcurrentQueue<long> Completed = new();
        public readonly ConcurrentQueue<ConnectionState> Caller = new();
        /// <summary>
        /// Holds the latest transcript list the session reported.
        /// </summary>
        public IReadOnlyList<TranscriptLine> Lines = [];

        public Call(StandIn backend, bool autoAnswer = true)
        {
            var http = new HttpClient();
            Session = new CallSession(
                new BackendSttChannel(backend.Uri, StandIn.Token, "caller"),
                new BackendSttChannel(backend.Uri, StandIn.Token, "me"),
                new BackendAnswerClient(http, backend.Uri, StandIn.Token),
                new JsonlLatencyLog(LogDirectory), TimeProvider.System,
                new CallSessionOptions { Brief = AnswerClientTests.Brief, AutoAnswer = autoAnswer });
            Session.AnswerDelta += (id, text, source, _) => Deltas.Enqueue((id, text, source));
            Session.AnswerCompleted += Completed.Enqueue;
            Session.TranscriptChanged += (lines, _, _) => Lines = lines;
            // Only caller-side states are kept, since Speak waits on the caller channel.
            Session.ConnectionChanged += (speaker, state) => { if (speaker == Speaker.Caller) Caller.Enqueue(state); };
            // The handlers are attached before Start, so no early event is missed.
            Session.Start();
        }

        public async Task Speak()
        {
            // Pushing starts only after the caller channel reports Connected, so the utterance
            // goes to an open stream.
            await StandIn.Until(() => Caller.Contains(ConnectionState.Connected));
            foreach (var chunk in StandIn.Utterance()) Session.PushAudio(Speaker.Caller, chunk);
        }

        /// <summary>
        /// Joins all deltas with this answer id in arrival order.
        /// </summary>
        public string Answer(long id) => string.Concat(Deltas.Where(d => d.Id == id).Select(d => d.Text));

        public ValueTask DisposeAsync() => Session.DisposeAsync();
    }

    [Fact]
    public async Task A_caller_question_is_transcribed_and_answered_automatically()
    {
        // The script line sets what the caller's speech is transcribed as.
        var backend = await StandIn.StartAsync("caller: How much does the premium plan cost?");
        await using var call = new Call(backend);

        await call.Speak();
        await StandIn.Until(() => call.Completed.Count == 1);

        var line = Assert.Single(call.Lines);
        Assert.Equal((Speaker.Caller, "How much does the premium plan cost?"), (line.Speaker, line.Text));
        var id = Assert.Single(call.Completed);
        Assert.Equal("The premium plan costs 40 dollars a month.", call.Answer(id));
        // An answer raised by a caller's speech is tagged Audio, unlike typed ones.
        Assert.All(call.Deltas, d => Assert.Equal(AnswerSource.Audio, d.Source));

        // The latency row arrives after the answer, so the test waits for the file before reading
        // its single line.
        await StandIn.Until(() => Directory.GetFiles(call.LogDirectory).Length == 1);
        var row = JsonDocument.Parse(File.ReadAllLines(Directory.GetFiles(call.LogDirectory)[0]).Single()).RootElement;
        Assert.Equal("Audio", row.GetProperty("Source").GetString());
        Assert.Equal("answered", row.GetProperty("Outcome").GetString());
    }

    [Fact]
    public async Task Typed_questions_and_the_summary_are_answered()
    {
        var backend = await StandIn.StartAsync("caller: We spoke about the budget.");
        await using var call = new Call(backend, autoAnswer: false);
        await call.Speak();
        await StandIn.Until(() => call.Lines.Count == 1);

        // Spaces around a typed question do not stop it from being answered.
        await call.Session.AskAsync("  When does support run?  ");
        await call.Session.SummarizeAsync();

        var ids = call.Completed.ToArray();
        Assert.Equal(2, ids.Length);
        Assert.Equal("Support runs on weekdays.", call.Answer(ids[0]));
        Assert.Equal("Caller: We spoke about the budget.", call.Answer(ids[1]));
        // Distinct keeps first-seen order, so the typed deltas come before the summary's.
        Assert.Equal([AnswerSource.Typed, AnswerSource.Summary], call.Deltas.Select(d => d.Source).Distinct());
    }

    [Fact]
    public async Task A_new_calls_answers_never_reuse_an_earlier_calls_ids()
    {
        var backend = await StandIn.StartAsync();
        await using var first = new Call(backend, autoAnswer: false);
        await first.Session.AskAsync("When does support run?");
        await using var second = new Call(backend, autoAnswer: false);
        await second.Session.AskAsync("When does support run?");

        // Answer ids keep growing across sessions, so the second call's id is larger.
        Assert.True(Assert.Single(second.Completed) > Assert.Single(first.Completed));
    }

    [Fact]
    public async Task Audio_while_paused_is_dropped()
    {
        var backend = await StandIn.StartAsync("caller: First line.\ncaller: Second line.");
        await using var call = new Call(backend, autoAnswer: false);

        // The paused utterance must never reach the backend; the script's first line then goes to
        // the second utterance, leaving one line.
        call.Session.SetPaused(true);
        await call.Speak();
        call.Session.SetPaused(false);
        await call.Speak();

        await StandIn.Until(() => call.Lines.Count == 1);
        Assert.Equal("First line.", call.Lines[0].Text);
    }
}
