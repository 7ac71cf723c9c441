/*
 * Fills the about window's title, heading, version, support line and close button from localized
 * strings and brand constants; the button's handler closes the window.
 */
using System.Windows;
using Valrato.Core;
using Valrato.Core.Localization;

namespace Valrato.App;

/// <summary>The product, its version and where to get support.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        Title = Strings.Get("About");
        Heading.Text = Brand.FullTitle;
        // ToString(3) gives major.minor.build, e.g. 1.4.2; if the assembly has no version, the
        // format gets an empty string.
        Version.Text = Strings.Format("AboutVersion", typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "");
        Support.Text = Strings.Format("AboutSupport", Brand.SupportEmail);
        CloseButton.Content = Strings.Get("Close");
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
