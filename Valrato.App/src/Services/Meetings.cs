using System.IO;
using System.Text.Json;
using Valrato.Core;

namespace Valrato.App.Services;

/// One meeting: the brief plus which library documents it carries. Documents are shared —
/// deleting one removes it here too. Switching meetings rebuilds the brief for the next call.
public sealed class Meeting
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public string Type { get; set; } = "other";
    public string Client { get; set; } = "";
    public string Agenda { get; set; } = "";
    public string Instructions { get; set; } = "";
    public List<string> DocumentIds { get; set; } = [];

    /// Whether to draft an answer as the caller speaks.
    public bool AutoAnswer { get; set; } = true;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}

public sealed class Library
{
    static readonly string FilePath = Path.Combine(AppSettings.DataDirectory, "library.dat");

    const int KeptMeetings = 30;

    public List<LibraryDocument> Documents { get; set; } = [];
    public List<Meeting> Meetings { get; set; } = [];

    /// The open meeting id, or null when nothing is open.
    public string? CurrentMeetingId { get; set; }

    public Meeting? Current => Meetings.FirstOrDefault(m => m.Id == CurrentMeetingId);

    public static Library Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new Library();
            var plain = Valrato.Platform.SecretStore.UnprotectBytes(File.ReadAllBytes(FilePath));
            // A file that cannot be unprotected loads as an empty library. The next Save then
            // overwrites it.
            return plain is null ? new Library() : JsonSerializer.Deserialize<Library>(plain) ?? new Library();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Library();
        }
    }

    public void Save()
    {
        // Only the 30 most recently updated meetings survive each save. If the open meeting is
        // dropped, CurrentMeetingId matches nothing and Current becomes null.
        Meetings = Meetings.OrderByDescending(m => m.UpdatedAt).Take(KeptMeetings).ToList();
        Directory.CreateDirectory(AppSettings.DataDirectory);
        // Writing to a temporary file and then moving it over the old one means a failed write
        // leaves the previous library file intact.
        var tmp = FilePath + ".tmp";
        File.WriteAllBytes(tmp, Valrato.Platform.SecretStore.ProtectBytes(JsonSerializer.SerializeToUtf8Bytes(this)));
        File.Move(tmp, FilePath, overwrite: true);
    }

    public LibraryDocument? Document(string id) => Documents.FirstOrDefault(d => d.Id == id);

    public void RemoveDocument(string id)
    {
        Documents.RemoveAll(d => d.Id == id);
        foreach (var m in Meetings) m.DocumentIds.Remove(id);
    }

    /// What the current meeting makes the next session brief from: its own fields plus its documents,
    /// full text. Called at session start, so edits take effect on the next call.
    public MeetingBrief? BriefFor(Meeting? meeting)
    {
        if (meeting is null) return null;
        // Ids of documents that have since been removed are skipped, so a stale id never fails the
        // brief.
        var docs = meeting.DocumentIds.Select(Document).OfType<LibraryDocument>()
            .Select(d => new BriefDocument(d.Name, d.Text))
            .ToList();
        return new MeetingBrief(meeting.Title, meeting.Type, meeting.Client, meeting.Agenda,
            meeting.Instructions, docs);
    }

    /// Size estimate in thousands of tokens, at least 1, for showing what a document will cost to read every call.
    public static string SizeLabel(int chars) =>
        Math.Max(1, (int)Math.Round(chars / 3000.0)).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
}
