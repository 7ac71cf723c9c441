/*
 * Runs one live call at a time. Start reads the token, the backend and the current meeting from
 * App.Current, builds a caller channel, a "me" channel and an answer client into a CallSession,
 * and posts that session's events to the UI dispatcher. Stop clears and disposes the session. The
 * capture engine pushes audio chunks into whichever session is set. Each speaker's connection
 * state drives the ListenState the UI sees. The balance is reread on start, on stop, after a
 * failed answer and every 30 seconds while a call runs.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows.Threading;
using Valrato.Core;
using Valrato.Core.Localization;
using Valrato.Core.Net;
using Valrato.Core.Session;
using Valrato.Platform;

namespace Valrato.App.Services;

/// Wires capture → session → answer so the UI talks to callbacks, not the pipeline.
public sealed class SessionController : IDisposable
{
    public ListenState State { get; private set; } = ListenState.Stopped;
    public AccountInfo? Account { get; private set; }
    /// <summary>
    /// This is the base of the SecondsLeftNow countdown. Example: 600 seconds read 90 seconds ago
    /// while Listening shows 510, and the count never goes below 0.
    /// </summary>
    public DateTimeOffset AccountReadAt { get; private set; }

    /// The balance to show right now: the last read, counted down from it while a session runs.
    public long SecondsLeftNow =>
        Account is not { } info ? 0
        : State == ListenState.Stopped
            ? info.SecondsLeft
            : Math.Max(0, info.SecondsLeft - (long)(DateTimeOffset.Now - AccountReadAt).TotalSeconds);

    public event Action<ListenState>? StateChanged;
    public event Action? AccountChanged;

    /// The transcript lines plus the caller's and my text.
    public event Action<IReadOnlyList<TranscriptLine>, string, string>? TranscriptChanged;

    /// One answer token: the answer's id, the delta, the source and the question it answers.
    public event Action<long, string, AnswerSource, string>? AnswerDelta;
    public event Action? MeetingChanged;
    public DateTimeOffset? StartedAt { get; private set; }

    public IReadOnlyList<AudioDevice> Outputs => _audio.ListOutputs();
    public IReadOnlyList<AudioDevice> Inputs => _audio.ListInputs();

    /// <summary>
    /// One shared client serves the account reads and every session's answer client, with each
    /// request capped at 30 seconds.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    CallSession? _session;
    readonly AudioCaptureEngine _audio = new();
    readonly DispatcherTimer _accountTimer;

    // Per-speaker state, so one dead endpoint reads as Offline.
    readonly Dictionary<Speaker, ConnectionState> _connections = [];

    public SessionController()
    {
        // The handler reads _session on each chunk, so chunks that arrive while no session is set
        // are dropped.
        _audio.ChunkReady += (speaker, chunk) => _session?.PushAudio(speaker, chunk);
        _audio.Fault += message => App.Current.Toast(message);
        // The timer is created disabled on the application dispatcher, so its ticks run on the UI
        // thread. Start and Stop switch it on and off.
        _accountTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background, (_, _) => _ = RefreshAccountAsync(),
            System.Windows.Application.Current.Dispatcher)
        {
            IsEnabled = false,
        };
    }

    public async Task RefreshAccountAsync()
    {
        var settings = App.Current.Settings;
        var token = SecretStore.Unprotect(settings.ProtectedToken);
        // Without a token or an allowed backend, the read is skipped with no event.
        if (token.Length == 0 || !AppSettings.IsAllowedBackend(settings.BackendUrl)) return;

        var info = await AccountClient.GetAsync(Http, new Uri(settings.BackendUrl.TrimEnd('/') + "/"), token,
            CancellationToken.None);
        // A failed read (null) keeps the last known account instead of blanking it. Null is stored
        // only when no account was known before.
        if (info is null && Account is not null) return;

        Account = info;
        // Resetting the read time restarts the SecondsLeftNow countdown from the new balance.
        AccountReadAt = DateTimeOffset.Now;
        AccountChanged?.Invoke();
    }

    /// <summary>
    /// If no account has been read, the link comes from AccountInfo.RechargeLink with both
    /// arguments null.
    /// </summary>
    public void OpenRecharge() =>
        Process.Start(new ProcessStartInfo(Account?.RechargeUrl ?? AccountInfo.RechargeLink(null, null)) { UseShellExecute = true });

    public void Start()
    {
        // Start does nothing while a session exists. OnMeetingChanged calls Stop first when it
        // needs a restart.
        if (_session is not null) return;

        var settings = App.Current.Settings;
        var token = SecretStore.Unprotect(settings.ProtectedToken);
        if (token.Length == 0 || !AppSettings.IsAllowedBackend(settings.BackendUrl))
        {
            App.Current.Toast(Strings.Get("NeedSettings"));
            return;
        }

        var backend = new Uri(settings.BackendUrl.TrimEnd('/') + "/");
        // The library and meeting are read once here, so the brief and AutoAnswer stay fixed for
        // this session.
        var librarySnapshot = App.Current.Library;
        var meetingSnapshot = librarySnapshot.Current;
        var callerChannel = new BackendSttChannel(backend, token, "caller");
        var meChannel = new BackendSttChannel(backend, token, "me");
        var answers = new BackendAnswerClient(Http, backend, token);

        _session = new CallSession(callerChannel, meChannel, answers, new JsonlLatencyLog(AppSettings.LogDirectory),
            TimeProvider.System,
            new CallSessionOptions
            {
                SpeakerEchoSuppression = settings.SpeakerEchoSuppression,
                Profile = new AnswerProfile(settings.Tone, settings.Language, settings.BusinessProfile, settings.AnswerLength, settings.AnswerFormat),

                // The meeting the caller picked rides every answer of this call. Taken now, so
                // editing it mid-call takes effect on the next one.
                Brief = librarySnapshot.BriefFor(meetingSnapshot),
                AutoAnswer = meetingSnapshot?.AutoAnswer ?? true,
            });

        // Each session event is forwarded to UI subscribers through OnUi. The exception is the
        // failure toast below, which is raised directly.
        _session.TranscriptChanged += (lines, caller, me) =>
            OnUi(() => TranscriptChanged?.Invoke(lines, caller, me));
        _session.AnswerDelta += (id, text, source, question) =>
            OnUi(() => AnswerDelta?.Invoke(id, text, source, question));
        _session.AnswerFailed += message =>
        {
            App.Current.Toast(message);
            // After a failed answer the account is reread, which fires AccountChanged.
            OnUi(() => _ = RefreshAccountAsync());
        };
        _session.ConnectionChanged += (speaker, state) =>
            OnUi(() => OnConnection(speaker, state));

        _session.Start();
        _audio.Start(settings.OutputDeviceId, settings.InputDeviceId);

        // StartedAt and the Listening state are set only after both the session and the audio
        // capture have started.
        StartedAt = DateTimeOffset.Now;
        SetState(ListenState.Listening);
        _accountTimer.Start();
        _ = RefreshAccountAsync();
        App.Current.Toast(Strings.Get("ConsentReminder"));
    }

    public void Stop()
    {
        var session = _session;
        // _session is cleared first, so the chunk handler and OnConnection ignore any late events.
        _session = null;

        _audio.Stop();
        _connections.Clear();
        StartedAt = null;
        _accountTimer.Stop();
        SetState(ListenState.Stopped);
        _ = RefreshAccountAsync();

        // Disposal is not awaited: Stop returns before the session finishes closing.
        if (session is not null)
            _ = session.DisposeAsync().AsTask();
    }

    public void TogglePause()
    {
        var session = _session;
        if (session is null) return;

        session.SetPaused(!session.IsPaused);
        // The state is taken from IsPaused after the toggle, so it matches the session.
        SetState(session.IsPaused ? ListenState.Paused : ListenState.Listening);
    }

    public void AnswerNow()
    {
        if (_session is { } session) _ = session.AnswerNowAsync();
        else App.Current.Toast(Strings.Get("StartFirst"));
    }

    public void Ask(string question)
    {
        // Blank questions are ignored without a toast, unlike a call made with no session.
        if (string.IsNullOrWhiteSpace(question)) return;
        if (_session is { } session) _ = session.AskAsync(question);
        else App.Current.Toast(Strings.Get("StartFirst"));
    }

    /// Speech-to-notes on what's been heard.
    public void Summarize()
    {
        if (_session is { } session) _ = session.SummarizeAsync();
        else App.Current.Toast(Strings.Get("StartFirst"));
    }

    public void OnMeetingChanged(bool startNow)
    {
        MeetingChanged?.Invoke();
        // A running session is restarted so the new meeting's brief and AutoAnswer take effect.
        // startNow matters only when nothing is running.
        if (_session is not null)
        {
            Stop();
            Start();
        }
        else if (startNow)
            Start();
    }

    /// Extends the named answer — named by question and source, not by the row, which a second speaker could
    /// push off screen before the click lands.
    public void MoreDetail(string question, AnswerSource source)
    {
        if (_session is { } session) _ = session.MoreDetailAsync(question, source);
    }

    void OnConnection(Speaker speaker, ConnectionState state)
    {
        if (_session is null) return;

        // This keeps the latest state per speaker until Stop clears the map.
        _connections[speaker] = state;

        // PlanEnded and Rejected both end the whole call, whichever speaker reported them.
        if (state == ConnectionState.PlanEnded)
        {
            App.Current.Toast(ErrorText.For("plan_limit"));
            Stop();
        }
        else if (state == ConnectionState.Rejected)
        {
            App.Current.Toast(ErrorText.For("unauthorized"));
            Stop();
        }
        else if (state == ConnectionState.Reconnecting && State == ListenState.Listening)
        {
            // Drop to the Offline look while Listening, so the UI says what is actually true.
            SetState(ListenState.Offline);
            App.Current.Toast(ErrorText.For("offline"));
        }
        else if (State == ListenState.Offline && _connections.Values.All(s => s == ConnectionState.Connected))
        {
            SetState(ListenState.Listening);
        }
    }

    void SetState(ListenState state)
    {
        State = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// BeginInvoke queues the action without waiting. With no running Application, nothing is
    /// queued.
    /// </summary>
    static void OnUi(Action action) =>
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(action);

    public void Dispose()
    {
        // Stop runs first so capture and the session end before the audio engine is released.
        Stop();
        _audio.Dispose();
    }

}

/// <summary>
/// Offline is entered only from Listening in OnConnection. Paused comes only from TogglePause.
/// </summary>
public enum ListenState { Stopped, Listening, Paused, Offline }
