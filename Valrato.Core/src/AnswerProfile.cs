namespace Valrato.Core;

public sealed record AnswerProfile(string Tone, string Language, string BusinessProfile, string Length = "balanced", string Format = "bullets")
{
    /// <summary>
    /// Length and Format repeat the parameter defaults; change both places together.
    /// </summary>
    public static readonly AnswerProfile Default = new("professional", "auto", "", "balanced", "bullets");
}
