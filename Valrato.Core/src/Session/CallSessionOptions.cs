namespace Valrato.Core.Session;

/// <summary>
/// Options of one call.
/// </summary>
public sealed class CallSessionOptions
{
    /// <summary>
    /// Every option here is init-only, so values are fixed once the options object is built. Unset
    /// ones keep these defaults.
    /// </summary>
    public TimeSpan UtteranceMergeDelay { get; init; } = TimeSpan.FromMilliseconds(350);
    public bool SpeakerEchoSuppression { get; init; } = true;
    /// <summary>Session-frozen prompt/ask tuning (Settings Prompt + Ask tabs).</summary>
    public AnswerProfile Profile { get; init; } = AnswerProfile.Default;
    public bool AutoAnswer { get; init; } = true;

    /// <summary>
    /// Meeting brief — highest-priority call context (agenda, materials). The
    /// form's workspace working copy: edits apply at the next question without
    /// a restart (a new call follows Settings and Last meeting when unset).
    /// </summary>
    public MeetingBrief? Brief { get; init; }
}
