/*
 * Checks how AnswerMarkup splits an answer into prose and fenced code blocks, and prose into
 * plain, code and bold spans, including markers that are never closed.
 */
using Valrato.Core.Conversation;

namespace Valrato.Tests;

public class AnswerMarkupTests
{
    [Fact]
    public void Blocks_split_prose_from_fenced_code()
    {
        // CRLFs and blank lines around the fence are trimmed from prose; the code keeps its
        // indentation, and the fence's language tag is kept as the third value.
        var blocks = AnswerMarkup.Blocks("Run this:\r\n\r\n```bash\nls -la\n  cd /tmp\n```\nThen check.");

        Assert.Equal(
            [new AnswerBlock(false, "Run this:"), new AnswerBlock(true, "ls -la\n  cd /tmp", "bash"), new AnswerBlock(false, "Then check.")],
            blocks);
    }

    [Fact]
    public void An_open_fence_runs_to_the_end_as_code()
    {
        Assert.Equal([new AnswerBlock(false, "Try:"), new AnswerBlock(true, "make all")],
            AnswerMarkup.Blocks("Try:\n```\nmake all\n"));
    }

    [Fact]
    public void Spans_strip_code_and_bold_markers()
    {
        Assert.Equal(
            [new AnswerSpan("Run "), new AnswerSpan("ls **x**", IsCode: true), new AnswerSpan(" and "), new AnswerSpan("stop", IsBold: true)],
            AnswerMarkup.Spans("Run `ls **x**` and **stop**"));
    }

    [Fact]
    public void Unmatched_markers_stay_as_typed()
    {
        // A code span does not cross a newline, and four stars with nothing between them do not
        // make bold.
        Assert.Equal([new AnswerSpan("a `b\nc` and **d")], AnswerMarkup.Spans("a `b\nc` and **d"));
        Assert.Equal([new AnswerSpan("****")], AnswerMarkup.Spans("****"));
    }
}
