using Valrato.App.Services;
using Valrato.Core.Localization;

namespace Valrato.App;

// A document as the panel lists it: its own parts, a check mark of its own.
public sealed class DocumentRow : Bindable
{
    readonly LibraryDocument _document;
    readonly Action _changed;
    bool _checked;

    public DocumentRow(LibraryDocument document, bool isChecked, Action changed)
    {
        _document = document;
        _changed = changed;
        _checked = isChecked;
    }

    public string Id => _document.Id;
    public string Name => _document.Name;
    public int Chars => _document.Text.Length;
    public string Size => Strings.Format("DocumentPages", Library.SizeLabel(Chars));

    public bool Checked
    {
        get => _checked;
        // The owner hears of every assignment, even one that keeps the same value.
        set { Set(ref _checked, value); _changed(); }
    }

    /// <summary>
    /// Size is built on each read, so raising it makes bindings format it afresh.
    /// </summary>
    public void RefreshLabels() => Raise(nameof(Size));
}
