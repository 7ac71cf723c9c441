/*
 * Edits App.Current.Settings in a dialog where opacity and UI language take effect immediately as
 * a preview. Every choice box holds Choice items whose stored value differs from their localized
 * label, so a language change refills them all while keeping the current selections. Save
 * validates the backend URL, copies every control into the settings, saves them and applies the
 * theme. Any close without saving restores the opacity and language captured at construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Valrato.App.Services;
using Valrato.Core;
using Valrato.Core.Localization;
using Valrato.Platform;

namespace Valrato.App;

public partial class SettingsWindow : Window
{
    private readonly MainPanel _panel;
    private readonly IReadOnlyList<AudioDevice> _outputs, _inputs;
    /// <summary>
    /// Captured before any preview so that a close without saving can restore both.
    /// </summary>
    private readonly double _originalOpacity;
    private readonly string _originalLanguage;
    private bool _saved;

    public SettingsWindow(SessionController session, MainPanel panel)
    {
        _panel = panel;
        InitializeComponent();
        var settings = App.Current.Settings;
        _originalOpacity = settings.Opacity;
        _originalLanguage = Strings.Current.Code;
        _outputs = session.Outputs;
        _inputs = session.Inputs;

        BackendUrl.Text = settings.BackendUrl;
        Echo.IsChecked = settings.SpeakerEchoSuppression;
        Profile.Text = settings.BusinessProfile;
        OpacitySlider.Value = settings.Opacity;
        UiLanguagePicker.ItemsSource = Strings.Languages;
        UiLanguagePicker.SelectedItem = Strings.Current;
        FillChoices(settings.OutputDeviceId ?? "", settings.InputDeviceId ?? "", settings.Language,
                    settings.Tone, settings.AnswerLength, settings.AnswerFormat, settings.Theme);

        // Strings.Changed is static, so the Closed handler unsubscribes; otherwise a closed window
        // would stay referenced and keep refilling its boxes.
        Strings.Changed += OnStringsChanged;
        Closed += (_, _) =>
        {
            Strings.Changed -= OnStringsChanged;
            if (!_saved)                                                // revert a live preview
            {
                Strings.SetLanguage(_originalLanguage);
                _panel.Opacity = _originalOpacity;
            }
        };
    }

    /// <summary>
    /// Pairs of the value stored in settings and the string key used for its label.
    /// </summary>
    private static readonly (string Value, string Key)[] AnswerLanguages =
    [
        ("auto", "AnswerLanguageAuto"), ("English", "LanguageEnglish"),
        ("Hindi", "LanguageHindi"), ("Hinglish", "LanguageHinglish"),
    ];
    private static readonly (string Value, string Key)[] Tones =
    [
        ("professional", "ToneProfessional"), ("friendly", "ToneFriendly"), ("concise", "ToneConcise"),
    ];
    private static readonly (string Value, string Key)[] Lengths =
    [
        ("short", "LengthShort"), ("balanced", "LengthBalanced"), ("detailed", "LengthDetailed"),
    ];
    private static readonly (string Value, string Key)[] Formats =
    [
        ("bullets", "FormatBullets"), ("script", "FormatScript"),
    ];
    private static readonly (string Value, string Key)[] Themes =
    [
        ("Dark", "ThemeDark"), ("Light", "ThemeLight"),
    ];

    /// <summary>
    /// The arguments are stored values, not labels, so OnStringsChanged can pass the current
    /// selections back in and keep them across a relabel.
    /// </summary>
    private void FillChoices(string output, string input, string answerLanguage,
                             string tone, string length, string format, string theme)
    {
        Fill(Output, Devices(_outputs), output);
        Fill(Input, Devices(_inputs), input);
        Fill(AnswerLanguage, Choice.Localized(AnswerLanguages), answerLanguage);
        Fill(Tone, Choice.Localized(Tones), tone);
        Fill(AnswerLength, Choice.Localized(Lengths), length);
        Fill(AnswerFormat, Choice.Localized(Formats), format);
        Fill(Theme, Choice.Localized(Themes), theme);
    }

    /// <summary>
    /// An empty id leads the list as the system default entry; NullIfDefault maps it back to null
    /// on save.
    /// </summary>
    private static List<Choice> Devices(IEnumerable<AudioDevice> devices) =>
        [new Choice("", Strings.Get("WindowsDefault")),
         .. devices.Select(d => new Choice(d.Id, d.Name))];

    private static void Fill(ComboBox box, List<Choice> options, string selected)
    {
        box.ItemsSource = options;
        // A value not in the list falls back to the first option, e.g. a device id that no longer
        // exists selects the default entry and an unknown tone selects "professional".
        box.SelectedItem = options.FirstOrDefault(o => o.Value == selected) ?? options[0];
    }

    /// <summary>
    /// The cast relies on Fill having given every box a Choice selection.
    /// </summary>
    private static string Selected(ComboBox box) => ((Choice)box.SelectedItem).Value;

    private void OnStringsChanged() =>
        FillChoices(Selected(Output), Selected(Input), Selected(AnswerLanguage),
                    Selected(Tone), Selected(AnswerLength), Selected(AnswerFormat), Selected(Theme));

    private void OnUiLanguage(object sender, SelectionChangedEventArgs e)
    {
        if (UiLanguagePicker.SelectedItem is UiLanguage language)
            Strings.SetLanguage(language.Code);
    }

    private void OnDrag(object sender, MouseButtonEventArgs e) => DragMove();
    private void OnOpacity(object sender, RoutedPropertyChangedEventArgs<double> e) => _panel.Opacity = e.NewValue;

    // Cancel undoes the previewed opacity at once; any close without saving reverts it and the
    // previewed UI language.
    private void OnCancel(object sender, RoutedEventArgs e)
    {
        _panel.Opacity = _originalOpacity;
        Close();
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // An invalid URL stops the save with a message and leaves the window open with nothing
        // changed.
        if (!AppSettings.IsAllowedBackend(BackendUrl.Text))
        {
            new MessageWindow(Strings.Get("BackendUrl"), Strings.Get("BackendUrlInvalid")).ShowDialog();
            return;
        }
        var settings = App.Current.Settings;
        settings.UiLanguage = Strings.Current.Code;
        settings.BackendUrl = BackendUrl.Text.Trim();
        // An empty password box keeps the stored token; a typed one is protected before it is
        // stored.
        if (Token.Password.Length > 0) settings.ProtectedToken = SecretStore.Protect(Token.Password);
        settings.OutputDeviceId = NullIfDefault(Selected(Output));
        settings.InputDeviceId = NullIfDefault(Selected(Input));
        settings.SpeakerEchoSuppression = Echo.IsChecked == true;
        settings.Language = Selected(AnswerLanguage);
        settings.Tone = Selected(Tone);
        settings.AnswerLength = Selected(AnswerLength);
        settings.AnswerFormat = Selected(AnswerFormat);
        settings.BusinessProfile = Profile.Text;
        settings.Theme = Selected(Theme);
        settings.Opacity = OpacitySlider.Value;
        settings.Save();
        // Set only after Save returns, so the Closed handler keeps the preview only for a
        // completed save.
        _saved = true;
        App.Current.ApplyTheme();
        App.Current.Toast(Strings.Get("SettingsSaved"));
        Close();
    }

    private static string? NullIfDefault(string id) => id.Length > 0 ? id : null;

    private void OnDeleteAll(object sender, RoutedEventArgs e)
    {
        var confirm = new MessageWindow(Strings.Get("DeleteConfirmTitle"), Strings.Get("DeleteConfirmBody"), canCancel: true);
        // Data is deleted only when the confirmation dialog returns true; cancelling or closing it
        // does nothing.
        if (confirm.ShowDialog() == true) App.Current.DeleteAllData();
    }
}
