using System.Text;

namespace Valrato.Core.Conversation;

/// <summary>A piece of an answer that models write as a block: they fence code with
/// ``` and put commands on their own line.</summary>
/// <param name="IsCode">True for a fenced block — its lines are the point.</param>
/// <param name="Text">The prose with fence markers and edge blank lines removed,
/// or the block exactly as fenced, newlines and indentation intact.</param>
/// <param name="Language">The fence's info string ("bash"), empty when unstated.</param>
public sealed record AnswerBlock(bool IsCode, string Text, string Language = "");
/// <summary>A run of prose with one inline style.</summary>
public sealed record AnswerSpan(string Text, bool IsCode = false, bool IsBold = false);

/// <summary>Models frame code and commands in `backtick` spans and emphasize words
/// in **bold**. The parser strips the markers, so any caller that shows an answer
/// must render these spans. Unmatched markers are kept as typed rather than
/// guessed at.</summary>
public static class AnswerMarkup
{
    /// <summary>Splits an answer into prose and fenced code blocks. A fence left
    /// open runs to the end of the answer.</summary>
    public static IReadOnlyList<AnswerBlock> Blocks(string text)
    {
        var blocks = new List<AnswerBlock>();
        var prose = new StringBuilder();
        var code = new StringBuilder();
        string? language = null;
        // Only CRLF is normalised; a lone CR stays inside the line.
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            string trimmed = line.TrimStart();
            // Any line starting with ``` toggles the fence, even an indented one; text after a
            // closing fence is dropped.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                if (language == null)
                {
                    Flush(blocks, prose, false, "");
                    // "```bash" gives "bash" and a bare "```" gives "". The empty string, not
                    // null, still means "inside a fence".
                    language = trimmed[3..].Trim();
                }
                else
                {
                    Flush(blocks, code, true, language);
                    language = null;
                }
            }
            else
            {
                (language == null ? prose : code).Append(line).Append('\n');
            }
        }
        // An unterminated fence is flushed as code, not prose.
        if (language != null) Flush(blocks, code, true, language);
        else Flush(blocks, prose, false, "");
        return blocks;
    }

    private static void Flush(List<AnswerBlock> blocks, StringBuilder buffer,
                              bool isCode, string language)
    {
        // Code keeps its leading blank lines and indentation and loses only trailing newlines;
        // prose loses blank lines at both ends.
        string body = isCode ? buffer.ToString().TrimEnd('\n') : buffer.ToString().Trim('\n');
        buffer.Clear();
        // Whitespace-only prose is dropped, while a code block of spaces is kept. An empty fence
        // produces no block.
        if (isCode ? body.Length > 0 : !string.IsNullOrWhiteSpace(body))
            blocks.Add(new AnswerBlock(isCode, body, language));
    }

    /// <summary>Splits prose into plain, code and bold spans. On doubt the markers
    /// stay visible rather than being eaten by a guess.</summary>
    public static IReadOnlyList<AnswerSpan> Spans(string prose)
    {
        var spans = new List<AnswerSpan>();
        var plain = new StringBuilder();
        int i = 0;
        while (i < prose.Length)
        {
            if (prose[i] == '`')
            {
                // An unmatched backtick falls through and is kept as plain text.
                int close = prose.IndexOf('`', i + 1);
                // Code spans do not cross a line: a stray backtick must not
                // swallow a sentence.
                if (close > i && !prose[(i + 1)..close].Contains('\n'))
                {
                    FlushPlain(spans, plain);
                    spans.Add(new AnswerSpan(prose[(i + 1)..close], IsCode: true));
                    i = close + 1;
                    continue;
                }
            }
            // Code is tested first, so "**" inside backticks stays literal.
            if (prose.AsSpan(i).StartsWith("**"))
            {
                int close = prose.IndexOf("**", i + 2, StringComparison.Ordinal);
                // At least one character inside — "****" is a divider, not an
                // empty-bold request — and, like the code span, none across a
                // line.
                if (close > 0 && close > i + 2
                    && !prose[(i + 2)..close].Contains('\n'))
                {
                    FlushPlain(spans, plain);
                    spans.Add(new AnswerSpan(prose[(i + 2)..close], IsBold: true));
                    i = close + 2;
                    continue;
                }
            }
            plain.Append(prose[i]);
            i++;
        }
        FlushPlain(spans, plain);
        return spans;
    }

    private static void FlushPlain(List<AnswerSpan> spans, StringBuilder plain)
    {
        if (plain.Length == 0) return;
        spans.Add(new AnswerSpan(plain.ToString()));
        plain.Clear();
    }
}
