namespace Valrato.App.Services;

/// A locally stored document the user keeps as context.
public sealed class LibraryDocument
{
    /// <summary>
    /// 32 hex digits without hyphens. A deserialized document keeps its stored Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.Now;
}
