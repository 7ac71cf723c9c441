using Valrato.Core.Audio;
using Valrato.Core.Conversation;
using Valrato.Core.Net;

namespace Valrato.Core.Session;

/// <summary>
/// One call, one owner. Owns the transcript, the utterance state, and the answer
/// lifecycle, and is the only object that writes them.
///
/// CallSession does no I/O of its own: STT arrives as <see cref="SttResult"/>, the
/// answer arrives as events, and both are handled here.
///
/// <para><b>One answer at a time.</b> A newer answer supersedes the one in flight,
/// and a forced question also drops whatever was queued. A detected question that
/// arrives while an answer runs is queued — one, not a backlog — and runs when the
/// current answer finishes; a fragment with nothing queued supersedes it instead.</para>
///
/// <para><b>Commit on pause.</b> A sentence left open by a pause sits in the
/// utterance buffer and is shown as the interim line. It is committed to the
/// transcript, and for the caller put to the answerer, only when
/// <see cref="CallSessionOptions.UtteranceMergeDelay"/> passes with nothing after it.</para>
/// </summary>
public sealed class CallSession : IAsyncDisposable
{
    private const double VoiceThreshold = 0.005;

    private readonly ISttChannel _caller;
    private readonly ISttChannel _me;
    private readonly IAnswerClient _answers;
    private readonly ILatencySink _latency;
    private readonly TimeProvider _clock;
    private readonly CallSessionOptions _options;

    private readonly TranscriptBuffer _transcript;
    private readonly TriggerGate _trigger;
    private readonly CallerTurn _turn;

    /// <summary>
    /// Both feeds are gated for silence before they go to transcription.
    /// </summary>
    private readonly SilenceGate _callerSilence = new(threshold: SilenceGate.DefaultThreshold, preRollChunks: 3, hangoverChunks: 12);
    private readonly SilenceGate _meSilence = new(threshold: SilenceGate.DefaultThreshold, preRollChunks: 3, hangoverChunks: 12);
    private readonly EchoGate _echo;

    private readonly UtteranceAssembler _callerUtterance = new();
    private readonly UtteranceAssembler _meUtterance = new();

    private readonly Lock _gate = new();

    private CancellationTokenSource? _answerCts;
    private (string Question, DateTimeOffset SpeechEndAt)? _queued;

    /// <summary>
    /// When the caller's audio last crossed the voice threshold — the last moment
    /// the caller spoke audibly. <c>default</c> until a loud chunk is seen, so no
    /// transcription time is reported before then.
    /// </summary>
    private DateTimeOffset _lastCallerVoice;

    /// <summary>
    /// When the caller's last text arrived.
    /// </summary>
    private DateTimeOffset _callerSpeechFinalAt;

    /// <summary>
    /// How long the last caller utterance's transcription took — the interval
    /// between its last audible chunk and its last text — in milliseconds.
    /// Null until an utterance has both ends.
    /// </summary>
    private int? _sttMs;

    /// <summary>Shared by every session of one run, so a new call's answers never reuse an id.</summary>
    private static long _nextAnswerId;

    /// <summary>While true, audio and transcription results are dropped.</summary>
    private volatile bool _paused;

    private readonly CancellationTokenSource[] _mergeWaits = new CancellationTokenSource[2];

    public CallSession(
        ISttChannel caller, ISttChannel me,
        IAnswerClient answers, ILatencySink latency, TimeProvider clock,
        CallSessionOptions options)
    {
        _caller = caller;
        _me = me;
        _answers = answers;
        _latency = latency;
        _clock = clock;
        _options = options;

        _transcript = new TranscriptBuffer(clock);
        _trigger = new TriggerGate(clock);
        _turn = new CallerTurn(clock);
        _echo = new EchoGate(clock, 0.01, 0.5, 0.02);

        _caller.ResultReceived += r => OnResult(Speaker.Caller, r);
        _me.ResultReceived += r => OnResult(Speaker.Me, r);
        _caller.StateChanged += s => ConnectionChanged?.Invoke(Speaker.Caller, s);
        _me.StateChanged += s => ConnectionChanged?.Invoke(Speaker.Me, s);
    }

    /// <summary>Committed lines, then the interim line for each side.</summary>
    public event Action<IReadOnlyList<TranscriptLine>, string, string>? TranscriptChanged;

    public event Action<Speaker, ConnectionState>? ConnectionChanged;

    /// <summary>The id tells one answer's text from the next.</summary>
    public event Action<long, string, AnswerSource, string>? AnswerDelta;

    public event Action<long>? AnswerCompleted;

