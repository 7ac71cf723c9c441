namespace Valrato.Core.Localization;

/// <summary>
/// A UI language, shown by its native name.
/// </summary>
public sealed record UiLanguage(string Code, string NativeName)
{
    /// <summary>
    /// Printing or binding a language shows its native name.
    /// </summary>
    public override string ToString() => NativeName;
}
