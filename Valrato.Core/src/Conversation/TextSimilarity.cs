using System.Globalization;
using System.Text;

namespace Valrato.Core.Conversation;

/// <summary>
/// Token overlap for "is this the line we just saw" decisions — suppressing the mic line that is
/// actually the caller bleeding in, and skipping a question already answered moments ago.
///
/// Deliberately not a string edit distance: restatements share words, not character positions,
/// and it has to stay cheap.
///
/// Punctuation, the Devanagari danda "।" included, is a token boundary rather than part of a
/// word, so the same words tokenize alike whether or not a sentence mark is attached.
/// </summary>
public static class TextSimilarity
{
    /// <summary>
    /// Lowercased, punctuation-free tokens. An empty or all-punctuation text gives an empty array.
    /// </summary>
    public static string[] Tokens(string text)
    {
        // FormC makes precomposed and decomposed spellings of the same Devanagari or accented word
        // compare equal.
        var normalized = text.Normalize(NormalizationForm.FormC);
        var buffer = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            var category = char.GetUnicodeCategory(ch);
            // Letters, numbers and combining marks (matras, nukta) survive; punctuation becomes
            // a boundary rather than being deleted, so "Azure,what's" still tokenizes instead of
            // gluing two words together.
            var keep = char.IsLetterOrDigit(ch) ||
                       category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
            buffer.Append(keep ? char.ToLowerInvariant(ch) : ' ');
        }
        // Runs of boundaries collapse because empty entries are dropped, so ", " never produces an
        // empty token.
        return buffer.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Jaccard overlap of two texts' distinct tokens, 0-1.</summary>
    public static double Overlap(string a, string b)
    {
        var left = Tokens(a).ToHashSet();
        var right = Tokens(b).ToHashSet();
        // Two empty texts score 0, not 1, so blank lines never count as echoes or repeats.
        if (left.Count == 0 || right.Count == 0) return 0;

        // Example: "what is your name" against "what is your name sir" shares 4 of 5 distinct
        // tokens, giving 0.8.
        var shared = left.Count(right.Contains);
        return (double)shared / (left.Count + right.Count - shared);
    }
}