    public event Action<string>? AnswerFailed;

    public bool IsPaused => _paused;

    public void Start()
    {
        _caller.Start();
        _me.Start();

        // Warming the session is fire-and-forget on purpose: the call does not wait
        // for it.
        if (_options.Brief is { } brief)
            _ = PrepareAsync(brief);
    }

    private async Task PrepareAsync(MeetingBrief brief)
    {
        try
        {
            await _answers.PrepareAsync(brief, _options.Profile, CancellationToken.None);
        }
        catch (AnswerException ex) when (ex.Code != "offline")
        {
            AnswerFailed?.Invoke(ErrorText.For(ex.Code));
        }
        catch (AnswerException) { /* an offline gateway is normal for this client */ }
    }

    /// <summary>Pause stops everything new from starting; what is in flight finishes.</summary>
    public void SetPaused(bool paused)
    {
        _paused = paused;
    }

    public void PushAudio(Speaker speaker, byte[] chunk)
    {
        var rms = Mono16kConverter.Rms(chunk);

        // The reference is recorded before anything can suppress the mic: the
        // consequence of a mic decision can never influence the measurement it is
        // based on.
        if (speaker == Speaker.Caller) _echo.NoteLoopback(rms);

        // The pause check comes after the loopback note, so the echo reference keeps tracking
        // while paused.
        if (_paused) return;

        if (speaker == Speaker.Me)
        {
            if (_options.SpeakerEchoSuppression && _echo.ShouldDropMic(rms))
                rms = 0;

            foreach (var kept in _meSilence.Filter(chunk, rms))
                _me.SendAudio(kept);
            return;
        }

        // This uses the raw level before the silence gate, so it marks the last audible chunk even
        // when the gate holds it back.
        if (rms >= VoiceThreshold)
            _lastCallerVoice = _clock.GetUtcNow();

        foreach (var kept in _callerSilence.Filter(chunk, rms))
            _caller.SendAudio(kept);
    }

    // --- explicit questions (the ? hotkey, the typed box, More detail) ---------

    public Task AnswerNowAsync()
    {
        string? recent;
        lock (_gate)
        {
            // _turn is changed by Finish on result threads, so it is read under the same lock.
            recent = _turn.Recent();
        }

        // The partner's last line stands in for "the question" when there is
        // nothing else to go on.
        recent ??= _transcript.Snapshot().LastOrDefault(l => l.Speaker == Speaker.Caller)?.Text;

        return RunAnswerAsync(recent ?? "Give the most useful point for the current conversation.",
            AnswerSource.Hotkey, AnswerRoute.Fast, forced: true, detail: false, speechEnd: null);
    }

    /// <summary>Typed input keeps whatever was typed, complete or not.</summary>
    public Task AskAsync(string question) =>
        RunAnswerAsync(question.Trim(), AnswerSource.Typed, AnswerRoute.Fast, forced: true, detail: false, speechEnd: null);

    public Task SummarizeAsync() =>
        RunAnswerAsync("Summarize the call so far.", AnswerSource.Summary, AnswerRoute.Complex, forced: true, detail: true, speechEnd: null);

    public Task MoreDetailAsync(string question, AnswerSource source) =>
        RunAnswerAsync(question, source, AnswerRoute.Complex, forced: true, detail: true, speechEnd: null);

    private UtteranceAssembler Utterance(Speaker speaker) =>
        speaker == Speaker.Caller ? _callerUtterance : _meUtterance;

    // --- transcription arrives -------------------------------------------------

    private void OnResult(Speaker speaker, SttResult result)
    {
        // Results that arrive while paused are discarded, not buffered for later.
        if (_paused) return;

        UtteranceStep step;
        lock (_gate)
        {
            step = Utterance(speaker).Push(result);

            // Recorded when the text arrives, not when the speech it describes
            // happened.
            if (step != UtteranceStep.None && speaker == Speaker.Caller)
            {
                _callerSpeechFinalAt = _clock.GetUtcNow();
                // Example: last loud chunk at 10.000 s and text at 10.450 s gives 450.
                _sttMs = _lastCallerVoice == default
                    ? null
                    : Milliseconds(_callerSpeechFinalAt - _lastCallerVoice);
            }
        }

        RaiseTranscript();

        switch (step)
        {
            // A zero delay makes a sentence left open by a pause finish at once, like a complete
            // one.
            case UtteranceStep.Pending when _options.UtteranceMergeDelay > TimeSpan.Zero:
                _ = FinishAfterMergeDelayAsync(speaker);
                break;

            case UtteranceStep.Pending:
            case UtteranceStep.Complete:
                Finish(speaker);
                break;
        }
    }

