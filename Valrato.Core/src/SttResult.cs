/*
 * Immutable record holding recognized text, two separate finality flags and a language.
 */
namespace Valrato.Core;

public sealed record SttResult(string Text, bool IsFinal, bool SpeechFinal, string Language);
