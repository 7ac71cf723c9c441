using System.Text.RegularExpressions;

namespace Valrato.Core.Conversation;

/// <summary>
/// Decides whether a finished caller utterance is worth answering. Every pattern is a compiled
/// source generator, so nothing is parsed at runtime.
///
/// Leading fillers are stripped first, and fewer than two remaining words is never a question.
/// After that, in order:
///   1. A question mark is decisive.
///   2. An English question word or auxiliary verb opening the sentence.
///   3. A question word anywhere in the sentence.
///   4. Request phrases in English, Hinglish or Hindi ("tell me about X", "kya", "bataiye"),
///      which carry question intent without any interrogative inversion.
///
/// Fillers must be followed by a separator or the end of the text, so "acha" does not match the
/// start of a longer word.
/// </summary>
public static partial class QuestionDetector
{
    /// <summary>Leading fillers that carry no intent and must not decide the shape of the sentence.</summary>
    [GeneratedRegex(
        @"^(?:(?:so|okay|ok|k|mhmm|mhm|hmm+|mm+|uh+|um+|alright|all right|right|and|now|well|yeah|yes|achha|accha|acha|toh|haan|han|ji|fine|great|cool|next|also|then|basically|actually|अच्छा|ठीक है|हाँ|हां|तो|जी)(?:[\s,.!-]+|$))+",
        RegexOptions.IgnoreCase)]
    private static partial Regex LeadingFillers();

    /// <summary>English question opening: a question word or auxiliary verb first.</summary>
    [GeneratedRegex(
        @"^(what|why|how|when|where|who|whom|which|whose|can|could|would|will|do|does|did|is|are|am|was|were|should|shall|have|has|may)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex LeadingEnglish();

    /// <summary>Question word mid-utterance — "tell me what you think", "I wonder why".</summary>
    [GeneratedRegex(@"\b(what|why|how|which|whose|whom)\b", RegexOptions.IgnoreCase)]
    private static partial Regex QuestionWordAnywhere();

    /// <summary>Requests that are questions in everything but shape, in either language.</summary>
    [GeneratedRegex(
        @"\b(tell me|tell us|explain|walk me through|walk us through|take me through|describe|elaborate|talk about|give me|give us|help me understand|i want to know|i'd like to know|i would like to know|difference between|example of|thoughts on|your approach|let me know|send me|share|please|any idea|can you|could you|would you|kya|kaise|kaisa|kaisi|kitna|kitni|kitne|kab|kahan|kahaan|kyun|kyu|kyon|kaun|kaunsa|kaunsi|konsa|konsi|bataiye|bataiyega|bataye|batayein|batao|bata do|samjhaiye|samjhao|sakte hain|sakte ho|sakti hain|milega|milegi)\b" +
        @"|क्या|कैसे|कैसा|कैसी|कितना|कितनी|कितने|कब|कहाँ|कहां|क्यों|कौन|बताइए|बताइये|बताएं|बताओ|समझाइए|समझाओ|सकते हैं|सकते हो|मिलेगा|मिलेगी",
        RegexOptions.IgnoreCase)]
    private static partial Regex RequestWords();

    /// <summary>
    /// Counted after fillers are stripped, so "okay, what?" leaves one word and is rejected even
    /// though a question mark is normally decisive.
    /// </summary>
    private const int MinimumWords = 2;

    /// <summary>
    /// Takes one finished utterance. The checks run in order and the cheapest come first; any
    /// single match is enough.
    /// </summary>
    public static bool IsLikelyQuestion(string text)
    {
        // Fillers go first so that "so, what is X" is judged on "what is X" and a leading "okay"
        // never counts as one of the two words.
        var stripped = StripFillers(text);
        // Tokens splits on punctuation, so "why?" is one word, and a text of only punctuation is
        // zero words.
        if (TextSimilarity.Tokens(stripped).Length < MinimumWords) return false;

        // Only an ASCII question mark counts here. "Is" and "do" open plain statements too, so
        // rule two accepts some non-questions.
        return stripped.EndsWith('?') ||
               LeadingEnglish().IsMatch(stripped) ||
               QuestionWordAnywhere().IsMatch(stripped) ||
               RequestWords().IsMatch(stripped);
    }

    /// <summary>True for fragments that are nothing but fillers ("okay", "hmm", "yes han").</summary>
    public static bool IsFiller(string text) => TextSimilarity.Tokens(StripFillers(text)).Length == 0;

    /// <summary>Removes any run of leading fillers, keeping the intent.</summary>
    public static string StripFillers(string text) => LeadingFillers().Replace(text.Trim(), "").Trim();
}
