/*
 * Attaches a Markup string to a TextBlock. Every change rebuilds the block's inlines from
 * AnswerMarkup's blocks, and prose blocks also from its spans, so the shown text always follows
 * the latest string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Valrato.Core.Conversation;

namespace Valrato.App;

/// <summary>
/// Shows an answer in a TextBlock through <see cref="AnswerMarkup"/>: fenced code blocks in a
/// monospace font as written, code spans in monospace and bold spans bold, markers removed.
/// </summary>
public static class AnswerText
{
    private static readonly FontFamily Monospace = new("Consolas, Courier New");

    /// <summary>
    /// The default is empty, so an unset element shows nothing; OnMarkupChanged runs on every new
    /// value.
    /// </summary>
    public static readonly DependencyProperty MarkupProperty = DependencyProperty.RegisterAttached(
        "Markup", typeof(string), typeof(AnswerText), new PropertyMetadata("", OnMarkupChanged));

    public static string GetMarkup(DependencyObject element) => (string)element.GetValue(MarkupProperty);
    public static void SetMarkup(DependencyObject element, string value) => element.SetValue(MarkupProperty, value);

    private static void OnMarkupChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // On any element other than a TextBlock, the value is stored but nothing is rendered.
        if (element is not TextBlock text) return;
        text.Inlines.Clear();
        foreach (var block in AnswerMarkup.Blocks(e.NewValue as string ?? ""))
        {
            // Breaks go only between blocks, never before the first one.
            if (text.Inlines.Count > 0) text.Inlines.Add(new LineBreak());
            if (block.IsCode)
            {
                // A code block stays one run, so stars and backticks inside it are not parsed as
                // spans.
                text.Inlines.Add(new Run(block.Text) { FontFamily = Monospace });
                continue;
            }
            foreach (var span in AnswerMarkup.Spans(block.Text))
            {
                var run = new Run(span.Text);
                if (span.IsCode) run.FontFamily = Monospace;
                // A span that is both code and bold gets monospace inside a Bold.
                text.Inlines.Add(span.IsBold ? new Bold(run) : run);
            }
        }
    }
}
