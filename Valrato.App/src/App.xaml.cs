using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Valrato.App.Services;
using Valrato.Core;
using Valrato.Core.Localization;
using Valrato.Platform;

namespace Valrato.App;

/// <summary>
/// The start: settings, language and theme, first-run onboarding, then the panel, the tray icon
/// and the answer-now hotkey (Ctrl+Shift+/, that is Ctrl+?).
/// </summary>
public partial class App : Application
{
    private const int HotkeyId = 1;
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000, VK_OEM_2 = 0xBF;

    private SessionController? _session;
    private MainPanel? _panel;
    private System.Windows.Forms.NotifyIcon? _tray;

    public static new App Current => (App)Application.Current;

    public AppSettings Settings { get; private set; } = null!;
    public Library Library { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Settings = AppSettings.Load();
        Library = Library.Load();
        Strings.SetLanguage(Settings.UiLanguage);
        ApplyTheme();

        while (!Settings.ConsentAccepted)
        {
            if (new OnboardingWindow().ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        _session = new SessionController();
        _panel = new MainPanel(_session);
        _panel.Show();
        // Where Windows cannot keep the panel out of a screen share, it is hidden and the user told.
        if (WindowShield.Unshielded > 0)
        {
            _panel.Hide();
            Toast(Strings.Format("ShieldFailed", WindowShield.Unshielded));
        }

        try
        {
            _tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = Brand.Name,
                Visible = true,
            };
            _tray.MouseClick += (_, _) => new TrayMenuWindow(_session).Show();
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            Toast(Strings.Get("TrayIconFailed"));
        }

        var handle = new WindowInteropHelper(_panel).Handle;
        if (RegisterHotKey(handle, HotkeyId, MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT, VK_OEM_2))
            HwndSource.FromHwnd(handle).AddHook(OnHotkey);
        else
            Toast(Strings.Get("HotkeysTaken"));
    }

    private IntPtr OnHotkey(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            _session?.AnswerNow();
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>Shows a short message; callable from any thread.</summary>
    public void Toast(string message) =>
        Dispatcher.BeginInvoke(() => new ToastWindow(message).Show());

    public void TogglePanel()
    {
        if (_panel is null) return;
        if (_panel.IsVisible) _panel.Hide();
        else _panel.Show();
    }

    /// <summary>Puts the brushes of Settings.Theme into the application resources.</summary>
    public void ApplyTheme()
    {
        var light = Settings.Theme == "Light";
        Resources["MutedBrush"] = new SolidColorBrush(light ? Color.FromRgb(0x5A, 0x65, 0x70) : Color.FromRgb(0x8A, 0x96, 0xA3));
    }

    /// <summary>Removes settings, token, library and logs, then closes, as the confirmation says.</summary>
    public void DeleteAllData()
    {
        AppSettings.DeleteAll();
        Quit();
    }

    public void Quit()
    {
        _session?.Dispose();
        _tray?.Dispose();
        Shutdown();
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
}
