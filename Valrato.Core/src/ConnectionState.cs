namespace Valrato.Core;

/// <summary>
/// State of the transcription connection, surfaced to the UI.
/// </summary>
public enum ConnectionState
{
    /// <summary>
    /// Rejected and PlanEnded are both terminal. Only Reconnecting expects the stream to come back.
    /// </summary>
    Stopped,
    Connecting,
    Connected,
    /// <summary>Dropped; the stream is resuming.</summary>
    Reconnecting,
    /// <summary>Terminal — the key or account is unusable, retrying will not help.</summary>
    Rejected,
    /// <summary>The plan has ended — stop and do not retry.</summary>
    PlanEnded,
}
