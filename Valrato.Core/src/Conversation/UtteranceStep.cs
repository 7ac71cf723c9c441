namespace Valrato.Core.Conversation;

/// <summary>How far an utterance has got after one result.</summary>
public enum UtteranceStep
{
    None,
    /// <summary>
    /// Speech-final without a trailing question mark. The owner waits for the pause.
    /// </summary>
    Pending,
    Complete,
}
