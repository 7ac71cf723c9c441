/*
 * Backs the listening panel's bindings by turning session controller events into property change
 * notifications. Answer text chunks build the current card, transcript updates rebuild the line
 * list, and state and account changes re-raise the status, button and plan texts. Finished answers
 * move into a history kept pinned-first, then newest-first. A one-second timer re-raises the
 * elapsed-time status while listening is not stopped, and a language change re-raises or rebuilds
 * every localized text.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Valrato.Core;
using Valrato.Core.Localization;
using Valrato.Core.Net;

namespace Valrato.App;

public sealed class PanelViewModel : Bindable
{
    private readonly Services.SessionController _session;
    /// <summary>
    /// The card currently receiving answer text; it moves into History once a delta with a
    /// different id arrives.
    /// </summary>
    private AnswerCard? _latest;
    /// <summary>
    /// Last state reported through StateChanged; Status reads this copy, while StartLabel and
    /// PauseLabel read the controller's State directly.
    /// </summary>
    private Services.ListenState _state;
    private bool _collapsed;
    private readonly DispatcherTimer _clock;     // ticks the status line while listening; does NOT poll the server
    /// <summary>
    /// Last transcript accepted by OnTranscript, kept so RebuildLines can relabel the speakers
    /// after a language change.
    /// </summary>
    private IReadOnlyList<TranscriptLine> _transcript = [];
    private string _callerInterim = "";
    private string _meInterim = "";

    public ObservableCollection<AnswerCard> History { get; } = [];
    public ObservableCollection<LineView> Lines { get; } = [];

    public PanelViewModel(Services.SessionController session)
    {
        _session = session;
        session.AnswerDelta += OnDelta;
        session.TranscriptChanged += OnTranscript;
        session.StateChanged += OnState;
        session.MeetingChanged += () => Raise(nameof(MeetingLabel));
        session.AccountChanged += OnAccount;
        // Not awaited; the result arrives through AccountChanged, which OnAccount turns into plan
        // notifications.
        _ = session.RefreshAccountAsync();
        Strings.Changed += OnLanguageChanged;
        // Each tick re-raises Status and PlanLine so the elapsed time and remaining plan time
        // update once per second; OnState turns the timer off while stopped.
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => { Raise(nameof(Status)); Raise(nameof(PlanLine)); },
            Dispatcher.CurrentDispatcher);
    }

    public string Title => Brand.Name;
    public string Tagline => Brand.Tagline;

    public AnswerCard? Latest
    {
        get => _latest;
        private set { Set(ref _latest, value); Raise(nameof(HasAnswer)); }
    }
    public bool HasAnswer => _latest is not null;

    public string Status
    {
        get
        {
            var label = Strings.Get(_state switch
            {
                Services.ListenState.Listening => "StatusListening",
                Services.ListenState.Paused => "StatusPaused",
                Services.ListenState.Offline => "StatusOffline",
                _ => "StatusStopped"
            });
            // Without a start time only the state label shows; otherwise elapsed time is appended
            // as minutes:seconds, e.g. 3 min 7 s gives "… · 03:07", and past 99 minutes the
            // minutes grow to three digits.
            if (_session.StartedAt is not { } started) return label;
            var e = DateTimeOffset.Now - started;
            return $"{label} · {(int)e.TotalMinutes:00}:{e.Seconds:00}";
        }
    }

    public string PlanLine
    {
        get
        {
            var a = _session.Account;
            // Empty for an unknown or unmetered account; ShowPlan hides the line in the same
            // cases.
            if (a is null || !a.Metered) return "";
            if (a.OutOfTime) return Strings.Get("PlanEnded");
            return Strings.Format("PlanLeft", a.Plan ?? "", AccountInfo.FormatLeft(_session.SecondsLeftNow));
        }
    }
    public bool ShowPlan => _session.Account is { Metered: true };
    public bool OutOfTime => _session.Account?.OutOfTime ?? false;
    private void OnAccount() { Raise(nameof(PlanLine)); Raise(nameof(ShowPlan)); Raise(nameof(OutOfTime)); }

    public string MeetingLabel
    {
        get
        {
            var library = App.Current.Library;
            var meeting = library.Current;
            if (meeting is null) return "📋 " + Strings.Get("MeetingNone");
            var title = meeting.Title.Length > 0 ? meeting.Title : Strings.Get("MeetingUntitled");
            // Counts only the document ids the library still resolves, so ids of removed documents
            // are left out of the number.
            return "📋 " + Strings.Format("MeetingLine", title, meeting.DocumentIds.Count(id => library.Document(id) is not null));
        }
    }

    public string StartLabel => Strings.Get(_session.State == Services.ListenState.Stopped ? "Start" : "Stop");
    public string PauseLabel => Strings.Get(_session.State == Services.ListenState.Paused ? "Resume" : "Pause");

    public string CallerInterim { get => _callerInterim; private set => Set(ref _callerInterim, value); }
    public string MeInterim { get => _meInterim; private set => Set(ref _meInterim, value); }

    public bool Collapsed
    {
        get => _collapsed;
        set { Set(ref _collapsed, value); Raise(nameof(Expanded)); }
    }
    public bool Expanded => !_collapsed;

    public void TogglePin(AnswerCard card)
    {
        card.Pinned = !card.Pinned;
        // Re-place: pinned at top, and within each group newest first.
        if (History.Remove(card)) Insert(card);
    }

    private void OnDelta(long id, string text, AnswerSource source, string question)
    {
        // A new id means a new answer: the finished card goes into History at its sorted place
        // before the new card takes over, while chunks with the same id append to the current
        // card.
        if (Latest?.Id != id)
        {
            if (Latest is not null) Insert(Latest);
            Latest = new AnswerCard(id, question, source);
        }
        Latest.Text += text;
    }

    // Pinned first, then newest (highest id) first within each group.
    private void Insert(AnswerCard card)
    {
        // Skips the cards that go before this one. For example, with [pinned 5, pinned 2,
        // unpinned 4], an unpinned card 3 lands at index 3 and a pinned card 4 at index 1.
        var index = History.TakeWhile(c => c.Pinned != card.Pinned ? c.Pinned : c.Id > card.Id).Count();
        History.Insert(index, card);
    }

    private void OnTranscript(IReadOnlyList<TranscriptLine> lines, string caller, string me)
    {
        CallerInterim = caller;
        MeInterim = me;
        // Interim texts always update; the line list is rebuilt only when the count or the last
        // line's text differs, so a repeat of the same transcript causes no clear and refill.
        if (lines.Count == Lines.Count && lines.Count > 0 && lines[^1].Text == Lines[^1].Text) return;
        _transcript = lines;
        RebuildLines();
    }

    private void RebuildLines()
    {
        // Rebuilt from scratch because speaker labels are localized at the moment each LineView is
        // created.
        Lines.Clear();
        foreach (var line in _transcript)
        {
            var caller = line.Speaker == Speaker.Caller;
            Lines.Add(new LineView(Strings.Get(caller ? "SpeakerCaller" : "SpeakerMe"), line.Text, caller));
        }
    }

    private void OnState(Services.ListenState state)
    {
        _state = state;
        // The clock runs in every state except Stopped, including Paused and Offline.
        _clock.IsEnabled = state != Services.ListenState.Stopped;
        Raise(nameof(Status));
        Raise(nameof(StartLabel));
        Raise(nameof(PauseLabel));
    }

    private void OnLanguageChanged()
    {
        // Reuses OnState to re-raise the state-dependent texts in the new language.
        OnState(_state);
        Raise(nameof(MeetingLabel));
        OnAccount();
        RebuildLines();
        Latest?.RefreshLabels();
        foreach (var c in History) c.RefreshLabels();
    }
}
