/*
 * Collects the interface language, the consent and an access code before first use. A language
 * choice takes effect at once but is written to disk only when Continue saves the settings.
 * Continue is enabled only while consent is ticked and there is a stored token or a typed code.
 * Continue stores a typed code in protected form, marks consent and returns true, while Exit
 * returns false.
 */
using System.Windows;
using System.Windows.Controls;
using Valrato.Core;
using Valrato.Core.Localization;
using Valrato.Platform;

namespace Valrato.App;

/// <summary>First run: which language, the consent, and the access code. Closing it
/// without continuing leaves <see cref="Services.AppSettings.ConsentAccepted"/> false.</summary>
public partial class OnboardingWindow : Window
{
    public OnboardingWindow()
    {
        InitializeComponent();
        Tagline.Text = Brand.Tagline;
        LanguagePicker.ItemsSource = Strings.Languages;
        LanguagePicker.SelectedItem = Strings.Current;
        // With a token already stored, the code field is hidden, since the stored token is enough
        // to continue.
        if (HasToken) AccessCodePanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Unprotects the stored token on each check.
    /// </summary>
    private static bool HasToken => SecretStore.Unprotect(App.Current.Settings.ProtectedToken).Length > 0;

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguagePicker.SelectedItem is not UiLanguage language) return;

        App.Current.Settings.UiLanguage = language.Code;
        Strings.SetLanguage(language.Code);
    }

    private void OnConsentChanged(object sender, RoutedEventArgs e) =>
        Continue.IsEnabled = Consent.IsChecked == true &&
                             (HasToken || AccessCode.Password.Trim().Length > 0);

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        var code = AccessCode.Password.Trim();
        // An empty field keeps any token already stored.
        if (code.Length > 0) App.Current.Settings.ProtectedToken = SecretStore.Protect(code);

        App.Current.Settings.ConsentAccepted = true;
        App.Current.Settings.Save();
        DialogResult = true;
    }

    private void OnExit(object sender, RoutedEventArgs e) => DialogResult = false;
}
