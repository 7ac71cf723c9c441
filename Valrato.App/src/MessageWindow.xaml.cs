/*
 * Setting DialogResult closes the window when it is shown modally, so the caller gets true for OK
 * and false for Cancel, and Cancel appears only when canCancel is true.
 */
using System.Windows;

namespace Valrato.App;

/// <summary>A heading and a message, with Cancel when choosing matters.</summary>
public partial class MessageWindow : Window
{
    public MessageWindow(string heading, string body, bool canCancel = false)
    {
        InitializeComponent();
        Heading.Text = heading;
        Body.Text = body;
        if (canCancel) CancelButton.Visibility = Visibility.Visible;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
