/*
 * Shows a small menu at the bottom-right of the work area whose button labels reflect the session
 * state at the moment it opens, and closes as soon as it loses focus. Each button closes the menu
 * first and then runs its session or app action.
 */
using System.Windows;
using Valrato.App.Services;
using Valrato.Core;
using Valrato.Core.Localization;

namespace Valrato.App;

public partial class TrayMenuWindow : Window
{
    private readonly SessionController _session;
    private bool _closing;

    public TrayMenuWindow(SessionController session)
    {
        InitializeComponent();
        _session = session;
        Heading.Text = Brand.Name;
        Tagline.Text = Brand.Tagline;
        StartButton.Content = Strings.Get(session.State == ListenState.Stopped ? "TrayStartListening" : "TrayStopListening");
        PauseButton.Content = Strings.Get(session.State == ListenState.Paused ? "Resume" : "Pause");
        // Pause is disabled while stopped; the labels are set once here and are not refreshed
        // while the menu stays open.
        PauseButton.IsEnabled = session.State != ListenState.Stopped;

        // Closing deactivates the window; the flag keeps Deactivated from calling Close() a second time.
        Closing += (_, _) => _closing = true;
        Deactivated += (_, _) => { if (!_closing) Close(); };
        Loaded += (_, _) =>
        {
            var work = SystemParameters.WorkArea;
            Left = work.Right - ActualWidth - 8;
            Top = work.Bottom - ActualHeight - 8;
            // Activating gives the menu focus, so clicking anywhere else raises Deactivated and
            // closes it.
            Activate();
        };
    }

    private void Run(Action action)
    {
        // Closing first removes the menu before the action runs, such as showing the About window
        // or quitting.
        Close();
        action();
    }

    private void OnStartStop(object sender, RoutedEventArgs e)
        => Run(() => { if (_session.State == ListenState.Stopped) _session.Start(); else _session.Stop(); });

    private void OnPause(object sender, RoutedEventArgs e) => Run(_session.TogglePause);
    private void OnPanel(object sender, RoutedEventArgs e) => Run(App.Current.TogglePanel);
    private void OnAbout(object sender, RoutedEventArgs e) => Run(() => new AboutWindow().Show());
    private void OnExit(object sender, RoutedEventArgs e) => Run(App.Current.Quit);
}
