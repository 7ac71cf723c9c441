using System.Text;

namespace Valrato.Core.Conversation;

/// <summary>
/// Accumulates one speaker's dictation into a single utterance.
///
/// There are two triggers, and the owner sends exactly once per utterance between them:
///   - a question mark is complete the moment that word finalizes, no wait; and
///   - everything else waits for the pause, because cutting early on bare speech-final splits
///     questions mid-sentence. Questions without a mark are sent on the pause trigger.
/// </summary>
public sealed class UtteranceAssembler
{
    /// <summary>
    /// Holds finalized text only. Interim results never enter it, so Take never returns unconfirmed
    /// words.
    /// </summary>
    private readonly StringBuilder _text = new();

    /// <summary>Unfinalized speech of the current utterance, for the on-screen caption.</summary>
    public string Interim { get; private set; } = "";

    /// <summary>True from speech-final until more speech arrives or the utterance is taken.</summary>
    public bool PauseStillPending { get; private set; }

    /// <summary>Merges one result and reports how far the utterance has got.</summary>
    public UtteranceStep Push(SttResult result)
    {
        var hasText = !string.IsNullOrWhiteSpace(result.Text);

        // Any final result clears the interim caption, including a blank one, because the interim
        // it replaced is now settled.
        if (result.IsFinal)
        {
            if (hasText)
            {
                // Finals arrive without separators, so a single space joins them. Each piece is
                // trimmed to avoid doubled spaces.
                if (_text.Length > 0) _text.Append(' ');
                _text.Append(result.Text.Trim());
                PauseStillPending = false; // more speech — the silence before this line was not the end
            }
            Interim = "";
        }
        // Keep a non-empty preview when an interim result is blank.
        else if (hasText)
        {
            Interim = result.Text;
            PauseStillPending = false; // the caller resumed — answering now would cut them off
        }

        // Speech-final: a trailing question mark completes the utterance at once; anything else
        // waits for the pause.
        if (result.SpeechFinal && _text.Length > 0)
        {
            PauseStillPending = true; // the pause window opens now; further speech clears it above

            // Only the last character is checked. A question mark in the middle of the accumulated
            // text does not complete it.
            var last = _text[^1];
            // The full-width mark is accepted too, for transcripts that use CJK-style punctuation.
            if (last == '?' || last == '？') return UtteranceStep.Complete;

            return UtteranceStep.Pending;
        }
        return UtteranceStep.None;
    }

    /// <summary>The caller actually stopped: returns the question and resets for the next one.</summary>
    public string Take()
    {
        // Interim is left as it is. It is the next final or interim result that replaces it.
        var text = _text.ToString();
        _text.Clear();
        PauseStillPending = false;
        return text;
    }
}
