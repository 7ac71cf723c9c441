/*
 * Immutable record tying text to a Speaker and an offset-aware timestamp.
 */
namespace Valrato.Core;

public sealed record TranscriptLine(Speaker Speaker, string Text, DateTimeOffset At);
