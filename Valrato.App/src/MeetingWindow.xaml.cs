/*
 * Edits one meeting (type, title, client, agenda, instructions, auto-answer and ticked documents)
 * and switches between the meetings kept in the shared library. Load copies a meeting into the
 * controls while _loading is set, so the picker's selection handler ignores selections made by
 * code. FillDocuments rebuilds one row per library document, and each row calls back into
 * UpdateTotals, which turns off both save buttons while the ticked text is over the limit. Save
 * writes the controls back into the meeting, adds it to the library if it is new, makes it
 * current, saves, tells the session and closes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Valrato.App.Services;
using Valrato.Core;
using Valrato.Core.Localization;
using MediaBrush = System.Windows.Media.Brush;

namespace Valrato.App;

/// The meeting window. The meeting types come from <see cref="MeetingBrief.Types"/> in the
/// shared code.
public partial class MeetingWindow : Window
{
    /// <summary>
    /// Each pair holds a meeting type value and its string key, built once for all windows.
    /// </summary>
    private static readonly (string, string)[] Types =
        MeetingBrief.Types.Select(t => (t, "MeetingType." + t)).ToArray();

    private readonly SessionController _session;
    private readonly Library _library = App.Current.Library;
    private readonly List<DocumentRow> _rows = [];

    /// <summary>
    /// The meeting being edited; a new one is not in the library until Save adds it.
    /// </summary>
    private Meeting _meeting;
    /// <summary>
    /// Set while code fills the controls, so OnRecent does not reload on those selection changes.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Counts files still being read; while it is above zero UpdateTotals returns early, so the
    /// reading message stays in the status line.
    /// </summary>
    private int _reading;

    public MeetingWindow(SessionController session)
    {
        InitializeComponent();
        _session = session;
        // Falls back to a new, unsaved meeting when the library has no current one.
        _meeting = _library.Current ?? new Meeting();

        // Fills the picker first so that Load can find this meeting among its items.
        FillRecent();
        Load(_meeting);
        Strings.Changed += OnStringsChanged;
        // Unsubscribing stops a language switch from reaching a window that is already closed.
        Closed += (_, _) => Strings.Changed -= OnStringsChanged;
    }

    private void Load(Meeting meeting)
    {
        _loading = true;
        _meeting = meeting;
        // An unknown or missing type falls back to the last option, through Fill.
        Fill(TypePicker, Choice.Localized(Types), meeting.Type);
        TitleBox.Text = meeting.Title;
        ClientBox.Text = meeting.Client;
        AgendaBox.Text = meeting.Agenda;
        InstructionsBox.Text = meeting.Instructions;
        AutoAnswer.IsChecked = meeting.AutoAnswer;

        // For a meeting not yet saved nothing matches, so the picker shows no selection.
        RecentPicker.SelectedItem = RecentPicker.ItemsSource is List<Choice> all
            ? all.FirstOrDefault(c => c.Value == meeting.Id)
            : null;

        // Stored ids whose document is no longer in the library match no row and are dropped.
        FillDocuments(meeting.DocumentIds.ToHashSet());
        _loading = false;
    }

    /// Fills the picker with every meeting, newest first.
    /// Keeps the current selection by Id. One place fills the picker.
    private void FillRecent()
    {
        // Restores the earlier value rather than clearing it, so a call made during loading does
        // not end the guard early.
        var wasLoading = _loading;
        _loading = true;

        var all = _library.Meetings
            .OrderByDescending(m => m.UpdatedAt)
            .Select(m => new Choice(m.Id,
                $"{DisplayTitle(m)} · {m.UpdatedAt.LocalDateTime:d MMM}"))
            .ToList();

        RecentPicker.ItemsSource = all;
        RecentPicker.SelectedItem = all.FirstOrDefault(c => c.Value == _meeting.Id);
        // The picker is turned off when the library holds no meetings.
        RecentPicker.IsEnabled = all.Count > 0;
        _loading = wasLoading;
    }

    /// A meeting without a title shows as "Untitled" in the picker instead of a
    /// blank row.
    private static string DisplayTitle(Meeting m) =>
        m.Title.Trim().Length > 0 ? m.Title.Trim() : Strings.Get("MeetingUntitled");

    private void FillDocuments(ISet<string> ticked)
    {
        _rows.Clear();
        foreach (var doc in _library.Documents.OrderByDescending(d => d.AddedAt))
            _rows.Add(new DocumentRow(doc, ticked.Contains(doc.Id), UpdateTotals));

        // Setting the same list again would not refresh the view, so the source is cleared first.
        DocumentList.ItemsSource = null;
        DocumentList.ItemsSource = _rows;
        UpdateTotals();
    }

    private HashSet<string> TickedIds() =>
        _rows.Where(r => r.Checked).Select(r => r.Id).ToHashSet();

    private void UpdateTotals()
    {
        if (_reading > 0) return;

        var chosen = _rows.Where(r => r.Checked).ToList();
        var chars = chosen.Sum(r => r.Chars);
        // If the limit were 100,000, two ticked documents of 60,000 characters each (120,000)
        // would be too large.
        var tooLarge = chars > Core.Documents.DocumentText.MaxMeetingChars;

        DocumentStatus.Text = tooLarge
            ? Strings.Get("DocumentsTooLarge")
            : chosen.Count == 0 ? "" : Strings.Format("DocumentsTotal", chosen.Count, Library.SizeLabel(chars));
        DocumentStatus.Foreground = tooLarge
            ? System.Windows.Media.Brushes.OrangeRed
            : (MediaBrush)FindResource("MutedBrush");

        // Saving stays off while over the limit.
        SaveButton.IsEnabled = SaveStartButton.IsEnabled = !tooLarge;
    }

    private async void OnAddDocuments(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = Strings.Get("Documents") + "|" + Core.Documents.DocumentText.FilterPattern
        };
        if (dialog.ShowDialog(this) != true) return;

        // Collects the added files, which are ticked on top of the boxes as they stand once
        // every file is read, so ticks changed meanwhile are kept.
        var ticked = new HashSet<string>();
        // Kept off until every chosen file is handled, so a second batch cannot start meanwhile.
        AddButton.IsEnabled = false;

        // Reading runs off the UI thread so the window stays responsive.
        foreach (var path in dialog.FileNames)
        {
            var name = Path.GetFileName(path);
            // Incremented before the status is set; the finally block undoes it even when reading
            // fails.
            _reading++;
            DocumentStatus.Text = Strings.Format("ReadingDocument", name);

            try
            {
                // Only the read runs on the thread pool; the await resumes on the UI thread, so
                // the library and rows are changed there.
                var text = await Task.Run(() => Core.Documents.DocumentText.Read(path));

                // The same file added twice is the same document: one copy, not two.
                var existing = _library.Documents
                    .FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = new LibraryDocument { Name = name };
                    _library.Documents.Add(existing);
                }
                existing.Text = text;
                // A fresh time moves a re-added document to the top of the list.
                existing.AddedAt = DateTimeOffset.Now;
                ticked.Add(existing.Id);
            }
            catch (Core.Documents.DocumentReadException ex)
            {
                // A failed read only shows a toast, and the loop goes on with the next file.
                App.Current.Toast(Strings.Format("DocumentFailed", name, Strings.Get("Doc." + ex.Reason)));
            }
            finally { _reading--; }
        }

        AddButton.IsEnabled = true;
        // Saved once, after the whole batch.
        _library.Save();
        ticked.UnionWith(TickedIds());
        FillDocuments(ticked);
    }

    private void OnRemoveDocument(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        // Ticks are read before the removal, and the removed id is taken out of them.
        var ticked = TickedIds();
        ticked.Remove(id);
        _library.RemoveDocument(id);
        _library.Save();
        FillDocuments(ticked);
    }

    private void OnRecent(object sender, SelectionChangedEventArgs e)
    {
        // Edits not yet saved stay only in the controls, so choosing another meeting discards
        // them.
        if (_loading || RecentPicker.SelectedItem is not Choice choice) return;
        if (_library.Meetings.FirstOrDefault(m => m.Id == choice.Value) is { } meeting)
            Load(meeting);
    }

    private void OnNew(object sender, RoutedEventArgs e)
    {
        // The new meeting is loaded before the picker is refilled; since it is not in the library,
        // the picker ends with no selection.
        Load(new Meeting());
        FillRecent();
        TitleBox.Focus();
    }

    private void OnUseNone(object sender, RoutedEventArgs e)
    {
        // Drops the current meeting without saving any edits made in this window.
        _library.CurrentMeetingId = null;
        _library.Save();
        _session.OnMeetingChanged(false);
        Close();
    }

    private void OnSave(object sender, RoutedEventArgs e) => Save(false);
    private void OnSaveAndStart(object sender, RoutedEventArgs e) => Save(true);

    private void Save(bool startNow)
    {
        // The cast relies on Fill always leaving an option selected.
        _meeting.Type = ((Choice)TypePicker.SelectedItem).Value;
        _meeting.Title = TitleBox.Text.Trim();
        _meeting.Client = ClientBox.Text.Trim();
        _meeting.Agenda = AgendaBox.Text.Trim();
        _meeting.Instructions = InstructionsBox.Text.Trim();
        _meeting.AutoAnswer = AutoAnswer.IsChecked == true;
        _meeting.DocumentIds = _rows.Where(r => r.Checked).Select(r => r.Id).ToList();
        _meeting.UpdatedAt = DateTimeOffset.Now;

        // Adds a new meeting once; one already in the library is changed in place.
        if (!_library.Meetings.Contains(_meeting))
            _library.Meetings.Add(_meeting);
        _library.CurrentMeetingId = _meeting.Id;
        _library.Save();

        _session.OnMeetingChanged(startNow);
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }

    // Relabels the built-in options after a language switch; the selections are kept.
    private void OnStringsChanged()
    {
        _loading = true;
        // Passing the current value keeps the chosen type across the relabel.
        Fill(TypePicker, Choice.Localized(Types), ((Choice)TypePicker.SelectedItem).Value);
        _loading = false;
        // Rebuilt so that the untitled label uses the new language.
        FillRecent();
        foreach (var r in _rows) r.RefreshLabels();
        UpdateTotals();
    }

    private static void Fill(ComboBox box, List<Choice> options, string? selected)
    {
        box.ItemsSource = options;
        // Falls back to the last option when nothing matches; the options must not be empty, or
        // the index throws.
        box.SelectedItem = options.FirstOrDefault(o => o.Value == selected) ?? options[^1];
    }
}
