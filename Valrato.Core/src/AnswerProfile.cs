/*
 * Immutable record of answer settings, with one shared default instance.
 */
namespace Valrato.Core;

public sealed record AnswerProfile(string Tone, string Language, string BusinessProfile, string Length = "balanced", string Format = "bullets")
{
    /// <summary>
    /// Length and Format fall back to "balanced" and "bullets" here.
    /// </summary>
    public static readonly AnswerProfile Default = new("professional", "auto", "");
}
