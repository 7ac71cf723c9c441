namespace Valrato.Core;

/// <summary>Where the question being answered came from.</summary>
public enum AnswerSource
{
    Audio,
    Screen,
    Hotkey,
    Typed,
    Summary,
}
