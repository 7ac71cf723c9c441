using System.Text.Json;

namespace Valrato.Core;

/// <summary>
/// One ask: typed from the chat panel or silence-detected from the call.
/// </summary>
public sealed record AnswerQuery(
    string Question,
    AnswerSource Source,
    AnswerRoute Route,
    bool Forced,
    bool Detail,
    IReadOnlyList<TranscriptLine> Transcript,
    AnswerProfile Profile,
    MeetingBrief? Brief = null);

/// <summary>Streamed answer events.</summary>
public abstract record AnswerEvent
{
    /// <summary>One text delta.</summary>
    public sealed record Delta(string Text) : AnswerEvent;
    /// <summary>The model skipped a question that was not addressed to the user.</summary>
    public sealed record Skip : AnswerEvent;
    /// <summary>Token usage of the finished request.</summary>
    public sealed record Done(string Model, string? StopReason, int InputTokens, int OutputTokens, int? ServerFirstTextMs) : AnswerEvent;
}

/// <summary>Exception with a stable localization code inside.</summary>
public sealed class AnswerException(string code) : Exception(code)
{
    /// <summary>
    /// The code is also passed as the exception Message, so both hold the same string.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// Lookup keys are "Error." plus the code. Any code without a localized entry falls back to
/// Error.default, so a new code shows the generic sentence until its entry is added.
/// </summary>
public static class ErrorText
{
    /// <summary>Localized sentence for an error code; unknown codes use the default.</summary>
    public static string For(string code) =>
        Localization.Strings.Has($"Error.{code}") ? Localization.Strings.Get($"Error.{code}")
        : Localization.Strings.Get("Error.default");
}
