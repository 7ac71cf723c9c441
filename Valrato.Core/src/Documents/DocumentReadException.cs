namespace Valrato.Core.Documents;

/// <summary>
/// Message equals Reason, so logs show the key, not translated text.
/// </summary>
public sealed class DocumentReadException : Exception
{
    public DocumentReadException(string reason) : base(reason) => Reason = reason;

    // Error key resolved by the UI: unsupported, unreadable, protected, scanned, empty.
    public string Reason { get; }
}
