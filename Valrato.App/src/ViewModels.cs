using System.ComponentModel;
using System.Runtime.CompilerServices;
using Valrato.Core;
using Valrato.Core.Localization;

namespace Valrato.App;

/// Base for view models that raise PropertyChanged.
public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises only on a real change. The name defaults to the calling property.
    /// </summary>
    protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Raise(name);
    }

    protected void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// One answer on the card: the question it answers, where it came from, whether it
/// is pinned, and the feedback given on it.
public sealed class AnswerCard : Bindable
{
    private string _text = "";
    private bool _pinned;
    private string _feedback = "";

    public AnswerCard(long id, string question, AnswerSource source)
    {
        Id = id;
        Question = question;
        Source = source;
    }

    public long Id { get; }
    public string Question { get; }

    public AnswerSource Source { get; }
    /// <summary>
    /// The key is "Source" followed by the enum name.
    /// </summary>
    public string SourceLabel => Strings.Get("Source" + Source);

    public string Text
    {
        get => _text;
        set => Set(ref _text, value);
    }

    public bool Pinned
    {
        get => _pinned;
        // PinLabel is derived from Pinned, so it is raised along with it.
        set { Set(ref _pinned, value); Raise(nameof(PinLabel)); }
    }

    public string PinLabel => Strings.Get(Pinned ? "Unpin" : "Pin");

    public string Feedback
    {
        get => _feedback;
        set => Set(ref _feedback, value);
    }

    /// <summary>
    /// Only labels read from Strings change with the language. Text and Feedback need no refresh.
    /// </summary>
    public void RefreshLabels()
    {
        Raise(nameof(SourceLabel));
        Raise(nameof(PinLabel));
    }
}

/// One line of the transcript as shown.
public sealed record LineView(string Label, string Text, bool IsCaller);
