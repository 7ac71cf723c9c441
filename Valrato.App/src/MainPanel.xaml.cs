using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Valrato.App.Services;
using Valrato.Core.Localization;
using Valrato.Platform;

namespace Valrato.App;

public partial class MainPanel : Window
{
    const double StripWidth = 52, EdgeGap = 12;

    readonly SessionController _session;
    readonly PanelViewModel _view;
    double _expandedWidth;
    // How tall the answer can be at most, leaving the composer, the chrome,
    // the asker and the pacing bar room to breathe.
    const double AnswerMin = 80, RoomBelowAnswer = 300;
    public MainPanel(SessionController session)
    {
        InitializeComponent();
        _session = session;
        _view = new PanelViewModel(session);
        DataContext = _view;
        Opacity = App.Current.Settings.Opacity;
        var work = SystemParameters.WorkArea;
        // With Top at EdgeGap the panel leaves 12 both above and below.
        Height = work.Height - 2 * EdgeGap;
        Top = work.Top + EdgeGap;
        // Width is still the XAML's 380 here, so the panel starts 12 in from the work area's right
        // edge.
        Left = work.Right - Width - EdgeGap;
        // The window handle only exists from SourceInitialized on, not during construction.
        SourceInitialized += (_, _) => WindowShield.MakeToolWindow(new WindowInteropHelper(this).Handle, exclude: true);
    }

    void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is still down, so a press that ended before this
        // handler ran is ignored.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    void OnCollapse(object sender, RoutedEventArgs e)
    {
        // Keep the right edge fixed: the strip hugs the same screen corner.
        var right = Left + ActualWidth;
        if (_view.Collapsed)
        {
            _view.Collapsed = false;
            Width = _expandedWidth;
        }
        else
        {
            _expandedWidth = ActualWidth;
            _view.Collapsed = true;
            Width = StripWidth;
        }
        Left = right - Width;
    }

    void OnClose(object sender, RoutedEventArgs e) => App.Current.Quit();
    void OnSettings(object sender, RoutedEventArgs e) => new SettingsWindow(_session, this).Show();
    void OnMeeting(object sender, RoutedEventArgs e) => new MeetingWindow(_session).Show();

    void OnSummary(object sender, RoutedEventArgs e) => _session.Summarize();

    void OnRecharge(object sender, RoutedEventArgs e) => _session.OpenRecharge();

    IntPtr Handle => new WindowInteropHelper(this).Handle;

    // The asker accepts the keyboard without Valrato stealing it from whatever
    // was being typed elsewhere: it becomes active only while used.
    void OnAskBoxClick(object sender, MouseButtonEventArgs e)
    {
        // Once already focused, the click goes on to place the caret as usual.
        if (AskBox.IsKeyboardFocusWithin) return;
        WindowShield.SetNoActivate(Handle, clear: false);
        Activate();
        AskBox.Focus();
        // Handled, so the TextBox does not act on the same press again.
        e.Handled = true;
    }

    void OnAskBoxLeft(object sender, KeyboardFocusChangedEventArgs e)
        => WindowShield.SetNoActivate(Handle, clear: true);

    void OnAskText(object sender, TextChangedEventArgs e)
        => AskPlaceholder.Visibility = AskBox.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;

    void OnAskKey(object sender, KeyEventArgs e)
    {
        // Enter asks; Escape clears the asker.
        if (e.Key == Key.Enter)
        {
            OnAsk(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            AskBox.Clear();
            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    void OnAsk(object sender, RoutedEventArgs e)
    {
        var text = AskBox.Text.Trim();
        // Blank or whitespace-only input asks nothing and leaves the box as it was.
        if (text.Length == 0) return;
        _session.Ask(text);
        AskBox.Clear();
    }

    void OnStartStop(object sender, RoutedEventArgs e)
    {
        // Any state but Stopped stops, a paused session included.
        if (_session.State == ListenState.Stopped) _session.Start();
        else _session.Stop();
    }

    void OnPause(object sender, RoutedEventArgs e) => _session.TogglePause();

    // Each card answers for itself: the buttons carry the card's DataContext.
    static AnswerCard? Card(object sender) =>
        (sender as FrameworkElement)?.DataContext as AnswerCard;

    void OnCopy(object sender, RoutedEventArgs e)
    {
        if (Card(sender) is { } card) Clipboard.SetText(card.Text);
    }

    void OnMoreDetail(object sender, RoutedEventArgs e)
    {
        if (Card(sender) is { } card) _session.MoreDetail(card.Question, card.Source);
    }

    void OnPin(object sender, RoutedEventArgs e)
    {
        if (Card(sender) is { } card) _view.TogglePin(card);
    }

    void OnFeedback(object sender, RoutedEventArgs e)
    {
        // The rating is the button's Tag, "up" or "down"; a button without a string Tag does
        // nothing.
        if (Card(sender) is { } card && sender is Button { Tag: string feedback })
            card.Feedback = feedback;
    }

    // Never so tall that nothing else fits, whatever the window's size.
    double AnswerMax => Math.Max(AnswerMin, ActualHeight - RoomBelowAnswer);

    void ApplyAnswerHeight(double? wanted = null)
    {
        var height = wanted ?? App.Current.Settings.AnswerHeight ?? ActualHeight * 0.40;
        // AnswerMax is never below AnswerMin, so Clamp never sees min above max and throws. With a
        // 900 window the default is 360, within 80 to 600.
        LatestScroll.MaxHeight = Math.Clamp(height, AnswerMin, AnswerMax);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // Small windows lose room: the answer gives back what it must.
        if (info.HeightChanged) ApplyAnswerHeight();
    }

    double _gripStart;

    void OnGripStart(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        => _gripStart = LatestScroll.ActualHeight;

    void OnGripDrag(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // A running total from the drag's start: from 200, a 30 drag asks for 230 before clamping.
        _gripStart += e.VerticalChange;     // dragging down makes it taller
        ApplyAnswerHeight(_gripStart);
        // Fix the height while dragging, or the list grows as answers arrive:
        // then the grip drifts away from the pointer and the drag jumps.
        LatestScroll.MinHeight = LatestScroll.MaxHeight;
    }

    void OnGripDone(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // Release the fixed height so the list may shrink again.
        LatestScroll.MinHeight = 0;
        App.Current.Settings.AnswerHeight = LatestScroll.MaxHeight;
        // A failed save keeps the height for this run only.
        try { App.Current.Settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // A new answer takes the top of a list that still scrolls to read more.
    void OnLatestChanged(object sender, DependencyPropertyChangedEventArgs e)
        => LatestScroll.ScrollToTop();

    void OnTranscriptScroll(object sender, ScrollChangedEventArgs e)
    {
        // Keep following the conversation while new lines arrive.
        if (e.ExtentHeightChange > 0) TranscriptScroll.ScrollToEnd();
    }
}
