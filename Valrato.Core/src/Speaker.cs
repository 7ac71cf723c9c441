namespace Valrato.Core;

/// <summary>Which side of the call a line belongs to.</summary>
public enum Speaker
{
    Caller,
    /// <summary>
    /// The mic side. TranscriptBuffer drops Me lines that echo a recent Caller line.
    /// </summary>
    Me,
}