    /// <summary>
    /// The merge delay: a sentence left open by a pause becomes a transcript entry
    /// and, for the caller, a question, once nothing has arrived for the delay's
    /// length. A newer wait for the same speaker cancels this one.
    /// </summary>
    private async Task FinishAfterMergeDelayAsync(Speaker speaker)
    {
        var cts = new CancellationTokenSource();
        // Indexed by (int)speaker, so Speaker values must be 0 or 1. Swapping in the new source
        // and cancelling the old one means only the latest pause for a speaker can finish the
        // sentence.
        Interlocked.Exchange(ref _mergeWaits[(int)speaker], cts)?.Cancel();

        try
        {
            await Task.Delay(_options.UtteranceMergeDelay, _clock, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;                       // more speech arrived; it owns the sentence now
        }

        bool pending;
        lock (_gate)
        {
            // This is rechecked under the lock because a later result may have completed and taken
            // the sentence without cancelling this wait.
            pending = Utterance(speaker).PauseStillPending;
        }

        if (pending) Finish(speaker);
    }

    private void Finish(Speaker speaker)
    {
        string text;
        lock (_gate)
        {
            text = Utterance(speaker).Take();
        }

        // An empty take happens when the sentence was already committed by another path.
        if (string.IsNullOrWhiteSpace(text))
            return;

        var added = _transcript.Add(speaker, text);
        RaiseTranscript();

        // A line the transcript did not add starts no answer, although the view is still
        // refreshed.
        if (!added)
            return;

        if (speaker == Speaker.Me)
        {
            // The user's own words never trigger an answer, but real words are
            // noted on the caller's turn.
            if (!QuestionDetector.IsFiller(text))
                lock (_gate) { _turn.UserSpoke(); }
            return;
        }

        if (!_options.AutoAnswer)
            return;

        string question;
        lock (_gate)
        {
            if (_turn.Add(text) is not { } picked)
                return;

            var (line, fragment) = picked;
            question = line;

            // Fragments skip the trigger gate; only full lines must pass it.
            if (!fragment && !_trigger.TryAccept(question))
                return;

            _turn.Picked(question);

            // _answerCts is swapped with Interlocked outside the lock, so it is read with a
            // volatile read here.
            if (Volatile.Read(ref _answerCts) is not null)
            {
                // One queued question, not a backlog; a fragment with nothing
                // queued supersedes the answer in flight instead.
                if (!fragment || _queued is not null)
                {
                    _queued = (question, _callerSpeechFinalAt);
                    return;
                }
            }
        }

        _ = RunAnswerAsync(question, AnswerSource.Audio, AnswerRoute.Fast, forced: false, detail: false,
            speechEnd: _callerSpeechFinalAt);
    }

    private void RunQueued()
    {
        (string Question, DateTimeOffset SpeechEndAt)? q;
        lock (_gate)
        {
            // If a newer answer already owns the slot, the queued question stays put and is tried
            // again when that answer ends.
            if (_paused || Volatile.Read(ref _answerCts) is not null)
                return;
            q = _queued;
            _queued = null;
        }

        if (q is { } queued)
            _ = RunAnswerAsync(queued.Question, AnswerSource.Audio, AnswerRoute.Fast, forced: false, detail: false,
                speechEnd: queued.SpeechEndAt);
    }

    // --- the answer lifecycle: one await, one visible owner --------------------

    private async Task RunAnswerAsync(string question, AnswerSource source, AnswerRoute route,
        bool forced, bool detail, DateTimeOffset? speechEnd)
    {
        var cts = new CancellationTokenSource();
        // The previous run's stream throws OperationCanceledException and logs itself as
        // "superseded". A run that already ended has disposed its source and needs no cancel.
        try { Interlocked.Exchange(ref _answerCts, cts)?.Cancel(); }
        catch (ObjectDisposedException) { }

        // A forced answer also drops whatever was queued behind the one it is
        // about to preempt — otherwise the queued one fires the instant this one
        // completes, indistinguishable from an answer the user never asked for.
        if (forced)
        {
            lock (_gate)
                _queued = null;
        }

        // Ids strictly increase across every session of one run, so a delta never shares an id
        // with an earlier answer's text, not even one of a previous call.
        var id = Interlocked.Increment(ref _nextAnswerId);
        var started = _clock.GetUtcNow();

        var query = new AnswerQuery(question, source, route,
            forced, detail, _transcript.Snapshot(), _options.Profile, _options.Brief);

        int? firstText = null;
        int? serverFirst = null;
        var outcome = "answered";

        try
        {
            await foreach (var ev in _answers.StreamAsync(query, cts.Token))
            {
                switch (ev)
                {
                    case AnswerEvent.Delta d:
                        // This is only the first delta's delay from the start of this run.
                        firstText ??= Milliseconds(_clock.GetUtcNow() - started);
                        AnswerDelta?.Invoke(id, d.Text, source, question);
                        break;

                    case AnswerEvent.Skip:
                        outcome = "skipped";
                        break;

                    case AnswerEvent.Done done:
                        serverFirst = done.ServerFirstTextMs;
                        break;
                }
            }

            // Completion is raised only if some text was shown; a skipped or empty stream raises
            // nothing.
            if (firstText is not null)
                AnswerCompleted?.Invoke(id);
        }
        catch (OperationCanceledException)
        {
            outcome = "superseded";
            // A superseded answer that already showed text is still closed out, so its partial
            // text is not left open.
            if (firstText is not null)
                AnswerCompleted?.Invoke(id);
        }
        catch (AnswerException ex)
        {
            outcome = ex.Code;
            AnswerFailed?.Invoke(ErrorText.For(ex.Code));
        }
        finally
        {
            // This clears the slot only if it still holds this run's source, so a newer answer
            // that already swapped in keeps its token.
            Interlocked.CompareExchange(ref _answerCts, null, cts);
            cts.Dispose();
        }

        var answered = _clock.GetUtcNow();
        // This is measured from the caller's last text to this answer's start, so a queued
        // question also counts its time in the queue. Example: text at 10.450 s and start at
        // 10.470 s gives 20.
        int? detectionMs = speechEnd is { } end ? Milliseconds(started - end) : null;
        // Only answers triggered by speech carry transcription time.
        int? sttMs = speechEnd is not null ? _sttMs : null;

        // End-to-end is the sum of transcription, detection and first text, e.g. 450 + 20 + 800 =
        // 1270. It is null when nothing was shown or there was no speech end.
        _latency.Write(new LatencySample(answered, source.ToString(), route.ToString(), CaptureMs: Mono16kConverter.ChunkMilliseconds,
            SttMs: sttMs, DetectionMs: detectionMs, FirstTextMs: firstText, ServerFirstTextMs: serverFirst,
            TotalMs: Milliseconds(answered - started),
            EndToEndMs: detectionMs is { } detected && firstText is { } first ? (sttMs ?? 0) + detected + first : null,
            Outcome: outcome));

        // This runs after the sample is written, so each answer's latency row comes before the
        // next queued answer starts.
        RunQueued();
    }

    private void RaiseTranscript()
    {
        TranscriptChanged?.Invoke(_transcript.Snapshot(), _callerUtterance.Interim, _meUtterance.Interim);
    }

    /// <summary>
    /// This rounds to the nearest millisecond with banker's rounding: 449.6 gives 450 and 2.5 gives
    /// 2.
    /// </summary>
    private static int Milliseconds(TimeSpan span) => (int)Math.Round(span.TotalMilliseconds);

    public async ValueTask DisposeAsync()
    {
        // This only cancels the answer in flight; it does not wait for it to finish. One that
        // ends meanwhile has disposed its source and needs no cancel.
        try { Volatile.Read(ref _answerCts)?.Cancel(); }
        catch (ObjectDisposedException) { }
        await _caller.DisposeAsync();
        await _me.DisposeAsync();
    }
}

/// <summary>One row of the end-to-end latency log.</summary>
public sealed record LatencySample(
    DateTimeOffset At, string Source, string Route,
    int? CaptureMs, int? SttMs, int? DetectionMs, int? FirstTextMs, int? ServerFirstTextMs,
    int? TotalMs, int? EndToEndMs, string Outcome);

/// <summary>
/// Append-only JSONL, one file per day. Writes are serialised by a lock so lines
/// never interleave.
/// </summary>
public sealed class JsonlLatencyLog(string directory) : ILatencySink
{
    private readonly Lock _lock = new();

    /// <summary>The directory is created on every write in case it has gone away.</summary>
    public void Write(LatencySample sample)
    {
        // Serialisation happens outside the lock; only the directory check and the append are
        // serialised.
        var line = System.Text.Json.JsonSerializer.Serialize(sample) + Environment.NewLine;
        // At comes from GetUtcNow, so files roll over at UTC midnight.
        var file = Path.Combine(directory, $"latency-{sample.At:yyyyMMdd}.jsonl");

        lock (_lock)
        {
            Directory.CreateDirectory(directory);
            File.AppendAllText(file, line);
        }
    }
}
