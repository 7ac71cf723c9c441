/*
 * Shows a short message near the bottom-right of the work area and closes itself after five
 * seconds.
 */
using System.Windows;
using System.Windows.Threading;
using Valrato.Core;
using Valrato.Platform;

namespace Valrato.App;

public partial class ToastWindow : Window
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(5);

    public ToastWindow(string message)
    {
        InitializeComponent();
        Heading.Text = Brand.Name;
        Body.Text = message;
        // The window handle exists only from SourceInitialized on, so the tool-window call waits
        // for it.
        SourceInitialized += (_, _) => WindowShield.MakeToolWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle, exclude: true);
        Loaded += (_, _) =>
        {
            var work = SystemParameters.WorkArea;
            // Placed in Loaded because ActualWidth and ActualHeight are known only after layout.
            Left = work.Right - ActualWidth - 24 - 350 - 16;           // left of the 350px panel
            Top = work.Bottom - ActualHeight - 16;
            var timer = new DispatcherTimer { Interval = Lifetime };
            // Stopped on its first tick so Close runs only once.
            timer.Tick += (_, _) => { timer.Stop(); Close(); };
            timer.Start();
        };
    }
}
