using System.Text.RegularExpressions;

namespace Valrato.Core.Conversation;

/// <summary>
/// Patterns used to recognise question-like text.
/// </summary>
public static partial class QuestionDetector
{
    // A text that opens with one of these function words — "What's up?",
    // "Can you meet me at 3?", "Why didn't you text back?".
    [GeneratedRegex(
        @"^(what|why|how|when|where|who|whom|which|whose|can|could|would|will|do|does|did|is|are|am|was|were|should|shall|have|has|may)\b",
        RegexOptions.IgnoreCase)]
    internal static partial Regex LeadingQuestionWordRegex();

    // A question word anywhere in the text, as a whole word.
    [GeneratedRegex(
        @"\b(what|why|how|which|whose|whom)\b",
        RegexOptions.IgnoreCase)]
    internal static partial Regex QuestionWordRegex();
}
