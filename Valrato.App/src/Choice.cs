using Valrato.Core.Localization;

namespace Valrato.App;

/// <summary>One option of a combo box: the stored value and the label it shows.</summary>
public sealed class Choice(string value, string label)
{
    public string Value { get; } = value;
    public string Label { get; } = label;

    /// <summary>The combo boxes have no DisplayMemberPath, so the label is what they show.</summary>
    public override string ToString() => Label;

    /// <summary>Labels each value with the localized text of its key.</summary>
    public static List<Choice> Localized((string Value, string Key)[] options) =>
        options.Select(o => new Choice(o.Value, Strings.Get(o.Key))).ToList();
}
